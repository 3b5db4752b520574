/*
 * Collects diagnostic material into one folder, WorkingDirectory. Each Execute method builds one
 * cmd line, PowerShell line or event log query and hands it to RunCommand, RunPowerShellCommand or
 * an EventLogSession export. It returns true on success and false on a failure after logging it.
 * Shell output is redirected with > to a relative file name, so it lands in WorkingDirectory,
 * where every process is started. The copy methods gather *.evtx, *.log, *.pcap, *.dmp and *.reg
 * files from another folder into the same place through ExecuteCopy and Copy. LogService also uses
 * RunCommandAsync to drive packet capture.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;

namespace RenbeRel.Services.Logging
{
    public class ExecuteCommands
    {
        /// <summary>
        /// Taken from the singleton. When LogService itself creates an instance, GetInstance has
        /// already stored that LogService, so this resolves to the same object without recursion.
        /// </summary>
        readonly ILogService _logService = LogService.GetInstance;
        /// <summary>
        /// An empty WorkingDirectory makes started processes run in the current directory.
        /// Path.Combine with "" yields the bare file name, so the exports below then also land in
        /// the current directory.
        /// </summary>
        public ExecuteCommands(string WorkingDirectory = "")
        {
            this.WorkingDirectory = WorkingDirectory;
        }

        public string WorkingDirectory { get; set; }

        public bool ExecuteDateCommand()
        {
            // cmd expands %date% and %time% when it runs, so the file records the local clock in
            // the machine's regional format.
            string command = string.Format("echo %date% %time% > date.log");
            return RunCommand(command);
        }

        public bool ExecuteNetstatCommand()
        {
            // Tools are addressed by full path under the system directory, so a same-named program
            // elsewhere on PATH is not picked up. -ano lists all connections with numeric
            // addresses and owning process IDs.
            string command = string.Format("{0}\\netstat -ano > netstat.log", Environment.SystemDirectory);
            return RunCommand(command);
        }

        public bool ExecuteRouteCommand()
        {

            string command = string.Format("{0}\\route print > route.log", Environment.SystemDirectory);
            return RunCommand(command);
        }

        public bool ExecuteIConfigCommand()
        {
            string command = string.Format("{0}\\ipconfig /all > ipconfig.log", Environment.SystemDirectory);
            return RunCommand(command);
        }

        public bool ExecuteTaskListCommand()
        {

            string command = string.Format("{0}\\tasklist > tasklist.log", Environment.SystemDirectory);
            return RunCommand(command);

        }

        public bool ExecuteShowWFPStateCommand()
        {
            // Unlike the commands above, this line has no > redirection, so success is judged only
            // by netsh's exit code.
            string command = string.Format("{0}\\netsh wfp show state", Environment.SystemDirectory);
            return RunCommand(command);
        }

        public bool ExecuteShowActiveWFPFiltersCommand()
        {
            string command = string.Format("{0}\\netsh wfp show filters", Environment.SystemDirectory);
            return RunCommand(command);
        }

        public bool ExecuteShowNetworkTrafficeEventsCommand()
        {
            string command = string.Format("{0}\\netsh wfp show netevents", Environment.SystemDirectory);
            return RunCommand(command);
        }
         
        public bool ExecuteShowWindowsDriversCommand()
        {
            // pnputil -e enumerates third-party driver packages, and cmd sends that listing to
            // drivers.log.
            string command = string.Format("{0}\\pnputil -e > drivers.log", Environment.SystemDirectory);
            return RunCommand(command);
        }


        public bool ExecuteGetDnsClientNrptRule() {
            // The captured text in result is discarded. The > inside the PowerShell line makes
            // PowerShell write the rules to the file itself, relative to WorkingDirectory.
            string result;
            return RunPowerShellCommand("Get-DnsClientNrptRule > dnsClientNrptRules.log", out result);
        }

        public bool ExecuteGetDnsClientPolicyRule() {
            string result;
            return RunPowerShellCommand("Get-DnsClientNrptPolicy > dnsClientPolicyRules.log", out result);
        }

        public bool ExecuteGetDnsClientPolicyEffectiveRule() {
            string result;
            return RunPowerShellCommand("Get-DnsClientNrptPolicy -Effective > dnsClientPolicyEffectiveRules.log", out result);
        }

        public bool ExecuteGetDnsClientGPPolicy()
        {
            // Fails with a nonzero exit code, and so returns false, when the policy key does not
            // exist. /y overwrites a dnsclient.reg left by an earlier run instead of asking.
            string command = string.Format("{0}\\reg export \"HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows NT\\DNSClient\" dnsclient.reg /y",Environment.SystemDirectory);
            return RunCommand(command);
        }

        public bool ExecuteEventLogApplication()
        {
            string saveLogFile = Path.Combine(WorkingDirectory, "Application.evtx");
            // timediff gives milliseconds since the event, so 604800000 (7 × 24 × 3600 × 1000)
            // keeps the last seven days. The provider list limits the export to runtime crashes,
            // application errors and hangs, and the client service's own provider. &lt; is the XML
            // escape for < inside the query.
            string query = @"<QueryList>
                                <Query Id=""0"" Path=""Application""><Select Path=""Application"">
                                    *[System[Provider[@Name='.NET Runtime' or @Name='Application Error' or @Name='Application Hang' 
                                    or @Name='SytevikClientService'] and TimeCreated[timediff(@SystemTime) &lt;= 604800000]]]</Select>
                                </Query>
                            </QueryList>";
            try
            {
                EventLogSession logSession = new EventLogSession();
                // Passing false makes the export stop on a query error instead of tolerating it.
                // The current culture selects the language of the message data written alongside
                // the .evtx.
                logSession.ExportLogAndMessages("Application", PathType.LogName, query, saveLogFile, false, CultureInfo.CurrentCulture);
            }
            catch (Exception ex)
            {
                _logService.LogError(string.Format("Exception {0} ", ex.ToString()));
                return false;
            }
            return true;
        }

        public bool ExecuteEventLogMSC()
        {
            // Exports every event of the last seven days from that custom log, with no provider
            // filter.
            string saveLogFile = Path.Combine(WorkingDirectory, "SytevikClientServiceLog.evtx");
            string query = @"<QueryList>
                                <Query Id=""0"" Path=""SytevikClientServiceLog"">
                                    <Select Path=""SytevikClientServiceLog"">*[System[TimeCreated[timediff(@SystemTime) &lt;= 604800000]]]</Select>
                                </Query>
                              </QueryList>";
            try
            {
                EventLogSession logSession = new EventLogSession();
                logSession.ExportLogAndMessages("SytevikClientServiceLog", PathType.LogName, query, saveLogFile, false, CultureInfo.CurrentCulture);
            }
            catch (Exception ex)
            {
                _logService.LogError(string.Format("Exception {0} ", ex.ToString()));
                return false;
            }
            return true;
        }

        public bool ExecuteEventLogSystem()
        {
            string saveLogFile = Path.Combine(WorkingDirectory, "System.evtx");
            // Keeps only Service Control Manager events from the last seven days, which covers
            // service starts, stops and failures.
            string query = @"<QueryList>
                <Query Id=""0"" Path=""System"">
                    <Select Path=""System"">*[System[Provider[@Name='Service Control Manager'] and TimeCreated[timediff(@SystemTime) &lt;= 604800000]]]</Select>
                </Query>
            </QueryList>";
            try
            {
                EventLogSession logSession = new EventLogSession();
                logSession.ExportLogAndMessages("System", PathType.LogName, query, saveLogFile, false, CultureInfo.CurrentCulture);
            }
            catch (Exception ex)
            {
                _logService.LogError(string.Format("Exception {0} ", ex.ToString()));
                return false;
            }
            return true;
        }

        public bool ExecuteCopyBootLogCommand()
        {
            // A relative log path such as the boot log's resolves against the current directory,
            // so this picks up the boot log along with any other matching file there. If the
            // current directory equals WorkingDirectory, Copy skips every file.
            string path = Directory.GetCurrentDirectory();
            return ExecuteCopy(path);
        }

        public bool ExecuteCopyUserLogCommand()
        {
            // CreateUserLoggers sets this path. Before that it is empty, Directory.GetFiles
            // rejects it, and ExecuteCopy returns false.
            string path = LogService.GetInstance.UserLogFilePath;
            return ExecuteCopy(path);
        }

        public bool ExecuteCopyCrashDumpsCommand(string dumpFolder)
        {
            // A null or missing dump folder is not an error. It is logged and counted as success,
            // so a caller combining results is not pulled to false.
            if (dumpFolder == null || !Directory.Exists(dumpFolder))
            {
                _logService.LogInfo("Dump folder " + dumpFolder + " doesn't exist!");
                return true;
            }
            return ExecuteCopy(dumpFolder);
        }

        /// <summary>
        /// Runs the line through cmd /C so that &gt; redirection and %var% expansion work. It waits
        /// with no timeout and treats exit code 0 as success. A start failure is logged and returns
        /// false, and the finally disposes the Process on every path.
        /// </summary>
        public bool RunCommand(string command)
        {
            Process process = new Process();
            try
            {
                _logService.LogInfo(string.Format("Start RunCommand method: {0}", command));
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.FileName = string.Format("{0}\\cmd.exe", Environment.SystemDirectory);
                // The text goes to cmd unquoted and unescaped, so any cmd operator in it takes
                // effect. Callers that build lines from outside data, such as StartCaptureNetwork,
                // must filter that data first.
                startInfo.Arguments = "/C " + command;
                startInfo.WorkingDirectory = WorkingDirectory;
                startInfo.CreateNoWindow = true;
                process.StartInfo = startInfo;

                process.Start();
                process.WaitForExit();
                _logService.LogInfo(string.Format("End RunCommand method: {0}, result: {1}", command, process.ExitCode));
                return process.ExitCode == 0;
            }
            catch (Exception ex)
            {
                _logService.LogError(string.Format("Exception {0} ", ex.ToString()));
                return false;
            }
            finally 
            { 
                process.Dispose();
            }
        }

        /// <summary>
        /// Works like RunCommand but awaits the exit. When the token fires, WaitForExitAsync throws
        /// OperationCanceledException, which is caught, logged and returned as false. With an
        /// already cancelled token the process still starts before the wait throws.
        /// </summary>
        public async Task<bool> RunCommandAsync(string command, CancellationToken token)
        {
            Process process = new Process();
            try
            {
                _logService.LogInfo(string.Format("Start RunCommandAsync method: {0}", command));
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.FileName = string.Format("{0}\\cmd.exe", Environment.SystemDirectory);
                startInfo.Arguments = "/C " + command;
                startInfo.WorkingDirectory = WorkingDirectory;
                startInfo.CreateNoWindow = true;
                process.StartInfo = startInfo;

                process.Start();
                await process.WaitForExitAsync(token);
                _logService.LogInfo(string.Format("End RunCommandAsync method: {0}, result: {1}", command, process.ExitCode));

                return process.ExitCode == 0;
            }
            catch (Exception ex)
            {
                _logService.LogError(string.Format("Exception {0} ", ex.ToString()));
                return false;
            }
            finally
            {
                process.Dispose();
            }
        }

        /// <summary>
        /// Passes command as powershell.exe arguments and captures both output streams. On exit
        /// code 0, result holds standard output and the method returns true; otherwise result holds
        /// standard error and it returns false. result stays "" when the process cannot start, and
        /// that exception is logged as info with only its message.
        /// </summary>
        public bool RunPowerShellCommand(string command, out string result)
        {
            _logService.LogInfo(string.Format("Start RunPowerShellCommand method: {0}", command));
            Process process = new Process();
            result = "";
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo()
                {
                    FileName = string.Format("{0}\\WindowsPowerShell\\v1.0\\powershell.exe", Environment.SystemDirectory),
                    Arguments = command,
                    Verb = "runas",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    WorkingDirectory = WorkingDirectory
                };

                process.StartInfo = startInfo;
                process.Start();
                // ReadToEnd returns only when the process closes the stream, so both reads finish
                // before WaitForExit is reached.
                result = process.StandardOutput.ReadToEnd();
                string errorMsg = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    result = errorMsg;
                    _logService.LogInfo(string.Format("RunPowerShellCommand fail with the message: {0}", result));
                    return false;
                }
                _logService.LogInfo(string.Format("RunPowerShellCommand done with the message: {0}", result));
                _logService.LogInfo(string.Format("RunPowerShellCommand done with the exit code: {0}", process.ExitCode));
                return process.ExitCode == 0;
            }
            catch (Exception e)
            {
                _logService.LogInfo(string.Format("RunPowerShellCommand error {0}", e.Message));
                return false;
            }
            finally
            {
                process?.Dispose();
            }            
        }

        /// <summary>
        /// Lists only top-level files for each pattern, since GetFiles is not recursive, and copies
        /// them one by one. The first exception, from listing or copying, ends the loop and returns
        /// false. Files already copied stay in place.
        /// </summary>
        public bool ExecuteCopy(string path)
        {
            try
            {
                _logService.LogInfo(string.Format("Start ExecuteCopy method: {0} to {1}", path, WorkingDirectory));
                string[] fileTypes = new string[] { "*.evtx", "*.log", "*.pcap", "*.dmp", "*.reg" };
                var filePaths = fileTypes.SelectMany((f) => { return Directory.GetFiles(path, f); }).ToArray();
                foreach (string filePath in filePaths)
                {
                    Copy(filePath);
                }
                _logService.LogInfo("End ExecuteCopy");
                return true;
            }
            catch (Exception ex)
            {
                _logService.LogError(string.Format("Exception {0} ", ex.ToString()));
                return false;
            }
        }

        public void Copy(string fromPath)
        {
            // A 1 MiB buffer. Read returns 0 only at end of file, which ends the loop below.
            byte[] buffer = new byte[1024 * 1024];
            int read;
            string fileName = Path.GetFileName(fromPath);
            string toPath = Path.Combine(WorkingDirectory, fileName);
            _logService.LogInfo(string.Format("from {0} to {1}",fromPath,fileName));
            // A file already in WorkingDirectory is its own copy; creating the destination would
            // empty it before it is read.
            if (Path.GetFullPath(toPath).Equals(Path.GetFullPath(fromPath), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // FileShare.ReadWrite lets the source open while another writer, such as an active log
            // file, still holds it. FileMode.Create overwrites an existing destination.
            using (var input = new FileStream(fromPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (BufferedStream bufferedInput = new BufferedStream(input))
            using (var output = new FileStream(toPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            using (BufferedStream bufferedOutput = new BufferedStream(output))
            {
                while ((read = bufferedInput.Read(buffer, 0, buffer.Length)) != 0)
                {
                    bufferedOutput.Write(buffer, 0, read);
                }
                bufferedOutput.Flush();
            }
            // Copies the source's modification time onto the copy, so collected files keep their
            // original timestamps.
            File.SetLastWriteTime(toPath, File.GetLastWriteTime(fromPath));
        }

    }
}
