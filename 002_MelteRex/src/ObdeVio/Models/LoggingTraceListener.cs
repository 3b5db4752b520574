using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using ObdeVio.Common;
using ObdeVio.Models;

namespace ObdeVio.Models;

/// <summary>
/// Sends trace events to the service as Logging commands, holding them back until IPC is ready.
/// </summary>
public class LoggingTraceListener : TraceListener
{
    /// <summary>
    /// Grows without limit for as long as IPC is not ready.
    /// </summary>
    private List<Logging> _pendingLog = new List<Logging>();

    /// <summary>
    /// Plain Write and WriteLine calls are dropped; only TraceEvent is forwarded.
    /// </summary>
    public override void Write(string message)
    {
        return;
    }

    public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
    {

        // map TraceEvent to Logging.EventLogEntryType - yes, they dont match
        var type = eventType switch
        {
            TraceEventType.Warning => EventLogEntryType.Warning,
            TraceEventType.Error => EventLogEntryType.Error,
            TraceEventType.Information => EventLogEntryType.Information,
            _ => EventLogEntryType.FailureAudit
        };

        // Pending entries keep the order they were written in and go out first once IPC is ready.
        if (!IPC.GetInstance.Ready)
        {
            // Keep log entries until ipc is ready, otherwise service runs with no logs which is bad
            _pendingLog.Add(new Logging(message, type));
            return;
        }

        // Only flushed when a later event arrives while IPC is ready; entries left at shutdown
        // stay unsent.
        if (_pendingLog.Count > 0)
        {
            SendPendingLogs(_pendingLog);
            // Clear pending logs
            _pendingLog.Clear();
        }

        // Messages carrying this marker are not sent back to the service, in either the live or
        // the buffered path.
        if (message.Contains(Constant.SpecialLoggingString.LOG_FROM_WRITER))
        {
            return;
        }

        IPC.GetInstance.SendCommand(new Logging(message, type));
    }

    /// <summary>
    /// Trace calls with arguments arrive here; the formatted message takes the same path as above.
    /// </summary>
    public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
    {
        TraceEvent(eventCache, source, eventType, id, args == null ? format : string.Format(CultureInfo.InvariantCulture, format, args));
    }

    /// <summary>
    /// Sends the buffered entries in order and skips those with the writer marker; the caller
    /// clears the list afterwards.
    /// </summary>
    private static void SendPendingLogs(List<Logging> pendingLog)
    {
        foreach(var log in pendingLog)
        {
            if (log.Parameters.Message.Contains(Constant.SpecialLoggingString.LOG_FROM_WRITER))
            {
                // Skip logs from writer
                continue;
            }

            IPC.GetInstance.SendCommand(log);
        }
    }

    public override void WriteLine(string message)
    {
        return;
    }
}
