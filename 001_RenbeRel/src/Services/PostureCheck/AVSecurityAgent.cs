using System;
using System.Linq;
using System.Management;

namespace RenbeRel.Services.PostureCheck
{
    /// <summary>
    /// Status of the antivirus products registered with Windows Security Center.
    /// </summary>
    public class AVSecurityAgent : PostureStatusSource
    {
        private const string SECURITY_CENTER_SCOPE = @"root\SecurityCenter2";

        /// <summary>
        /// Bit of AntiVirusProduct.productState that is set while real-time protection is on.
        /// </summary>
        private const uint PRODUCT_STATE_ENABLED = 0x1000;

        private static readonly Lazy<AVSecurityAgent> _instance = new Lazy<AVSecurityAgent>(() => new AVSecurityAgent());

        public static AVSecurityAgent GetInstance => _instance.Value;

        /// <summary>
        /// True when at least one registered antivirus product has real-time protection on.
        /// </summary>
        public bool IsEnable => Status;

        public event EventHandler<bool> AntivirusStatusChanged
        {
            add { StatusChanged += value; }
            remove { StatusChanged -= value; }
        }

        private AVSecurityAgent()
        {
            StartWatching(SECURITY_CENTER_SCOPE, "SELECT * FROM __InstanceOperationEvent WITHIN 10 WHERE TargetInstance ISA 'AntiVirusProduct'");
        }

        protected override bool ReadStatus()
        {
            try
            {
                using var products = new ManagementClass(SECURITY_CENTER_SCOPE + ":AntiVirusProduct").GetInstances();
                foreach (ManagementObject product in products.OfType<ManagementObject>())
                {
                    _logService.LogInfo($"Antivirus product {product["displayName"]} state {product["productState"]}");
                    if ((Convert.ToUInt32(product["productState"]) & PRODUCT_STATE_ENABLED) != 0)
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                _logService.LogError("An error occurred while trying to get antivirus status " + e.Message);
            }

            return false;
        }
    }
}
