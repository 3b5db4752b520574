/*
 * Picks a light or dark WPF resource dictionary from the current user's AppsUseLightTheme registry
 * value and swaps it into the application's resources. InitTheme prefixes the registry path with
 * the user's SID so it resolves under HKEY_USERS, loads the first dictionary and starts a WMI
 * watcher on that one value. ApplyTheme rereads the value and swaps only when the choice differs
 * from skinDictionaryUri, which holds the current choice.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Windows;
using System.Security.Principal;
using Microsoft.Win32;

namespace ObdeVio.UI
{
    public class ThemeManager
    {
        private static readonly object lockObject = new object();
        private static readonly string LogonUIPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Authentication\\LogonUI";
        private static readonly string SIDKeyName = "LastLoggedOnUserSID";
        static string ThemeRegistryPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize";
        private static readonly string ThemeKeyName = "AppsUseLightTheme";
        private static readonly Uri ThemeLightDictUri = new Uri(@".\Resource\LightModeTheme.xaml", UriKind.Relative);
        private static readonly Uri ThemeDarkDictUri = new Uri(@".\Resource\DarkModeTheme.xaml", UriKind.Relative);
        private static Uri skinDictionaryUri;
        public static ManagementEventWatcher ThemeWatcher { get; private set; }

        public static void InitTheme()
        {
            try
            {
                string sid = WindowsIdentity.GetCurrent().User.Value;
                if (sid != null)
                {
                    // Registry.Users and the WMI query both address HKEY_USERS, so the path must
                    // begin with the SID.
                    ThemeRegistryPath = sid + @"\" + ThemeRegistryPath;
                }
                skinDictionaryUri = IsLightTheme(ThemeKeyName) ? ThemeLightDictUri : ThemeDarkDictUri;
                UpdateTheme(skinDictionaryUri);
                // Backslashes are doubled because WQL string literals treat a backslash as an
                // escape character.
                ThemeWatcher = new ManagementEventWatcher(new WqlEventQuery($"SELECT * FROM RegistryValueChangeEvent WHERE Hive='HKEY_USERS' AND KeyPath='{ThemeRegistryPath.Replace(@"\", @"\\")}' AND ValueName='{ThemeKeyName}'"));
                ThemeWatcher.Start();
                ApplyTheme();
            }
            catch (Exception e)
            {
                Trace.TraceError($"Unable to initialize theme manager. Exception: {e.ToString()}");
            }
        }

        public static void ApplyTheme()
        {
            lock (lockObject)
            {
                Uri tempSkinDictionaryUri = IsLightTheme(ThemeKeyName) ? ThemeLightDictUri : ThemeDarkDictUri;
                // Both candidates are the static URIs, so equality means the theme is unchanged
                // and no reload is needed.
                if (tempSkinDictionaryUri == skinDictionaryUri) { return; }
                skinDictionaryUri = tempSkinDictionaryUri;
                UpdateTheme(skinDictionaryUri);
            }
        }
        private static void UpdateTheme(Uri themeUri)
        {
            ResourceDictionary skinDictionary = Application.LoadComponent(themeUri) as ResourceDictionary;
            // Slot 1 of the merged dictionaries is where this class keeps the theme dictionary.
            Application.Current.Resources.MergedDictionaries[1].Clear();
            Application.Current.Resources.MergedDictionaries[1] = skinDictionary;
        }

        private static bool IsLightTheme(string themeKeyName)
        {
            try
            {
                using RegistryKey baseKey = Registry.Users.OpenSubKey(ThemeRegistryPath);
                if(baseKey != null)
                {
                    // Only the value 1 means light; a missing key or value, or any exception,
                    // yields false and so the dark theme.
                    return baseKey.GetValue(themeKeyName).ToString() == "1";
                } 
                return false;
            }
            catch(Exception)
            {
                return false;
            }
        }
    }
}
