using RenbeRel.Services.Logging;

namespace RenbeRel.ServiceRecovery
{
    /// <summary>
    /// Recovery settings of a service of this machine, for the exit handlers: a failure is logged
    /// and never thrown, since it happens while the process ends (or when no service is installed,
    /// as in console mode).
    /// </summary>
    public static class LocalServiceHelper
    {
        private static readonly ILogService _logService = LogService.GetInstance;

        public static void ChangeRecoveryOption(string serviceName, ServiceRecoveryOptionHelper.RecoverAction first,
            ServiceRecoveryOptionHelper.RecoverAction second, ServiceRecoveryOptionHelper.RecoverAction subsequent)
        {
            try
            {
                ServiceRecoveryOptionHelper.ChangeRecoveryOption(serviceName, first, second, subsequent);
                _logService.LogInfo($"Recovery options of {serviceName} set to {first}, {second}, {subsequent}");
            }
            catch (Exception ex)
            {
                _logService.LogError($"Change recovery options of {serviceName} failed {ex.Message}");
            }
        }
    }
}
