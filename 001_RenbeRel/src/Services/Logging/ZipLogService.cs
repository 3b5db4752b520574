using System.IO;
using System.IO.Compression;

namespace RenbeRel.Services.Logging
{
    /// <summary>
    /// Builds the diagnostics bundle: runs the diagnostic commands with the bundle folder as their
    /// working directory, copies the logs, event logs and crash dumps into it, and zips them there.
    /// </summary>
    public class ZipLogService
    {
        private const string BUNDLE_FILE_NAME = "SytevikSecurityClientLogs.zip";

        private readonly ILogService _logService = LogService.GetInstance;
        private readonly string _logPath;
        private readonly string _dumpPath;

        /// <summary>
        /// dumpPath may be null when there are no crash dumps to take.
        /// </summary>
        public ZipLogService(string logPath, string dumpPath)
        {
            _logPath = logPath;
            _dumpPath = dumpPath;
        }

        /// <summary>
        /// A collector that fails is logged and left out; the bundle fails only when the zip
        /// cannot be written.
        /// </summary>
        public Task<bool> BundleLogs()
        {
            return Task.Run(() =>
            {
                ExecuteCommands command = new ExecuteCommands(_logPath);
                command.ExecuteDateCommand();
                command.ExecuteNetstatCommand();
                command.ExecuteRouteCommand();
                command.ExecuteIConfigCommand();
                command.ExecuteTaskListCommand();
                command.ExecuteShowWFPStateCommand();
                command.ExecuteShowActiveWFPFiltersCommand();
                command.ExecuteShowNetworkTrafficeEventsCommand();
                command.ExecuteShowWindowsDriversCommand();
                command.ExecuteGetDnsClientNrptRule();
                command.ExecuteGetDnsClientPolicyRule();
                command.ExecuteGetDnsClientPolicyEffectiveRule();
                command.ExecuteGetDnsClientGPPolicy();
                command.ExecuteEventLogApplication();
                command.ExecuteEventLogMSC();
                command.ExecuteEventLogSystem();
                command.ExecuteCopyBootLogCommand();
                command.ExecuteCopyUserLogCommand();
                command.ExecuteCopyCrashDumpsCommand(_dumpPath);

                try
                {
                    string zipPath = Path.Combine(_logPath, BUNDLE_FILE_NAME);
                    using ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
                    foreach (string file in Directory.GetFiles(_logPath).Where(f => f != zipPath))
                    {
                        zip.CreateEntryFromFile(file, Path.GetFileName(file));
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    _logService.LogError($"Create log bundle failed {ex.ToString()}");
                    return false;
                }
            });
        }
    }
}
