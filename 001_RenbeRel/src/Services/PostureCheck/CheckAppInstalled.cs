/*
 * Reports whether an application is installed by scanning the HKLM uninstall keys for a
 * DisplayName containing the given name. The constructor watches both keys through one WMI query,
 * and ReadStatus supplies the value behind IsInstalled and AppInstallChanged.
 */
using System;
using System.Linq;
using Microsoft.Win32;

namespace RenbeRel.Services.PostureCheck
{
    /// <summary>
    /// Whether an application whose uninstall entry's DisplayName contains a given name is
    /// installed (64-bit and 32-bit entries).
    /// </summary>
    public class CheckAppInstalled : PostureStatusSource
    {
        private static readonly string[] UNINSTALL_PATHS =
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };

        private readonly string _appName;

        public bool IsInstalled => Status;

        public event EventHandler<bool> AppInstallChanged
        {
            add { StatusChanged += value; }
            remove { StatusChanged -= value; }
        }

        public CheckAppInstalled(string appName)
        {
            _appName = appName;
            // Registry events are served from root\default; WQL wants the backslashes doubled.
            string rootPaths = string.Join(" OR ", UNINSTALL_PATHS.Select(p => $"RootPath = '{p.Replace(@"\", @"\\")}'"));
            // For example, the first path becomes RootPath =
            // 'SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall', and the two clauses are
            // joined by OR.
            StartWatching(@"root\default", $"SELECT * FROM RegistryTreeChangeEvent WHERE Hive = 'HKEY_LOCAL_MACHINE' AND ({rootPaths})");
        }

        protected override bool ReadStatus()
        {
            try
            {
                foreach (string path in UNINSTALL_PATHS)
                {
                    using RegistryKey uninstall = Registry.LocalMachine.OpenSubKey(path);
                    // A missing key, such as WOW6432Node on 32-bit Windows, is skipped and does
                    // not end the scan.
                    if (uninstall == null)
                    {
                        continue;
                    }

                    foreach (string name in uninstall.GetSubKeyNames())
                    {
                        using RegistryKey app = uninstall.OpenSubKey(name);
                        // Case-insensitive substring match, so "foo" matches "Foo Helper"; a
                        // subkey that fails to open or lacks DisplayName yields null and is passed
                        // over.
                        if (app?.GetValue("DisplayName")?.ToString()?.Contains(_appName, StringComparison.OrdinalIgnoreCase) == true)
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logService.LogError($"An error occurred while trying to find installed app {_appName} " + e.Message);
            }

            // No match, or an exception partway through the scan, yields false.
            return false;
        }
    }
}
