using RenbeRel.Services.Logging;
using System;
using System.Management;

namespace RenbeRel.Services.PostureCheck
{
    /// <summary>
    /// A posture value read from the system and read again whenever a WMI event says it may have
    /// changed. Handlers hear only of real changes, never of the initial read.
    /// </summary>
    public abstract class PostureStatusSource
    {
        protected readonly ILogService _logService = LogService.GetInstance;
        private ManagementEventWatcher _watcher;
        private bool _status;

        protected event EventHandler<bool> StatusChanged;

        protected bool Status
        {
            get
            {
                return _status;
            }

            set
            {
                if (value != _status)
                {
                    _status = value;
                    StatusChanged?.Invoke(this, _status);
                }
            }
        }

        /// <summary>
        /// Reads the current value; must not throw.
        /// </summary>
        protected abstract bool ReadStatus();

        /// <summary>
        /// Reads the initial value, then watches the WMI events of the query in the given scope.
        /// </summary>
        protected void StartWatching(string scope, string query)
        {
            _status = ReadStatus();
            try
            {
                _watcher = new ManagementEventWatcher(scope, query);
                _watcher.EventArrived += (sender, e) => Status = ReadStatus();
                _watcher.Start();
            }
            catch (Exception e)
            {
                // Without the watcher the value keeps its initial read and the event never fires.
                _logService.LogError($"An error occurred while trying to receive an event of {GetType().Name}: " + e.Message);
            }
        }
    }
}
