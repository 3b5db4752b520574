using System.Diagnostics;
using System.ServiceProcess;
using RenbeRel.Services.Logging;

namespace RenbeRel
{
    /// <summary>
    /// The Windows service. It holds the command line options for the whole process, follows the
    /// user's session (lock, logon, logoff) and starts the managers on its own thread.
    /// </summary>
    public class Service : ServiceBase
    {
        private const string EVENT_LOG_NAME = "SytevikClientServiceLog";
        private const string EVENT_LOG_SOURCE = "SytevikClientService";

        public static CommandLineOptions Options { get; private set; }

        /// <summary>
        /// True while the user's session is locked; commands to the UI are dropped meanwhile.
        /// </summary>
        public static bool IsSessionLocked { get; private set; }

        /// <summary>
        /// Raised when a user logs on to Windows.
        /// </summary>
        public static event EventHandler WindowsLogon;

        /// <summary>
        /// Console mode builds the service only to hold the options and never runs it.
        /// </summary>
        public Service(CommandLineOptions options)
        {
            Options = options;
            ServiceName = "RenbeRel";
            CanStop = true;
            CanShutdown = true;
            CanHandleSessionChangeEvent = true;
        }

        protected override void OnStart(string[] args)
        {
            writeEventLog("Sytevik Security Service start", EventLogEntryType.Information);
            new Thread(() => TamperProofingManager.GetInstance.StartTheManagers()).Start();
        }

        protected override void OnStop()
        {
            writeEventLog("Sytevik Security Service stop", EventLogEntryType.Information);
            TamperProofingManager.GetInstance.CleanUp();
        }

        protected override void OnShutdown()
        {
            writeEventLog("Sytevik Security Service shutdown", EventLogEntryType.Information);
            TamperProofingManager.GetInstance.CleanUp();
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            LogService.GetInstance.LogInfo($"Session change {changeDescription.Reason} session {changeDescription.SessionId}");
            switch (changeDescription.Reason)
            {
                case SessionChangeReason.SessionLock:
                    IsSessionLocked = true;
                    break;
                case SessionChangeReason.SessionUnlock:
                    IsSessionLocked = false;
                    break;
                case SessionChangeReason.SessionLogon:
                    IsSessionLocked = false;
                    LogService.GetInstance.CreateUserLoggers();
                    WindowsLogon?.Invoke(this, EventArgs.Empty);
                    break;
                case SessionChangeReason.SessionLogoff:
                    UIStateManager.GetInstance.LogoutUser();
                    LogService.GetInstance.CloseUserLoggers();
                    break;
            }
        }

        /// <summary>
        /// Writes to the service's own event log. It is the last channel of LogService, so it
        /// swallows its own failures (such as no event log on this system) and never throws.
        /// </summary>
        public static void writeEventLog(string message, EventLogEntryType type)
        {
            try
            {
                if (!EventLog.SourceExists(EVENT_LOG_SOURCE))
                {
                    EventLog.CreateEventSource(EVENT_LOG_SOURCE, EVENT_LOG_NAME);
                }
                EventLog.WriteEntry(EVENT_LOG_SOURCE, message, type);
            }
            catch (Exception)
            {
                // Nowhere left to report it.
            }
        }
    }
}
