using System.Runtime.CompilerServices;

namespace RenbeRel.Services.Logging
{
    /// <summary>
    /// The process-wide logger that every controller and service writes through.
    /// </summary>
    public interface ILogService
    {
        /// <summary>
        /// Folder of the per-user log, empty until CreateUserLoggers finds the logged-on user.
        /// </summary>
        string UserLogFilePath { get; set; }

        void CreateUserLoggers();

        void CloseUserLoggers();

        void LogError(string message, [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0);

        void LogInfo(string message, [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0);

        void LogWarning(string message, [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0);

        Task StartCaptureNetwork(List<string> servers, List<string> vpnServer);

        Task StopCaptureNetwork();
    }
}
