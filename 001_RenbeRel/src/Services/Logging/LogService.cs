/*
 * Provides one process-wide logger. A boot log file is opened at construction. Once
 * CreateUserLoggers succeeds, a per-user log file in the login user's app data Logs folder takes
 * over until CloseUserLoggers. Each Log method tags the message with the caller's file, line and
 * member. Errors also always go to the Windows event log through Service.writeEventLog, while info
 * and warnings reach it only when no file logger exists. The same object runs pktmon packet
 * capture through a lazily created ExecuteCommands, alternating between two pcap files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NReco.Logging.File;

namespace RenbeRel.Services.Logging
{
    public class LogService : ILogService
    {
        static ILogService _instance = null;
        static readonly object _instanceLock = new object();

        /// <summary>
        /// One token source, and so this one timeout, is shared by every command of a start or stop
        /// sequence rather than applied to each command.
        /// </summary>
        const int CAPTURE_COMMAND_TIMEOUT = 60 * 1000 ; //1 min         
        readonly ILogger bootLogger = null;
        ILogger logger = null;
        FileLoggerProvider fileLoggerProvider = null;
        /// <summary>
        /// Created on the first capture call with the UserLogFilePath of that moment. Later changes
        /// to the path do not reach it.
        /// </summary>
        ExecuteCommands command = null;
        /// <summary>
        /// Set only after pktmon start succeeds. StopCaptureNetwork does nothing while it is false.
        /// </summary>
        bool _isCaptureRunning = false;
        /// <summary>
        /// Slot of the next pcap file to write, 1 or 2. It stays 0 until CreateUserLoggers sets it.
        /// </summary>
        int _fileCaptureIndex = 0; 

        /// <summary>
        /// Double-checked lock: the lock is taken only while no instance exists. The second check
        /// keeps two threads that both saw null from building two loggers.
        /// </summary>
        public static ILogService GetInstance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_instanceLock)
                    {
                        if (_instance == null)
                        {
                            _instance = new LogService();
                        }
                    }
                }
                return _instance;
            }
        }

        public string UserLogFilePath { get; set; } = "";

        private LogService()
        {
            try
            {
                LoggerFactory loggerFactory = new LoggerFactory();
                // The relative file name resolves against the process's current directory. At
                // about 4 MB a new file is started, and at most 20 are kept. A failure leaves
                // bootLogger null, and messages then fall back to the event log.
                loggerFactory.AddProvider(new FileLoggerProvider("SytevikSecurityClient-boot.log", new FileLoggerOptions
                {
                    Append = true,
                    FileSizeLimitBytes = 4000000,
                    MaxRollingFiles = 20,
                    UseUtcTimestamp = true
                }));
                bootLogger = loggerFactory.CreateLogger("RenbeRel");
            }
            catch (Exception ex)
            {
                Service.writeEventLog(string.Format("LogService failed to create SytevikSecurityClient-boot.log {0}", ex.ToString()), System.Diagnostics.EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Leaves the loggers alone if a user logger already exists or the app data path is empty.
        /// On an exception, logger stays null, so the boot logger keeps being used. The capture
        /// slot is recomputed on every call.
        /// </summary>
        public void CreateUserLoggers()
        {
            if (logger == null)
            {
                try
                {
                    string path = ControllerBase<TamperProofingManager>.GetInstance.GetLoginUserLocalAppDataPath();
                    if (!string.IsNullOrEmpty(path))
                    {
                        UserLogFilePath = Path.Combine(path, "Logs");
                        if (!Directory.Exists(UserLogFilePath))
                            Directory.CreateDirectory(UserLogFilePath);
                        LoggerFactory loggerFactory = new LoggerFactory();

                        fileLoggerProvider = new FileLoggerProvider(Path.Combine(UserLogFilePath, "SytevikSecurityClient.log"), new FileLoggerOptions
                        {
                            Append = true,
                            FileSizeLimitBytes = 4000000,
                            MaxRollingFiles = 20,
                            UseUtcTimestamp = true
                        });
                        loggerFactory.AddProvider(fileLoggerProvider);
                        logger = loggerFactory.CreateLogger("RenbeRel");
                    }
                }
                catch (Exception ex)
                {
                    Service.writeEventLog(string.Format("LogService failed to create SytevikSecurityClient.log {0}", ex.ToString()), System.Diagnostics.EventLogEntryType.Error);
                    logger = null;
                }
            }

            // Runs even when no path was found. An empty UserLogFilePath makes the file lookup
            // throw, which yields slot 1.
            _fileCaptureIndex = InitFileCaptureIndex();
        }

        private int InitFileCaptureIndex()
        {
            try
            {
                // Zero or one capture file means at most one slot is in use, so writing starts at
                // slot 1.
                if (Directory.GetFiles(UserLogFilePath, "*.pcap").Length <= 1)
                {
                    return 1;
                }

                var capture1 = new FileInfo(UserLogFilePath + "\\PacketCaptureForProbing1.pcap");
                var capture2 = new FileInfo(UserLogFilePath + "\\PacketCaptureForProbing2.pcap");
                // Picks the older of the two files to overwrite. If slot 1 was written at 10:00
                // and slot 2 at 09:00, slot 2 is next. A missing file reports the earliest time
                // FileInfo can give, so it counts as older.
                if (capture1.LastWriteTimeUtc > capture2.LastWriteTimeUtc)
                {
                    return 2;
                }
                else
                {
                    return 1;
                }

            }
            catch (Exception ex)
            {
                Service.writeEventLog(string.Format("LogService failed to init file capture index {0}", ex.ToString()), System.Diagnostics.EventLogEntryType.Error);
                return 1;
            }
        }

        /// <summary>
        /// Disposing the provider ends the user log file. With logger null, later messages go to
        /// the boot logger, and CreateUserLoggers can build a new one.
        /// </summary>
        public void CloseUserLoggers()
        {
            if (logger != null)
            {
                fileLoggerProvider.Dispose();
                logger = null;
            }
        }

        public void LogError(string message, [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0)
        {
            // The user logger wins when present. With neither logger, only the event log gets the
            // message.
            ILogger loggerToBeUsed = logger != null ? logger : bootLogger;
            if (loggerToBeUsed != null)
                loggerToBeUsed.LogError("{Path}({Line}):{Method}:{Message}", Path.GetFileName(sourceFilePath), sourceLineNumber.ToString(), memberName, message);

            string messageToLog = string.Format("{0}({1}):{2}:{3}", Path.GetFileName(sourceFilePath), sourceLineNumber.ToString(), memberName, message);
            try
            {       
                // Errors go to the event log even when a file logger exists. If that write throws,
                // the failure is recorded in the file log instead and not rethrown.
                Service.writeEventLog(messageToLog, System.Diagnostics.EventLogEntryType.Error);
            }
            catch (Exception ex)
            {
                if (loggerToBeUsed != null)
                    loggerToBeUsed.LogError("Exception writing to event log {Message}", ex.ToString());
            }
        }

        public void LogInfo(string message, [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0)
        {

            string messageToLog = string.Format("{0}({1}):{2}:{3}", Path.GetFileName(sourceFilePath), sourceLineNumber.ToString(), memberName, message);

            // Unlike LogError, this method and LogWarning use the event log only when there is no
            // file logger.
            ILogger loggerToBeUsed = logger != null ? logger : bootLogger;
            if (loggerToBeUsed != null)
            {
                loggerToBeUsed.LogInformation("{Path}({Line}):{Method}:{Message}",
                                           Path.GetFileName(sourceFilePath), sourceLineNumber.ToString(), memberName, message);
            }
            else
            {
                try
                {       
                    Service.writeEventLog(messageToLog, System.Diagnostics.EventLogEntryType.Information);
                }
                catch (Exception ex)
                {
                    if (loggerToBeUsed != null)
                        loggerToBeUsed.LogError("Exception writing to event log {Message}", ex.ToString());
                }
            }
        }

        public void LogWarning(string message, [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0)
        {
            string messageToLog = string.Format("{0}({1}):{2}:{3}", Path.GetFileName(sourceFilePath), sourceLineNumber.ToString(), memberName, message);

            ILogger loggerToBeUsed = logger != null ? logger : bootLogger;
            if (loggerToBeUsed != null)
            {
                loggerToBeUsed.LogWarning("{Path}({Line}):{Method}:{Message}",
                                           Path.GetFileName(sourceFilePath), sourceLineNumber.ToString(), memberName, message);
            }
            else
            {
                try
                {
                    Service.writeEventLog(messageToLog, System.Diagnostics.EventLogEntryType.Warning);
                }
                catch (Exception ex)
                {
                    if (loggerToBeUsed != null)
                        loggerToBeUsed.LogError("Exception writing to event log {Message}", ex.ToString());
                }
            }
        }

        private static bool IsSafeFilterAddress(string address)
        {
            return !string.IsNullOrEmpty(address) && Regex.IsMatch(address, @"^[0-9A-Fa-f:./]+$");
        }

        /// <summary>
        /// Both lists must be non-null. Any earlier capture is stopped and all filters are removed
        /// before new ones are added, so filters do not accumulate between calls. Addresses that
        /// fail the check are skipped without a log entry.
        /// </summary>
        public async Task StartCaptureNetwork(List<string> servers, List<string> vpnServer)
        {
            CancellationTokenSource cts = new CancellationTokenSource();
            // Once the minute is up, each remaining command still starts but its wait throws and
            // returns false. pktmon start then counts as failed, and the flag stays false.
            cts.CancelAfter(CAPTURE_COMMAND_TIMEOUT);
            if(command == null)
            {
                command = new ExecuteCommands(UserLogFilePath);
            }

            await command.RunCommandAsync($"pktmon stop", cts.Token);
            await command.RunCommandAsync($"pktmon filter remove", cts.Token);
            for (int i = 0; i < servers.Count; i++)
            {
                if (!IsSafeFilterAddress(servers[i]))
                {
                    continue;
                }
                // Server addresses are limited to UDP port 9090. VPN addresses below get no
                // protocol or port limit.
                await command.RunCommandAsync($"pktmon filter add -i {servers[i]} -t UDP -p 9090", cts.Token);
            }

            for (int i = 0; i < vpnServer.Count; i++)
            {
                if (!IsSafeFilterAddress(vpnServer[i]))
                {
                    continue;
                }
                await command.RunCommandAsync($"pktmon filter add -i {vpnServer[i]}", cts.Token);
            }

            if (await command.RunCommandAsync($"pktmon start --capture", cts.Token))
            {
                _isCaptureRunning = true;
            }

            cts.Dispose();
        }

        public async Task StopCaptureNetwork()
        {
            if(!_isCaptureRunning)
            {
                return;
            }
            CancellationTokenSource cts = new CancellationTokenSource();
            cts.CancelAfter(CAPTURE_COMMAND_TIMEOUT);
            if (command == null)
            {
                command = new ExecuteCommands(UserLogFilePath);
            }

            await command.RunCommandAsync($"pktmon stop", cts.Token);
            // PktMon.etl sits in the same working directory, so the relative name finds it. The
            // output overwrites slot _fileCaptureIndex.
            await command.RunCommandAsync($"pktmon etl2pcap PktMon.etl -o PacketCaptureForProbing{_fileCaptureIndex}.pcap", cts.Token);
            // Cycles 1 → 2 → 1: after writing slot 2 the index becomes 3 and is reset to 1.
            _fileCaptureIndex++;

            if(_fileCaptureIndex == 3)
            {
                _fileCaptureIndex = 1;
            }

            // Runs synchronously and outside the timeout. The flag is cleared even if the stop or
            // the conversion failed.
            command.RunCommand("del PktMon.etl");
            _isCaptureRunning = false;

            cts.Dispose();
        }
    }
}
