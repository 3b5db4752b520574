/*
 * Holds the fixed values that other code reads: posture-check inputs (a WMI object path and query,
 * a registry location, file paths, a BitLocker property name, a firewall command and its profile
 * names), authentication and connectivity-test URLs, localized menu labels, registry hive names, a
 * logging marker and startup message-box text. Most members are compile-time constants.
 * Authentication_Server, Tenant_Id, Connect_Test_Url, Connect_Test_Content, EnableSso and
 * ParentDomain are static settable properties, so they act as process-wide shared state that any
 * caller can change. Authentication_Url is computed on each read from Authentication_Server and
 * Tenant_Id.
 */
using System;
using Microsoft.Win32;
using System.Management;
using PrefLanguages = MelteRex.Properties.Languages;

namespace ObdeVio.Common;

public class Constant
{
    public class Posture
    {
        public const string statusON = "ON";
        public const string statusOFF = "OFF";

        public const string NormalMess = "Running Check ...";

        public static class WinVerDomain
        {
            /// <summary>
            /// The machine name is read once, when the class is first used, and goes into a WMI
            /// object path; on a machine named PC1 the value is Win32_ComputerSystem.Name='PC1'.
            /// The setter can replace it later.
            /// </summary>
            public static String ParentDomain { get; set; } = $"Win32_ComputerSystem.Name='{Environment.MachineName}'";
            public const int WinVerValueCheck = 10;
            public const int WinBuildValueCheck = 10973;
            public const String DomainValueCheck = "WORKGROUP";
            /// <summary>
            /// WQL query text that selects every property of the operating system WMI class.
            /// </summary>
            public const String ParentVER = "select * from Win32_OperatingSystem";
            public const String KeySearchDO = "domain";
            public const String KeySearchVER = "Version";
        }

        public class ReadRegistryKey
        {
            /// <summary>
            /// This is a readonly instance field, unlike the constants beside it, so it can only be
            /// read through an object of a derived class.
            /// </summary>
            public readonly RegistryKey HKEY = Registry.CurrentUser;
            public const String PathKey = "SOFTWARE\\Logitech\\LGHUB\\Data";
            public const String KeyGet = "with";

            public const String ValueCheck = "3000";

            /// <summary>
            /// The constructor is protected, so only derived classes can create an instance; the
            /// constants can still be read through the class name.
            /// </summary>
            protected ReadRegistryKey()
            {
            }
        }

        public static class Certificate
        {
            public const String ValueNameCheck = ".live.com";
        }

        public static class FileDirCheck
        {
            /// <summary>
            /// These are verbatim strings, so each backslash is a literal path separator.
            /// </summary>
            public const String ValueFolderCheck = @"C:\Program Files";
            public const String ValueFileCheck = @"C:\Program Files\Google\Chrome\Application\chrome.exe";
        }

        public static class PostureDisk
        {
            /// <summary>
            /// Windows shell property name, kept as text.
            /// </summary>
            public const String PropertyGet = "System.Volume.BitLockerProtection";
        }

        public static class PostureFireWall
        {
            /// <summary>
            /// Full command line text; Domain, Private and Public are the three profile names that
            /// this command reports.
            /// </summary>
            public const String Cmd = @"netsh advfirewall show allprofiles state";
            public const String Domain = "Domain";
            public const String Private = "Private";
            public const String Public = "Public";
        }

        public static class SoftwareInstalled
        {
            public const String ValueGet = "DisplayName";
            public const String ValueCheck = "Chrome";
        }
    }

    public static class AuthenticationUrl
    {
        public const string Temp_Url = "http://tempurl.client.example";
        /// <summary>
        /// Empty until something assigns it, so Authentication_Url is also empty until the server
        /// is set.
        /// </summary>
        public static string Authentication_Server { get; set; } = "";
        public const string DEFAULT_CONNECT_TEST_URL = "http://www.msftconnecttest.com/connecttest.txt";
        /// <summary>
        /// Starts as the default test URL; callers can override it, and DEFAULT_CONNECT_TEST_URL
        /// keeps the original value for a reset.
        /// </summary>
        public static string Connect_Test_Url { get; set; } = DEFAULT_CONNECT_TEST_URL;
        public const string DEFAULT_CONNECT_TEST_CONTENT = "Microsoft Connect Test";
        public static string Connect_Test_Content { get; set; } = DEFAULT_CONNECT_TEST_CONTENT;
        public const string DEFAULT_URL = "";

