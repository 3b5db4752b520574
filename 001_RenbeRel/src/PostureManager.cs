/*
 * Keeps a device posture record (antivirus, firewall, disk encryption, CrowdStrike presence and
 * its ZTA file text) and publishes copies of it over the pub/sub base class. StartProcessing
 * subscribes to configuration, tamper-proof and register-response events and seeds the record from
 * StateStore. A tamper-proof "Start" or "PostureManager" action then attaches the status listeners
 * and publishes a full snapshot. After that, each status change updates one field of the record
 * but publishes only when the stored configuration lists that check. Configuration events publish
 * when the set of check types changes, and StopProcessing detaches everything StartProcessing and
 * Start attached.
 */
namespace RenbeRel
{
    using System.Threading.Tasks;
    using RenbeRel.EnumHelpers;
    using RenbeRel.Models;
    using RenbeRel.Services.PostureCheck;
    using RenbeRel.Services.Logging;
    using System.Collections.Generic;
    using static System.Environment;
    using System;
    using System.IO;
    using System.Text;

    /// <summary>
    /// This class serves as the Posture Manager (Device Checks).
    /// It subscribes to configuration, tamper proof and register response events,
    /// listens to Antivirus, Firewall, DiskEncryption and CrowdStrike (installation and Zta score) status changes,
    /// and publishes the posture state when a configured posture check is affected.
    /// </summary>

    public sealed class PostureManager : ControllerBase<PostureManager>
    {
        /// <summary>
        /// Relative folder under CommonApplicationData; on Windows that usually resolves to
        /// something like C:\ProgramData\CrowdStrike\ZeroTrustAssessment.
        /// </summary>
        private const string CROWDSTRIKE_ZTA_FILEPATH = "CrowdStrike\\ZeroTrustAssessment";

        private PostureManager() { }

        private readonly ILogService _logService = LogService.GetInstance;

        private Configuration? _configurationState = null;
        private Models.Posture? _postureState = null;

        private CheckAppInstalled? _crowdStrike = null;
        private FileSystemListener? _crowdStrikeZta = null;

        private string? _crowdStrikeZtaFilePath;

        /// <summary>
        /// On a restart nothing is reloaded, so the configuration and posture fields from the
        /// earlier run stay as they are.
        /// </summary>
        private void Initialize(bool restart)
        {
            if (!restart)
            {
                _configurationState = StateStore.GetInstance.ConfigurationData?.Clone();
                _postureState = StateStore.GetInstance.PostureData?.Clone();

                // With no stored posture, every detail object is created so the handlers and the
                // logging in PublishPostureEvent can write and read their fields directly.
                if (_postureState == null)
                {
                    _postureState = new Models.Posture
                    {
                        posture_details = new Models.Posture.PostureDetails
                        {
                            anti_virus = new Models.Posture.Antivirus(),
                            crowdstrike_zta = new Models.Posture.CrowdstrikeZtna(),
                            detect_crowdstrike = new Models.Posture.DetectCrowdstrike(),
                            firewall = new Models.Posture.Firewall(),
                            full_disk_Encryption = new Models.Posture.FullDiskEncryption(),
                            os_details = new Models.Posture.OsDetails()
                        }
                    };
                }

                var device = OSBuildVersionSevice.GetDeviceInfo;
                // OS details are always refreshed from the device, even when a stored posture
                // exists; e.g. os_version "10.0.19045" with UBR 3803 gives version
                // "10.0.19045.3803".
                _postureState.posture_details.os_details = new Models.Posture.OsDetails
                {
                    os = device.os,
                    version = device.os_version + "." + device.UBR,
                    os_type = device.os_type,
                    os_user_id = device.os_user_id
                };
            }
        }


        public override void StartProcessing(bool restart = false)
        {
            base.StartProcessing(restart);
            Subscribe(typeof(Configuration));
            Subscribe(typeof(Models.TamperProof));
            Subscribe(typeof(Models.RegisterResponse));
            Initialize(restart);
            PublishControllerReady();
        }

        protected override Task HandleTamperProofEvent(PubSubEventArgs<Models.TamperProof> e)
        {
            _logService.LogInfo($"Handle event {e.Action}");
            // Other tamper-proof actions are only logged and change nothing here.
            if (e.Action.Equals("Start") || e.Action.Equals("PostureManager"))
            {
                Start();
            }
            return Task.CompletedTask;
        }

        private void Start()
        {
            // Listeners go first because UpdateCurrentPostureState reads _crowdStrike and
            // _crowdStrikeZtaFilePath, which StartPostureServicesListeners sets.
            StartPostureServicesListeners();
            UpdateCurrentPostureState();
        }

        private void HandleDiskEncryptionStatusChanged(object? sender, bool isEncrypted)
        {
            _logService.LogInfo($"Handle Disk Encryption Status Changed Event");

            // The field is updated whether or not the check is configured, so a later full publish
            // still carries the latest value.
            _postureState.posture_details.full_disk_Encryption.enabled = isEncrypted;

            if (NeedToPublishChanged(Models.PosturesType.CheckFullDiskEncryption))
            {
                PublishPostureEvent();
            }
        }

