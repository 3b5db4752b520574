using static RenbeRel.Models.RegisterRequest;
using Microsoft.Win32;
using System;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Reflection;

namespace RenbeRel.Services.PostureCheck
{
    public static class OSBuildVersionSevice
    {
        private static readonly object _deviceInstanceLock = new object();
        private static Device _deviceInstance = null;

        public static Device GetDeviceInfo
        {
            get
            {
                if (_deviceInstance == null)
                {
                    lock (_deviceInstanceLock)
                    {
                        if (_deviceInstance == null)
                        {
                            _deviceInstance = new Device();
                            // If several OS instances are returned, the last one's fields win; a
                            // null property becomes an empty string.
                            foreach (ManagementObject os in new ManagementClass("Win32_OperatingSystem").GetInstances().OfType<ManagementObject>())
                            {
                                _deviceInstance.os = os["Caption"]?.ToString() ?? string.Empty;
                                _deviceInstance.os_version = os["Version"]?.ToString() ?? string.Empty;
                                _deviceInstance.build_version = os["BuildNumber"]?.ToString() ?? string.Empty;
                                _deviceInstance.client_id = os["SerialNumber"]?.ToString() ?? string.Empty;
                                os.Dispose();
                            }
                            // Steps run once under the lock; the cached Device is never refreshed,
                            // so later changes such as a new signed-in user are not reflected.
                            _deviceInstance.os_type = "windows";
                            _deviceInstance.os_user_id = GetCurrentOsUserId();
                            _deviceInstance.device = GetCurrentChassisType().ToString();
                            var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");

                            // An absent key or UBR value yields an empty string rather than null.
                            _deviceInstance.UBR = key != null ? key.GetValue("UBR")?.ToString() ?? string.Empty : string.Empty;
                            var version = Assembly.GetExecutingAssembly().GetName().Version;
                            _deviceInstance.client_version= version.ToString();
                        }
                    }
                }

                return _deviceInstance;
            }
        }


        /// <summary>
        /// Any failure, such as no matching user key or a missing value, returns an empty string
        /// instead of throwing.
        /// </summary>
        private static string GetCurrentOsUserId()
        {
            try
            {
                var key = Registry.Users.OpenSubKey($@"{TamperProofingManager.GetLoginUserSid()}\Volatile Environment");
                var domain = key.GetValue("USERDOMAIN").ToString();
                var username = key.GetValue("USERNAME").ToString();
                if (!string.IsNullOrEmpty(username))
                {
                    if (string.IsNullOrEmpty(domain))
                    {
                        return username;
                    }
                    else
                    {
                        return domain + "\\" + username;
                    }
                }

                return string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        enum ChassisTypes
        {
            Other = 1,  //1
            Unknown = 2,   //2
            Desktop = 3,   //3
            LowProfileDesktop = 4,   //4
            PizzaBox = 5,  //5
            MiniTower = 6, //6
            Tower = 7,     //7
            Portable = 8,  //8
            Laptop = 9,    //9
            Notebook = 10, //10
            Handheld = 11, //11
            DockingStation = 12,   //12
            AllInOne = 13, //13
            SubNotebook = 14,  //14
            SpaceSaving = 15,  //15
            LunchBox = 16, //16
            MainSystemChassis = 17,    //17
            ExpansionChassis = 18, // 18
            SubChassis = 19,   // 19
            BusExpansionChassis = 20,  // 20
            PeripheralChassis = 21,    // 21
            StorageChassis = 22,   // 22
            RackMountChassis = 23, //     23
            SealedCasePC = 24,     // 24
        }

        private static ChassisTypes GetCurrentChassisType()
        {
            // The first value in the range 1 to 24 across all enclosures is returned; out-of-range
            // or zero values are skipped.
            foreach (ManagementObject enclosure in new ManagementClass("Win32_SystemEnclosure").GetInstances().OfType<ManagementObject>())
            {
                var type = (ushort[])enclosure["ChassisTypes"];
                foreach (int value in type)
                {
                    // Keeps the cast within the enum's defined members, so ToString gives a name
                    // rather than a bare number.
                    if (value > 0 && value < 25)
                    {
                        return (ChassisTypes)value;
                    }
                }
            }
            
            // Used when no enclosure reports a value inside the enum's range.
            return ChassisTypes.Unknown;
        }
    }
}
