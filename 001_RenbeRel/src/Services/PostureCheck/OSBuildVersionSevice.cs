/*
 * Collects a one-time description of this Windows machine: operating system caption, version,
 * build and serial number from WMI, the logged-in user, the chassis kind, the update build
 * revision from the registry and this assembly's version. GetDeviceInfo builds the Device on first
 * access under a lock, then hands the same cached object to every later caller, so the values are
 * not refreshed while the process runs. GetCurrentOsUserId falls back to an empty string on any
 * failure, and GetCurrentChassisType falls back to Unknown.
 */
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
        private static volatile Device _deviceInstance = null;

        public static Device GetDeviceInfo
        {
            get
            {
                // The unlocked check skips locking once the Device exists. The recheck inside the
                // lock keeps two racing threads from both querying WMI and building it.
                if (_deviceInstance == null)
                {
                    lock (_deviceInstanceLock)
                    {
                        if (_deviceInstance == null)
                        {
                            var device = new Device();
                            // With more than one operating system instance, the fields end up
                            // holding the last one. Each object is disposed after its properties
                            // are copied, and a null property becomes an empty string.
                            foreach (ManagementObject os in new ManagementClass("Win32_OperatingSystem").GetInstances().OfType<ManagementObject>())
                            {
                                device.os = os["Caption"]?.ToString() ?? string.Empty;
                                device.os_version = os["Version"]?.ToString() ?? string.Empty;
                                device.build_version = os["BuildNumber"]?.ToString() ?? string.Empty;
                                device.client_id = os["SerialNumber"]?.ToString() ?? string.Empty;
                                os.Dispose();
                            }
                            device.os_type = "windows";
                            device.os_user_id = GetCurrentOsUserId();
                            // Stores the enum member's name, for example Laptop, not its number.
                            device.device = GetCurrentChassisType().ToString();
                            var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");

                            // A missing key and a missing UBR value both leave an empty string.
                            device.UBR = key != null ? key.GetValue("UBR")?.ToString() ?? string.Empty : string.Empty;
                            var version = Assembly.GetExecutingAssembly().GetName().Version;
                            device.client_version= version.ToString();
                            // Published only once filled, so a reader that skips the lock never
                            // sees a Device still being built.
                            _deviceInstance = device;
                        }
                    }
                }

                return _deviceInstance;
            }
        }


        private static string GetCurrentOsUserId()
        {
            try
            {
                // Reads the Volatile Environment subkey under the logged-in user's SID in
                // HKEY_USERS. A missing key or value makes the following calls throw, and the
                // catch turns that into an empty string.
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

        /// <summary>
        /// Members are numbered 1 to 36 so that a raw enclosure code cast to this enum lands on its
        /// named member. GetCurrentChassisType only casts codes in that range.
        /// </summary>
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
            MultiSystemChassis = 25,   // 25
            CompactPCI = 26,   // 26
            AdvancedTCA = 27,  // 27
            Blade = 28,    // 28
            BladeEnclosure = 29,   // 29
            Tablet = 30,   // 30
            Convertible = 31,  // 31
            Detachable = 32,   // 32
            IoTGateway = 33,   // 33
            EmbeddedPC = 34,   // 34
            MiniPC = 35,   // 35
            StickPC = 36,  // 36
        }

        private static ChassisTypes GetCurrentChassisType()
        {
            // The first value in the range 1 to 36 across all enclosures is returned; out-of-range
            // or zero values are skipped.
            foreach (ManagementObject enclosure in new ManagementClass("Win32_SystemEnclosure").GetInstances().OfType<ManagementObject>())
            {
                // A null ChassisTypes property makes the inner foreach throw. Nothing here catches
                // it, so the exception leaves GetDeviceInfo before _deviceInstance is set, and the
                // next access tries again.
                var chassisTypes = (ushort[])enclosure["ChassisTypes"];
                foreach (int value in chassisTypes)
                {
                    if (value > 0 && value < 37)
                    {
                        return (ChassisTypes)value;
                    }
                }
            }
            
            // Reached when there are no enclosures or none reports a code between 1 and 36.
            return ChassisTypes.Unknown;
        }
    }
}