        private void HandleAntivirusStatusChanged(object? sender, bool isAntivirusEnabled)
        {
            _logService.LogInfo($"Handle Antivirus Status Changed Event");

            _postureState.posture_details.anti_virus.enabled = isAntivirusEnabled;

            if (NeedToPublishChanged(Models.PosturesType.CheckAntivirus))
            {
                PublishPostureEvent();
            }
        }

        private void HandleFirewallEnableChanged(object? sender, bool isFirewallEnabled)
        {
            _logService.LogInfo($"Handle Firewall Enable Changed Event");

            _postureState.posture_details.firewall.enabled = isFirewallEnabled;

            if (NeedToPublishChanged(Models.PosturesType.CheckFirewall))
            {
                PublishPostureEvent();
            }
        }

        private void HandleCrowdStrike_AppInstallChanged(object? sender, bool isInstalled)
        {
            _logService.LogInfo("Handle CrowdStrike App Install Changed Event");
            _postureState.posture_details.detect_crowdstrike.enabled = isInstalled;

            if (NeedToPublishChanged(Models.PosturesType.CheckDetectCrowdstrike))
            {
                PublishPostureEvent();
            }
        }

        private void HandleCrowdStrikeZta_FileSystemChanged(object? sender, EventArgs e)
        {
            _logService.LogInfo("Handle CrowdStrike Zta Score Changed Event");

            // A change to any *.zta file in the watched folder triggers this, but only data.zta is
            // read.
            _postureState.posture_details.crowdstrike_zta.crowdstrike_zta_file = GetFileAsBase64Encoded(Path.Combine(_crowdStrikeZtaFilePath, "data.zta"));

            if (NeedToPublishChanged(Models.PosturesType.CheckCrowdstrikeZTA))
            {
                PublishPostureEvent();
            }
        }

        protected override Task HandleRegisterResponseEvent(PubSubEventArgs<RegisterResponse> e)
        {
            _logService.LogInfo("Handle Register Response Event");

            // Stores the config from the registration reply without publishing; later status
            // changes test against it in NeedToPublishChanged.
            _configurationState = e.State.config.Clone();

            return Task.CompletedTask;
        }

        protected override Task HandleConfigurationEvent(PubSubEventArgs<Configuration> e)
        {
            // These three actions are ignored outright, so they neither publish nor replace the
            // stored configuration.
            if (e.Action.Equals("RestartUI") || e.Action.Equals("InitPolicy") || e.Action.Equals("NetworkError") )
                return Task.CompletedTask;

            _logService.LogInfo($"Handle Configuration Event Action {e.Action} Status {e.State?.Status}");

            // Publishes when no configuration was held yet, or when both old and new check lists
            // exist and their type sets differ; a list that goes from null to non-null does not
            // publish here.
            if (_configurationState == null || (e.State.posture_check != null && _configurationState.posture_check != null && IsPostureCheckChanged(_configurationState.posture_check, e.State.posture_check)))
            {
                PublishPostureEvent();
            }

            // Stored after the comparison so the next event is compared against this one.
            _configurationState = e.State.Clone();

            return Task.CompletedTask;
        }

        private static bool IsPostureCheckChanged(List<PostureCheck> oldPostureCheckList, List<PostureCheck> newPostureCheckList)
        {
            // Lists of different lengths count as changed without comparing types.
            if (oldPostureCheckList.Count != newPostureCheckList.Count)
            {
                return true;
            }

            bool isExisting = false;
            // For each old entry, looks for a new entry of the same type. Example: old [A,B] and
            // new [A,C] have equal counts, B is not found, so the result is true. Old [A,A] and
            // new [A,B] gives false, because every old type appears in the new list.
            foreach (PostureCheck o in oldPostureCheckList)
            {
                foreach (PostureCheck n in newPostureCheckList)
                {
                    if (o.type.Equals(n.type))
                    {
                        isExisting = true;
                        break;
                    }
                }
                if (!isExisting)
                {
                    return true;
                }
                // Reset before the next old entry, since the flag is shared across iterations.
                isExisting = false;
            }

            return false;
        }

        private void StartPostureServicesListeners()
        {
            // These three services are reached through GetInstance and are not created here, so
            // StopProcessing must remove exactly these handlers.
            AVSecurityAgent.GetInstance.AntivirusStatusChanged += HandleAntivirusStatusChanged;
            Firewall.GetInstance.FirewallEnableChanged += HandleFirewallEnableChanged;
            FullDiskEncryption.GetInstance.DiskEncryptionStatusChanged += HandleDiskEncryptionStatusChanged;

            // The checker and the watcher below have no Dispose and keep running once made, so a
            // restart reuses them; StopProcessing has taken their handlers off.
            _crowdStrike ??= new CheckAppInstalled("CrowdStrike");
            _crowdStrike.AppInstallChanged += HandleCrowdStrike_AppInstallChanged;

            // Recomputed on every start; the watcher created on the first start keeps the path it
            // was given then.
            _crowdStrikeZtaFilePath = Path.Combine(Environment.GetFolderPath(SpecialFolder.CommonApplicationData), CROWDSTRIKE_ZTA_FILEPATH);
            _crowdStrikeZta ??= new FileSystemListener(_crowdStrikeZtaFilePath, $"*.zta");
            _crowdStrikeZta.FileSystemChanged += HandleCrowdStrikeZta_FileSystemChanged;
        }

