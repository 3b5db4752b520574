using System;
using Microsoft.Win32;
using RenbeRel.Services.Logging;

namespace RenbeRel.Services.PowerMode
{
    /// <summary>
    /// Passes on the system's power mode changes (suspend, resume, battery status).
    /// </summary>
    public class PowerModeService
    {
        private static readonly Lazy<PowerModeService> _instance = new Lazy<PowerModeService>(() => new PowerModeService());
        private readonly ILogService _logService = LogService.GetInstance;

        public static PowerModeService GetInstance => _instance.Value;

        /// <summary>
        /// Occurs when the system's power mode changes.
        /// </summary>
        public event PowerModeChangedEventHandler PowerModeStateChanged;

        private PowerModeService()
        {
            try
            {
                SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
            }
            catch (Exception e)
            {
                // Without system event notifications the event never fires.
                _logService.LogError("An error occurred while subscribing to power mode changes: " + e.Message);
            }
        }

        private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            PowerModeStateChanged?.Invoke(this, e);
        }
    }
}
