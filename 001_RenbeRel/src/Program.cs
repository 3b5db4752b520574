/*
 * Entry point that parses the arguments, then either hosts Service under the Windows service
 * control manager or runs it in the foreground attached to the parent's console. Three exit paths
 * (console control signals, unhandled exceptions and process exit) each tear down the same
 * singletons: TamperProofingManager, TunnelManager, FlowManager and the LogService user loggers.
 * The last two paths also set the RenbeRel service's recovery actions to Restart before that
 * teardown. Console mode refuses to start while the installed service is in any state other than
 * Stopped.
 */
using RenbeRel.ServiceRecovery;
using RenbeRel.Services.Logging;
using CommandLine;
using CommandLine.Text;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;

namespace RenbeRel
{
    internal static class Program
    {
        /// <summary>
        /// Values match the Win32 console control codes handed to a handler routine; codes 3 and 4
        /// are not listed.
        /// </summary>
        public enum CtrlType
        {
            CTRL_C_EVENT = 0,
            CTRL_BREAK_EVENT = 1,
            CTRL_CLOSE_EVENT = 2,
            CTRL_LOGOFF_EVENT = 5,
            CTRL_SHUTDOWN_EVENT = 6
        }
        /// <summary>
        /// uint.MaxValue is (DWORD)-1, the ATTACH_PARENT_PROCESS value AttachConsole expects for
        /// "the parent's console".
        /// </summary>
        private const uint ATTACH_PARENT_PROCESS = uint.MaxValue;

        [DllImportAttribute("kernel32.dll", SetLastError = true)]
        static extern bool AttachConsole(uint dwProcessId);
        private static readonly ILogService _logService = LogService.GetInstance;
        public const int ERROR_SUCCESS = 0;

        /// <summary>
        /// Kept in a static field so the delegate given to SetConsoleCtrlHandler stays reachable;
        /// unmanaged code holds only a function pointer, and a collected delegate would fault on
        /// the next signal.
        /// </summary>
        public static EventHandler _handler;

        private const string RENBEREL_PROCESS_NAME = "RenbeRel";


        [DllImport("kernel32.dll")]
        static extern bool SetConsoleCtrlHandler(EventHandler handler, bool add);
        public delegate bool EventHandler(CtrlType sig);

        public static void Main(string[] args)
        {
            // Both handlers are registered before parsing, so failures and exits during startup
            // also reach CleanUp.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledException);
            AppDomain.CurrentDomain.ProcessExit += new System.EventHandler(ProcessExitHandler);

            // IgnoreUnknownArguments stops unrecognized switches from causing a parse error. If
            // parsing still fails, WithParsed is skipped and Main returns without starting
            // anything.
            Parser parser = new Parser(with => with.IgnoreUnknownArguments = true);
            parser.ParseArguments<CommandLineOptions>(args).WithParsed(options =>
            {
                if (options.Console)
                {
                    RunAsConsole(options);
                }
                else
                {
                    RunAsService(options);
                }
            });
        }

        private static void RunAsConsole(CommandLineOptions options)
        {
            // Fails when there is no parent console or the process already has one; the failure is
            // only traced and startup continues.
            if (!AttachConsole(ATTACH_PARENT_PROCESS))
            {
                Trace.TraceInformation($"AttachConsole error = {new Win32Exception().Message}");
            }

            // Sends Trace output to stdout so a console run shows log text.
            var listener = new TextWriterTraceListener(Console.Out);
            Trace.Listeners.Add(listener);

            _handler += new EventHandler(Handler);
            SetConsoleCtrlHandler(_handler, true);

            // The check runs after the control handler is installed. When it reports the service
            // as running, the method returns without constructing Service.
            if (IsServiceRunning())
            {
                _logService.LogError("Sytevik Security Service is running. Stop the service to run from command line.", nameof(RunAsConsole));
                return;
            }

            var service = new Service(options);
            new Thread(() => TamperProofingManager.GetInstance.StartTheManagers()).Start();
            // Waiting on its own process blocks this thread for the life of the process; shutdown
            // work comes from Handler and ProcessExitHandler.
            System.Diagnostics.Process.GetCurrentProcess().WaitForExit();
            service.Stop();
        }

        private static void RunAsService(CommandLineOptions options)
        {
            // ServiceBase.Run blocks until the service stops and works only when the process was
            // launched by the service control manager.
            ServiceBase.Run(new Service(options));
        }

        /// <summary>
        /// Any state other than Stopped counts as running, including the pending and paused states.
        /// An exception, for example when no such service is installed, is logged and yields false.
        /// </summary>
        public static bool IsServiceRunning()
        {
            var isRunning = false;
            try
            {
                using var service = new ServiceController(RENBEREL_PROCESS_NAME);
                if (service.Status != ServiceControllerStatus.Stopped)
                {
                    isRunning = true;
                }
            }
            catch (Exception e)
            {
                _logService.LogError($"Exception getting RenbeRel Status: {e.Message}", nameof(IsServiceRunning));
            }

            return isRunning;
        }

        /// <summary>
        /// Returning false passes the signal on to the next handler in the chain; the default
        /// handler ends the process. Every listed signal reaches the same return.
        /// </summary>
        public static bool Handler(CtrlType sig)
        {
            _logService.LogInfo($"Exit Handler sig = {sig.ToString()}", nameof(Handler));
            TamperProofingManager.GetInstance.CleanUp();
            TunnelManager.GetInstance.Cleanup();
            FlowManager.GetInstance.Cleanup();
            LogService.GetInstance.CloseUserLoggers();

            switch (sig)
            {
                case CtrlType.CTRL_C_EVENT:
                case CtrlType.CTRL_BREAK_EVENT:
                case CtrlType.CTRL_CLOSE_EVENT:
                case CtrlType.CTRL_LOGOFF_EVENT:
                case CtrlType.CTRL_SHUTDOWN_EVENT:
                    break;
            }
            return false;
        }

        public static void UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // The cast assumes the thrown object is an Exception.
            var runtimeError = ((Exception)e.ExceptionObject);
            _logService.LogError($"Unhandled Exception: {runtimeError.ToString()}", nameof(UnhandledException));

            CleanUp();
        }

        public static void ProcessExitHandler(object sender, EventArgs e)
        {
            // Logged at error level on every exit, including normal ones.
            _logService.LogError("ProcessExitHandler", nameof(ProcessExitHandler));

            CleanUp();
        }

        private static void CleanUp()
        {
            // Sets the RenbeRel service's recovery action to Restart in all three argument
            // positions before the managers are torn down.
            LocalServiceHelper.ChangeRecoveryOption(
               RENBEREL_PROCESS_NAME, ServiceRecoveryOptionHelper.RecoverAction.Restart,
               ServiceRecoveryOptionHelper.RecoverAction.Restart, ServiceRecoveryOptionHelper.RecoverAction.Restart
           );

            TamperProofingManager.GetInstance.CleanUp();
            TunnelManager.GetInstance.Cleanup();
            FlowManager.GetInstance.Cleanup();
            LogService.GetInstance.CloseUserLoggers();
        }
    }
}