        /// <summary>
        /// Must run after StartPostureServicesListeners, since it reads _crowdStrike. It always
        /// publishes, with no check against the configured posture checks.
        /// </summary>
        public void UpdateCurrentPostureState()
        {
            _postureState.posture_details.anti_virus.enabled = AVSecurityAgent.GetInstance.IsEnable;
            _postureState.posture_details.firewall.enabled = Firewall.GetInstance.IsEnabled;
            _postureState.posture_details.full_disk_Encryption.enabled = FullDiskEncryption.GetInstance.IsEncrypted;
            _postureState.posture_details.detect_crowdstrike.enabled = _crowdStrike.IsInstalled;

            // Null when data.zta is absent or cannot be read.
            _postureState.posture_details.crowdstrike_zta.crowdstrike_zta_file = GetFileAsBase64Encoded(Path.Combine(_crowdStrikeZtaFilePath, "data.zta"));

            PublishPostureEvent();
        }

        public override void StopProcessing()
        {
            // Base teardown runs first, then the subscriptions made in StartProcessing are
            // dropped.
            base.StopProcessing();
            UnSubscribe(typeof(Configuration));
            UnSubscribe(typeof(Models.TamperProof));
            UnSubscribe(typeof(Models.RegisterResponse));

            AVSecurityAgent.GetInstance.AntivirusStatusChanged -= HandleAntivirusStatusChanged;
            Firewall.GetInstance.FirewallEnableChanged -= HandleFirewallEnableChanged;
            FullDiskEncryption.GetInstance.DiskEncryptionStatusChanged -= HandleDiskEncryptionStatusChanged;

            // The CrowdStrike checker and watcher exist only after Start has run once, so they may
            // still be null here.
            if (_crowdStrike != null)
                _crowdStrike.AppInstallChanged -= HandleCrowdStrike_AppInstallChanged;

            if (_crowdStrikeZta != null)
                _crowdStrikeZta.FileSystemChanged -= HandleCrowdStrikeZta_FileSystemChanged;
        }

        // Publish Event as new state change
        private void PublishPostureEvent()
        {
            // The log line includes the full ZTA file text as read from disk.
            var postureDetails = _postureState.posture_details;
            _logService.LogInfo($"Posture state details. " +
                $"antivirus is {(postureDetails.anti_virus.enabled ? "enabled" : "disabled")}, " +
                $"firewall is {(postureDetails.firewall.enabled ? "enabled" : "disabled")}, " +
                $"full disk encrypt is {(postureDetails.full_disk_Encryption.enabled ? "enabled" : "disabled")}, " +
                $"CrowdStrike is {(postureDetails.detect_crowdstrike.enabled? "installed" : "not installed")}, " +
                $"CrowdStrike data: {postureDetails.crowdstrike_zta?.crowdstrike_zta_file}" );

            // Publishes the result of Clone rather than the _postureState field itself, with an
            // empty action string.
            var args = new PubSubEventArgs<Models.Posture>(_postureState.Clone(), "");
            Publish(args);
        }

        private bool NeedToPublishChanged(Models.PosturesType posturesType)
        {
            // No configuration, a configuration for which isValid(false) returns false, or a null
            // check list means no publish for any single status change.
            if (_configurationState != null && _configurationState.isValid(false) && _configurationState.posture_check != null)
            {
                foreach (PostureCheck p in _configurationState.posture_check)
                {
                    // Configured types are strings, so the enum is turned into its string form
                    // with EnumHelper.ToEnumString before comparing.
                    if (p.type.Equals(EnumHelper.ToEnumString(posturesType)))
                    {
                        return true;
                    }
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Returns the file contents as UTF-8 text read with ReadToEnd; the text is not re-encoded.
        /// Returns null when the file is missing or reading fails.
        /// </summary>
        private string? GetFileAsBase64Encoded(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    // FileShare.ReadWrite lets the file open while another process still has it
                    // open for writing.
                    using (Stream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (StreamReader streamReader = new StreamReader(fileStream, Encoding.UTF8))
                    {
                        return streamReader.ReadToEnd();
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                // Any read error is logged and turned into null, so a change handler never throws
                // from here.
                _logService.LogError($"Error when get CrowdStrikeZta data. Exception: {ex.ToString()}");
                return null;
            }

        }
    }
}
