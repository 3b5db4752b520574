/*
 * Reports whether BitLocker protects the system drive, through one lazily created instance. The
 * constructor reads the status once through ReadStatus, then subscribes to WMI modification events
 * of encryptable volumes. Each event makes the base class read the status again and raise
 * DiskEncryptionStatusChanged only when the value differs.
 */
using System;
using System.Linq;
using System.Management;

namespace RenbeRel.Services.PostureCheck
{
    /// <summary>
    /// BitLocker protection of the system drive.
    /// </summary>
    public class FullDiskEncryption : PostureStatusSource
    {
        private const string VOLUME_ENCRYPTION_SCOPE = @"root\CIMV2\Security\MicrosoftVolumeEncryption";

        /// <summary>
        /// Win32_EncryptableVolume.ProtectionStatus of a protected volume.
        /// </summary>
        private const uint PROTECTION_ON = 1;

        private static readonly Lazy<FullDiskEncryption> _instance = new Lazy<FullDiskEncryption>(() => new FullDiskEncryption());

        public static FullDiskEncryption GetInstance => _instance.Value;

        /// <summary>
        /// True when the system drive is encrypted and its protection is on.
        /// </summary>
        public bool IsEncrypted => Status;

        public event EventHandler<bool> DiskEncryptionStatusChanged
        {
            add { StatusChanged += value; }
            remove { StatusChanged -= value; }
        }

        private FullDiskEncryption()
        {
            // WITHIN 10 has WMI poll for modified Win32_EncryptableVolume instances every 10
            // seconds, so a change can reach handlers up to that long after it happens.
            StartWatching(VOLUME_ENCRYPTION_SCOPE, "SELECT * FROM __InstanceModificationEvent WITHIN 10 WHERE TargetInstance ISA 'Win32_EncryptableVolume'");
        }

        protected override bool ReadStatus()
        {
            try
            {
                string systemDrive = Environment.GetEnvironmentVariable("SystemDrive");
                using var volumes = new ManagementClass(VOLUME_ENCRYPTION_SCOPE + ":Win32_EncryptableVolume").GetInstances();
                foreach (ManagementObject volume in volumes.OfType<ManagementObject>())
                {
                    // SystemDrive is a drive letter with a colon, such as "C:", and is compared
                    // without case against each volume's DriveLetter. A volume without a letter
                    // gives null and never matches.
                    if (string.Equals(volume["DriveLetter"]?.ToString(), systemDrive, StringComparison.OrdinalIgnoreCase))
                    {
                        return Convert.ToUInt32(volume["ProtectionStatus"]) == PROTECTION_ON;
                    }
                }
            }
            catch (Exception e)
            {
                _logService.LogError("An error occurred while trying to get disk encryption status " + e.Message);
            }

            // Reached when no volume carries the system drive letter or the query threw; both read
            // as not encrypted.
            return false;
        }
    }
}
