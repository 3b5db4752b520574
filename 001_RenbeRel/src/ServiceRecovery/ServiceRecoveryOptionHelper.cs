/*
 * Opens the service control manager and then the named service, and writes a failure-actions block
 * of three actions, each delayed 5000 ms, with a one-day reset period. The SC_ACTION array is
 * pinned with a GCHandle so that its address can go into lpsaActions and stay valid during the
 * native call. The finally block frees the pin and closes whichever handles were opened. Each
 * native failure becomes a FailureActionException carrying the last P/Invoke error code.
 */
using System.Runtime.InteropServices;

namespace RenbeRel.ServiceRecovery
{
    /// <summary>
    /// Sets what the service control manager does when the service fails, through
    /// ChangeServiceConfig2 (SERVICE_CONFIG_FAILURE_ACTIONS).
    /// </summary>
    public static class ServiceRecoveryOptionHelper
    {
        /// <summary>
        /// Values of SC_ACTION_TYPE.
        /// </summary>
        public enum RecoverAction
        {
            /// <summary>
            /// These numbers are cast straight into SC_ACTION.Type, so they must keep these values.
            /// </summary>
            None = 0,
            Restart = 1,
            Reboot = 2,
            RunCommand = 3
        }

        private const uint SC_MANAGER_CONNECT = 0x0001;
        private const uint SERVICE_CHANGE_CONFIG = 0x0002;
        private const uint SERVICE_START = 0x0010;
        private const uint SERVICE_CONFIG_FAILURE_ACTIONS = 2;
        /// <summary>
        /// The same five-second delay is put on every action in the array.
        /// </summary>
        private const uint RESTART_DELAY_MS = 5000;
        /// <summary>
        /// 24 * 60 * 60 = 86400 seconds, a day without failures before the count starts again at
        /// the first action.
        /// </summary>
        private const uint RESET_PERIOD_SECONDS = 24 * 60 * 60;

        [StructLayout(LayoutKind.Sequential)]
        private struct SC_ACTION
        {
            public uint Type;
            public uint Delay;
        }

        /// <summary>
        /// Unicode marshalling sends the two strings as wide-character pointers; both are left null
        /// here, so no reboot message or command is given.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SERVICE_FAILURE_ACTIONS
        {
            public uint dwResetPeriod;
            public string lpRebootMsg;
            public string lpCommand;
            public uint cActions;
            public IntPtr lpsaActions;
        }

        [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenSCManager(string machineName, string databaseName, uint desiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenService(IntPtr scManager, string serviceName, uint desiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ChangeServiceConfig2(IntPtr service, uint infoLevel, ref SERVICE_FAILURE_ACTIONS info);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr handle);

        /// <summary>
        /// The three actions answer the first, second and later failures; the failure count
        /// resets after a day. Throws FailureActionException when the service cannot be changed.
        /// </summary>
        public static void ChangeRecoveryOption(string serviceName, RecoverAction first, RecoverAction second, RecoverAction subsequent)
        {
            IntPtr scManager = OpenSCManager(null, null, SC_MANAGER_CONNECT);
            if (scManager == IntPtr.Zero)
            {
                throw new FailureActionException($"OpenSCManager failed, error {Marshal.GetLastPInvokeError()}");
            }
            IntPtr service = IntPtr.Zero;
            // Builds one SC_ACTION per argument in failure order; for example, (Restart, Restart,
            // None) gives types 1, 1, 0, each with Delay 5000.
            SC_ACTION[] actions = new[] { first, second, subsequent }.Select(a => new SC_ACTION { Type = (uint)a, Delay = RESTART_DELAY_MS }).ToArray();
            // Pinned before the try so the finally can always free it; the array must not move
            // while the native side reads its address.
            GCHandle actionsHandle = GCHandle.Alloc(actions, GCHandleType.Pinned);
            try
            {
                // SERVICE_START is requested alongside change-config because a Restart action
                // needs that right.
                service = OpenService(scManager, serviceName, SERVICE_CHANGE_CONFIG | SERVICE_START);
                if (service == IntPtr.Zero)
                {
                    throw new FailureActionException($"OpenService {serviceName} failed, error {Marshal.GetLastPInvokeError()}");
                }
                SERVICE_FAILURE_ACTIONS failureActions = new SERVICE_FAILURE_ACTIONS
                {
                    dwResetPeriod = RESET_PERIOD_SECONDS,
                    cActions = (uint)actions.Length,
                    lpsaActions = actionsHandle.AddrOfPinnedObject()
                };
                // cActions is 3, and lpsaActions points at the pinned array; dwResetPeriod counts
                // in seconds.
                if (!ChangeServiceConfig2(service, SERVICE_CONFIG_FAILURE_ACTIONS, ref failureActions))
                {
                    throw new FailureActionException($"ChangeServiceConfig2 {serviceName} failed, error {Marshal.GetLastPInvokeError()}");
                }
            }
            finally
            {
                actionsHandle.Free();
                // The service handle is closed only if it was opened, while the manager handle,
                // checked non-zero above, is always closed.
                if (service != IntPtr.Zero)
                {
                    CloseServiceHandle(service);
                }
                CloseServiceHandle(scManager);
            }
        }
    }
}
