/*
 * Reads HKEY_LOCAL_MACHINE keys and values. Any exception is logged and answered as if the key
 * were absent, with null or false, so callers never see a registry exception.
 */
using Microsoft.Win32;
using RenbeRel.Services.Logging;

namespace RenbeRel.Services.RegistryUtils
{
    public class RegistryService : IRegistryService
    {
        private readonly ILogService _logService = LogService.GetInstance;

        public string LoadFromRegistry(string path, string valueName)
        {
            try
            {
                using RegistryKey key = Registry.LocalMachine?.OpenSubKey(path);
                // A missing key or value comes through ?. as null; a present value is its ToString
                // text, such as "1" for a DWORD of 1.
                return key?.GetValue(valueName)?.ToString();
            }
            catch (Exception ex)
            {
                _logService.LogError($"Read {path}\\{valueName} failed {ex.Message}");
                return null;
            }
        }

        public bool ExistInRegistry(string path)
        {
            try
            {
                using RegistryKey key = Registry.LocalMachine?.OpenSubKey(path);
                return key != null;
            }
            catch (Exception ex)
            {
                _logService.LogError($"Open {path} failed {ex.Message}");
                return false;
            }
        }
    }
}
