namespace RenbeRel.Services
{
    /// <summary>
    /// Keeps secrets (session token, key pair, passwords, timers) of the logged-on user in the
    /// Windows Credential Manager, by key.
    /// </summary>
    public interface ISecureStorageService
    {
        bool Exist(string key);

        /// <summary>
        /// The stored value, or null when the key does not exist.
        /// </summary>
        string Get(string key);

        void Set(string key, string value);

        void Remove(string key);

        /// <summary>
        /// For values longer than one credential can hold: the value goes in numbered fragments
        /// and the key itself holds their count, so Exist(key) is true for it.
        /// </summary>
        void StoreValueInMultiFragements(string key, string value);

        string RetrieveValueFromMultiFragements(string key);

        void RemoveValueFromMultiFragements(string key);
    }
}
