using System.IO;
using MelteRex.Helpers;
using RenbeRel.Models;
using RenbeRel.Services.Logging;

namespace RenbeRel
{
    /// <summary>
    /// Boots and supervises the controllers: it starts the event bus and every controller, tells
    /// them to start once all are ready, restarts a controller whose loop died, starts the UI
    /// through the IPC, and finds the logged-on user whose folders the service writes to.
    /// </summary>
    public sealed class TamperProofingManager : ControllerBase<TamperProofingManager>
    {
        private readonly ILogService _logService = LogService.GetInstance;

        /// <summary>
        /// The supervised controllers in start order, by type name (the sender of ControllerDead).
        /// </summary>
        private readonly List<(string Name, Action<bool> Start, Action Stop)> _controllers = new List<(string Name, Action<bool> Start, Action Stop)>();
        private readonly HashSet<string> _readyControllers = new HashSet<string>();
        private readonly object _lock = new object();
        private bool _started = false;
        private bool _cleanedUp = false;

        public static class SytevikClientRegistryInfo
        {
            public const string REGISTRY_PATH = @"SOFTWARE\Sytevik Security\Sytevik Security Client\Settings\Configuration";
        }

        private TamperProofingManager() { }

        #region public methods
        public void StartTheManagers()
        {
            _logService.LogInfo("Start the managers");
            LogService.GetInstance.CreateUserLoggers();

            PubSub.GetInstance.StartProcessing();

            // The pure listeners come first, so they see what the others publish when they start.
            AddController(UIStateManager.GetInstance);
            AddController(ClientEventManager.GetInstance);
            AddController(AuthenticationManager.GetInstance);
            AddController(ProvisioningManager.GetInstance);
            AddController(TunnelManager.GetInstance);
            AddController(ProbeManager.GetInstance);
            AddController(DeviceManager.GetInstance);
            AddController(PostureManager.GetInstance);
            AddController(FlowManager.GetInstance);
            foreach (var controller in _controllers)
            {
                _logService.LogInfo($"Start {controller.Name}");
                controller.Start(false);
            }

            IPC.GetInstance.Start();
        }

        /// <summary>
        /// Stops the UI, the controllers and the event bus once; later calls do nothing.
        /// </summary>
        public void CleanUp()
        {
            lock (_lock)
            {
                if (_cleanedUp)
                {
                    return;
                }
                _cleanedUp = true;
            }
            _logService.LogInfo("Clean up the managers");
            IPC.GetInstance.Stop();
            if (_controllers.Count == 0)
            {
                return;
            }
            foreach (var controller in _controllers)
            {
                controller.Stop();
            }
            PubSub.GetInstance.StopProcessing();
        }

        /// <summary>
        /// SID of the user selected at the logon screen, read from HKLM. Null when nobody is
        /// logged on or the key cannot be read.
        /// </summary>
        public static string GetLoginUserSid() => RegistryHelper.GetLoginUserSid();

        /// <summary>
        /// The logged-on user's folder for the client in its local app data, resolved by SID
        /// through HKEY_USERS; "" when there is no user or the lookup fails.
        /// </summary>
        public string GetLoginUserLocalAppDataPath() => RegistryHelper.GetLoginUserLocalAppDataPath();

        /// <summary>
        /// The state store's folder for the logged-on user, under that user's folder for the client.
        /// </summary>
        public string GetProgramDataForLoginUser()
        {
            return Path.Combine(GetLoginUserLocalAppDataPath(), "StateStore");
        }
        #endregion

        #region private methods
        /// <summary>
        /// The handlers are hooked before StartProcessing, because a controller reports ready at
        /// the end of its StartProcessing.
        /// </summary>
        private void AddController<T>(ControllerBase<T> controller) where T : class
        {
            controller.ControllerReady += Controller_ControllerReady;
            controller.ControllerDead += Controller_ControllerDead;
            _controllers.Add((controller.TypeName, controller.StartProcessing, controller.StopProcessing));
        }

        /// <summary>
        /// When the last controller is ready, the policy file (if any) is applied and every
        /// controller is told to start; restarted controllers report ready again and are ignored.
        /// </summary>
        private void Controller_ControllerReady(object sender, EventArgs e)
        {
            lock (_lock)
            {
                _readyControllers.Add(sender.GetType().Name);
                _logService.LogInfo($"{sender.GetType().Name} ready ({_readyControllers.Count}/{_controllers.Count})");
                if (_started || _readyControllers.Count < _controllers.Count)
                {
                    return;
                }
                _started = true;
            }
            _logService.LogInfo("All controllers ready, publish TamperProof Start");
            Publish(new PubSubEventArgs<TamperProof>(new TamperProof(), "Start"));

            Configuration policy = StateStore.GetInstance.PolicyData;
            if (policy != null)
            {
                _logService.LogInfo("Publish policy file configuration");
                Publish(new PubSubEventArgs<Configuration>(policy, "InitPolicy"));
            }
        }

        /// <summary>
        /// The sender is the dead controller's type name. Its loop is started again and the
        /// controllers are told which one restarted, so it can recover its work.
        /// </summary>
        private void Controller_ControllerDead(object sender, EventArgs e)
        {
            var controller = _controllers.Find(c => c.Name == sender as string);
            if (_cleanedUp || controller.Name == null)
            {
                return;
            }
            _logService.LogError($"{controller.Name} stopped, restart it");
            controller.Stop();
            controller.Start(true);
            Publish(new PubSubEventArgs<TamperProof>(new TamperProof(), controller.Name));
        }
        #endregion
    }
}
