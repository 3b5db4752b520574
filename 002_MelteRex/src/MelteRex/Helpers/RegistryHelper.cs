/*
 * Finds the local application data folder of the user selected at the Windows logon screen, read
 * from the registry. GetLoginUserSid reads that user's SID from the LogonUI key under HKLM.
 * GetLoginUserLocalAppDataPath uses the SID to read the user's "Local AppData" shell folder under
 * HKEY_USERS and appends a fixed subfolder. GetLogoIconStoragePath prefers a "Logo" directory
 * inside that folder. Failures come back as null or an empty string rather than exceptions.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace MelteRex.Helpers;

public static class RegistryHelper
{
    public static string GetLoginUserSid()
    {
        try
        {
            string SubKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Authentication\\LogonUI";
            string KeyName = "SelectedUserSID";

            using RegistryKey rk = Registry.LocalMachine.OpenSubKey(SubKey);
            if (rk != null)
            {
                // If the key exists but the value is missing, GetValue returns null and ToString
                // throws; the catch below turns that into null.
                return rk.GetValue(KeyName).ToString();
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    public static string GetLoginUserLocalAppDataPath()
    {
        string localAppDataPath = "";
        try
        {
            string sid = GetLoginUserSid();
            if (!string.IsNullOrEmpty(sid))
            {
                string registryPathKey = @"HKEY_USERS\<SID>\Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders".Replace("<SID>", sid);
                // If the shell-folder value is missing, Path.Combine receives null and throws,
                // which the catch logs; the method then returns the empty string it started with.
                localAppDataPath = Path.Combine(Registry.GetValue(registryPathKey, "Local AppData", null) as string, "SytevikSecurityClient");
                Trace.TraceInformation($"SID {sid} path {localAppDataPath}");
            }
        }
        catch (Exception ex)
        {
            Trace.TraceInformation($"Exception {ex.ToString()}");
        }

        return localAppDataPath;
    }

    public static string GetLogoIconStoragePath()
    {
        string localAppDataPath = GetLoginUserLocalAppDataPath();
        if (!string.IsNullOrEmpty(localAppDataPath))
        {
            string logoIconPath = Path.Combine(localAppDataPath, "Logo");
            if (Directory.Exists(logoIconPath))
            {
                Trace.TraceInformation($"LogoIcon path {logoIconPath}");
                return logoIconPath;
            }
            else
            {
                Trace.TraceInformation("LogoIcon path not exist");
            }
        }

        // Falls back to the app data folder when "Logo" does not exist, or to an empty string when
        // no folder was found.
        return localAppDataPath;
    }
}
