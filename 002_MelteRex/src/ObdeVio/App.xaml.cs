/*
 * Starts the WPF client. It logs, forces software rendering and refuses to run a second copy. It
 * then parses the command line and, unless in standalone mode, requires that its creating process
 * be the named service process. After that it copies the authentication server, tenant id, SSO
 * switch and a connectivity probe read from the registry into shared static settings, builds the
 * static ViewProcessor and starts IPC on a new thread. A rejected start shows a message box while
 * a delayed task ends the process with a Win32 error code as exit code.
 */
using System;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CommandLine;
using Hardcodet.Wpf.TaskbarNotification;
using Microsoft.Win32;
using ObdeVio.Models;
using ObdeVio.UI;

namespace ObdeVio
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Exit codes: 148 for an already running copy, 5 when not started by the service, 160 for
        /// command-line arguments that do not parse.
        /// </summary>
        private const int ERROR_PATH_BUSY = 148;
        private const int ERROR_ACCESS_DENIED = 5;
        private const int ERROR_BAD_ARGUMENTS = 160;

        private const string RENBEREL_PROCESS_NAME = "RenbeRel";
        /// <summary>
        /// Set once in ApplicationStartup from the parsed options, and stays null when startup
        /// exits early.
        /// </summary>
        public static ViewProcessor ViewProcessor { get; set; }

        public const string REG_CONFIG_PATH_x64 = @"SOFTWARE\Sytevik Security\Sytevik Security Client\Settings\Configuration";
        public const string REG_CONFIG_PATH_x86 = @"SOFTWARE\WOW6432Node\Sytevik Security\Sytevik Security Client\Settings\Configuration";

        private void ApplicationStartup(object sender, StartupEventArgs e)
        {
            // Subscribed first so that errors in the rest of startup are traced too.
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            // Added before the first TraceInformation call so the start message reaches this
            // listener.
            Trace.Listeners.Add(new LoggingTraceListener());
            Process currentProcess = Process.GetCurrentProcess();
            Trace.TraceInformation($"Application start PID={currentProcess.Id}");
            RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
            Trace.TraceInformation($"Checking if process {currentProcess.ProcessName} is already running");
             // The lookup by name includes the current process, so more than one match means
             // another copy is already running.
             Process[] running = Process.GetProcessesByName(currentProcess.ProcessName);
            if(running.Length > 1)
            {
                Trace.TraceInformation($"Already running {running.Length} Exit");
                // Scheduled before the modal MessageBox so the exit is set up even if the user
                // never closes it. The continuation is posted to the UI synchronization context,
                // and Environment.Exit skips normal WPF shutdown.
                Task.Delay(TimeSpan.FromSeconds(5)).ContinueWith(t =>
                {
                    // shutdown
                    System.Environment.Exit(ERROR_PATH_BUSY);
                }, TaskScheduler.FromCurrentSynchronizationContext());
                MessageBox.Show("Sytevik Security Client Already Running", "Sytevik Security Client", MessageBoxButton.OK, MessageBoxImage.Error);
                // Returns without calling Shutdown, so the process stays up with no window until
                // the delayed exit runs.
                return;
            }
            // Unknown arguments are ignored, so only bad values for known options or a help
            // request make parsing fail.
            Parser parser = new Parser(configuration => configuration.IgnoreUnknownArguments = true);
            CommandLineOptions options = parser.ParseArguments<CommandLineOptions>(e?.Args).Value;
            // A value that does not parse (or --help) leaves no options, so the UI exits.
            if (options == null)
            {
                Trace.TraceInformation("Command line arguments could not be parsed, Exit");
                Shutdown(ERROR_BAD_ARGUMENTS);
                return;
            }
            // Standalone mode skips the parent check. Otherwise the creating process must be named
            // RENBEREL_PROCESS_NAME.
            if(!options.Standalone && !IsStartedByProcess(currentProcess,RENBEREL_PROCESS_NAME))
            {
                Trace.TraceInformation("UI not started by service");
                Task.Delay(TimeSpan.FromSeconds(5)).ContinueWith(t =>
                {
                    // shutdown
                    System.Environment.Exit(ERROR_ACCESS_DENIED);
                }, TaskScheduler.FromCurrentSynchronizationContext());
                MessageBox.Show("Sytevik Security Client Service Not Running", "Sytevik Security Client", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (!string.IsNullOrEmpty(options.AuthenticationServer))
            {
                Common.Constant.AuthenticationUrl.Authentication_Server = options.AuthenticationServer;
            }
            else
            {
                Trace.TraceInformation("Authentication URL missing from command line");
            }
            // Null when the probe values cannot be read, which leaves the existing probe URL and
            // content unchanged.
            var connectTestUrl = GetConnectTestUrl();
            if(connectTestUrl != null)
            {
                Common.Constant.AuthenticationUrl.Connect_Test_Url = connectTestUrl.Item1;
                Common.Constant.AuthenticationUrl.Connect_Test_Content = connectTestUrl.Item2;
            }
            if (!string.IsNullOrEmpty(options.TenantId))
            {
                Common.Constant.AuthenticationUrl.Tenant_Id = options.TenantId;
            }
            Trace.TraceInformation($"Authentication URL {Common.Constant.AuthenticationUrl.Authentication_Url} , sso enabled {options.EnableSso}");
            // pass the switch to tell it use sso as the default
            Common.Constant.AuthenticationUrl.EnableSso = options.EnableSso;
            // Built before the IPC thread starts, and both get the same options instance.
            ViewProcessor = new ViewProcessor(options);
            if (options.Standalone)
            {
                Trace.TraceInformation("Application in standalone mode");
                // New threads are foreground by default, so this IPC thread can keep the process
                // alive after the UI closes.
                Thread thread = new Thread(() => { IPC.GetInstance.StartConsoleIPC(options); });
                thread.Start();
            }
            else
            {
                Thread thread = new Thread(() => { IPC.GetInstance.StartIPC(options); });
                thread.Start();
            }
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Handled is not set, so WPF's default handling of the exception still follows after
            // it is logged.
            Trace.TraceError($"Error {e.Exception}");
        }

        /// <summary>
        /// Reads the Network Location Awareness active probe settings from HKLM and returns the
        /// probe URL with its expected content, or null.
        /// </summary>
        private static Tuple<string, string> GetConnectTestUrl()
        {
            try
            {
                string key = @"SYSTEM\CurrentControlSet\Services\NlaSvc\Parameters\Internet";
                string probeContents = "ActiveWebProbeContent";
                string probeHost = "ActiveWebProbeHost";
                string probePath = "ActiveWebProbePath";

                RegistryKey preKey = Registry.LocalMachine.OpenSubKey(key);
                if (preKey != null)
                {
                    // A missing value makes GetValue return null and ToString throw, and the catch
                    // below turns that into a null result.
                    string connect_Test_Url = "http://" + Path.Combine(preKey.GetValue(probeHost).ToString(), preKey.GetValue(probePath).ToString());
                    string connect_Test_Content = preKey.GetValue(probeContents).ToString();
                    return new Tuple<string, string>(connect_Test_Url, connect_Test_Content);
                }
                return null;
            }
            catch (Exception)
            {
                Trace.TraceInformation("Can not get connect test data from registry, use default value");
                return null;
            }
        }

        /// <summary>
        /// Takes the parent PID from the "Creating Process Id" performance counter, using the UI's
        /// process name as the instance. It then compares the parent's process name with
        /// parentName.
        /// </summary>
        private static bool IsStartedByProcess(Process uiProcess, string parentName)
        {
            using PerformanceCounter pc = new PerformanceCounter("Process", "Creating Process Id", uiProcess.ProcessName);
            System.Diagnostics.Trace.TraceInformation($"Creating process PID {pc.RawValue}");
            Process parentProc;
            try
            {
                // GetProcessById throws ArgumentException when no running process has that id.
                parentProc = Process.GetProcessById((int)pc.RawValue);
            }
            catch (ArgumentException)
            {
                // The creating process has already exited, so it is not the running service.
                return false;
            }
            System.Diagnostics.Trace.TraceInformation($"Creating process name {parentProc.ProcessName}");
            // string.Equals compares ordinally and case-sensitively, so "renberel" would not
            // match.
            return parentName.Equals(parentProc.ProcessName);
        }
    }
}