        public static string Tenant_Id
        {
            get { return _tenant_id; }
            set { _tenant_id = value; }
        }

        public const string Tenant_Id_Parameter = "tenant_id";

        /// <summary>
        /// Null until assigned.
        /// </summary>
        private static string _tenant_id;
        
        public static string Authentication_Url
        {
            get
            {
                // A null or empty tenant id both give the bare server address, with no query
                // string.
                if (string.IsNullOrEmpty(_tenant_id))
                {
                    return Authentication_Server;
                }

                return $"{Authentication_Server}?{Tenant_Id_Parameter}={Tenant_Id}";
            }
        }

        public static bool EnableSso
        {
            get { return _sso_enabled; }
            set { _sso_enabled = value; }
        }

        /// <summary>
        /// Defaults to false until set.
        /// </summary>
        private static bool _sso_enabled;
    }

    public static class ApplicationsMenuOptions
    {
        /// <summary>
        /// These static readonly fields read the resource strings once, when the class is first
        /// touched, so they keep the UI culture in effect at that moment.
        /// </summary>
        public static class SortOptions
        {
            public static readonly string Ascending = PrefLanguages.Resources.ApplicationSection_ItemsSort_Ascending;

            public static readonly string Descending = PrefLanguages.Resources.ApplicationSection_ItemsSort_Descending;

            public static readonly string NewestFirst = PrefLanguages.Resources.ApplicationSection_ItemsSort_NewestFirst;

            public static readonly string RecentlyUsed = PrefLanguages.Resources.ApplicationSection_ItemsSort_RecentlyUsed;
        }

        public static class FilterOptions
        {
            public static readonly string Connected = PrefLanguages.Resources.ApplicationSection_ItemsFilter_Connected;

            public static readonly string Disconnected = PrefLanguages.Resources.ApplicationSection_ItemsFilter_Disconnected;

            public static readonly string Error = PrefLanguages.Resources.ApplicationSection_ItemsFilter_Error;

            public static readonly string UnmetRequirements = PrefLanguages.Resources.ApplicationSection_ItemsFilter_UnmetRequirements;

            public static readonly string ClearFilters = PrefLanguages.Resources.ApplicationSection_ItemsFilter_ClearFilters;
        }

        public static class ViewAsOptions
        {
            public static readonly string Grid = PrefLanguages.Resources.ApplicationSection_ItemsViewAs_Grid;

            public static readonly string List = PrefLanguages.Resources.ApplicationSection_ItemsViewAs_List;
        }
    }

    public static class RegistryHkey
    {
        /// <summary>
        /// Full hive names are paired with their short forms; USERS and CURRENT_CONFIG have no
        /// short form here.
        /// </summary>
        public const string CLASSES_ROOT = "HKEY_CLASSES_ROOT";
        public const string HKCR = "HKCR";
        
        public const string CURRENT_USER = "HKEY_CURRENT_USER";
        public const string HKCU = "HKCU";

        public const string LOCAL_MACHINE = "HKEY_LOCAL_MACHINE";
        public const string HKLM = "HKLM";

        public const string USERS = "HKEY_USERS";
        
        public const string CURRENT_CONFIG = "HKEY_CURRENT_CONFIG";
    }

    public static class SpecialLoggingString
    {
        /// <summary>
        /// Marker text; LoggingTraceListener drops any message that contains it, both for pending
        /// and for live messages, and sends none of them over IPC.
        /// </summary>
        public const string LOG_FROM_WRITER = "__WRITER__";
    }

    public static class StartErrorMessageBoxStrings
    {
        /// <summary>
        /// Text and caption for the error boxes shown at startup.
        /// </summary>
        public const string UIAlreadyRunningMessage = "Sytevik Security Client Already Running";

        public const string StartErrorCaption = "Sytevik Security Client";

        public const string ServiceNotRunningMessage = "Sytevik Security Client Service Not Running";
    }
}
