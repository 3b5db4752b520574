// Stand-in for the Windows service control manager (System.ServiceProcess), used off Windows.
// ServiceBase.Run starts the service in this process and stops it on SIGTERM or Ctrl-C;
// a ServiceController finds no installed service.
using System.Runtime.InteropServices;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public enum SessionChangeReason
    {
        ConsoleConnect = 1,
        ConsoleDisconnect = 2,
        RemoteConnect = 3,
        RemoteDisconnect = 4,
        SessionLogon = 5,
        SessionLogoff = 6,
        SessionLock = 7,
        SessionUnlock = 8,
        SessionRemoteControl = 9
    }

    public readonly struct SessionChangeDescription
    {
        public SessionChangeDescription(SessionChangeReason reason, int sessionId)
        {
            Reason = reason;
            SessionId = sessionId;
        }

        public SessionChangeReason Reason { get; }
        public int SessionId { get; }
    }

    public class ServiceController : IDisposable
    {
        private readonly string _name;

        public ServiceController(string name) => _name = name;

        public string ServiceName => _name;

        /// <summary>No service is installed here.</summary>
        public ServiceControllerStatus Status => throw new InvalidOperationException($"Service {_name} was not found on computer '.'.");

        public void Dispose() { }
    }

    public class ServiceBase : IDisposable
    {
        private readonly ManualResetEventSlim _stopped = new ManualResetEventSlim(false);
        private int _stopping;

        public string ServiceName { get; set; }
        public bool CanStop { get; set; } = true;
        public bool CanShutdown { get; set; }
        public bool CanHandleSessionChangeEvent { get; set; }

        protected virtual void OnStart(string[] args) { }
        protected virtual void OnStop() { }
        /// <summary>
        /// Nothing here calls OnShutdown or OnSessionChange, unlike Windows, which calls them on
        /// system shutdown or a session change when CanShutdown or CanHandleSessionChangeEvent is
        /// set.
        /// </summary>
        protected virtual void OnShutdown() { }
        protected virtual void OnSessionChange(SessionChangeDescription changeDescription) { }

        public void Stop()
        {
            if (Interlocked.Exchange(ref _stopping, 1) == 0)
            {
                OnStop();
            }
            _stopped.Set();
        }

        /// <summary>Runs the service in this process until SIGTERM or Ctrl-C, then stops it.</summary>
        public static void Run(ServiceBase service)
        {
            using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Cancel);
            using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Cancel);
            // OnStart gets the process's command-line arguments here; on Windows it gets the start
            // parameters from the service control manager.
            service.OnStart(Environment.GetCommandLineArgs().Skip(1).ToArray());
            service._stopped.Wait();

            void Cancel(PosixSignalContext context)
            {
                context.Cancel = true;
                service.Stop();
            }
        }

        public void Dispose() => _stopped.Dispose();
    }
}
