namespace RenbeRel.Services.RegistryUtils
{
    /// <summary>
    /// Reads the machine's settings under HKEY_LOCAL_MACHINE.
    /// </summary>
    public interface IRegistryService
    {
        /// <summary>
        /// The value as text, or null when the key or the value does not exist.
        /// </summary>
        string LoadFromRegistry(string path, string valueName);

        bool ExistInRegistry(string path);
    }
}
