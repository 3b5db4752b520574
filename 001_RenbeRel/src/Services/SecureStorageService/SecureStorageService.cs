/*
 * Stores per-user strings as Windows credentials whose target is the user SID, a slash and the
 * key, so each user's keys are kept apart. Long values are split into numbered fragment
 * credentials beside a count credential. The three fragment methods keep that count and the
 * fragments in step.
 */
using CredentialManagement;
using RenbeRel.Services.Logging;

namespace RenbeRel.Services
{
    public class SecureStorageService : ISecureStorageService
    {
        /// <summary>
        /// A credential holds at most 2560 bytes, 1280 UTF-16 characters.
        /// </summary>
        private const int FRAGMENT_LENGTH = 1000;

        private readonly ILogService _logService = LogService.GetInstance;
        private readonly string _userSid;

        /// <summary>
        /// The keys are kept apart per user by the user's SID.
        /// </summary>
        public SecureStorageService(string userSid)
        {
            _userSid = userSid;
        }

        private Credential Credential(string key)
        {
            // LocalComputer persistence keeps the credential on this machine beyond the current
            // logon session.
            return new Credential { Target = $"{_userSid}/{key}", PersistanceType = PersistanceType.LocalComputer };
        }

        public bool Exist(string key)
        {
            using Credential credential = Credential(key);
            return credential.Exists();
        }

        public string Get(string key)
        {
            using Credential credential = Credential(key);
            return credential.Load() ? credential.Password : null;
        }

        public void Set(string key, string value)
        {
            using Credential credential = Credential(key);
            credential.Password = value;
            if (!credential.Save())
            {
                _logService.LogError($"Save {key} in secure storage failed, error {System.Runtime.InteropServices.Marshal.GetLastPInvokeError()}");
            }
        }

        public void Remove(string key)
        {
            using Credential credential = Credential(key);
            credential.Delete();
        }

        public void StoreValueInMultiFragements(string key, string value)
        {
            // Old fragments are removed first; otherwise a value of 5 fragments replaced by one of
            // 3 would leave key/3 and key/4 behind.
            RemoveValueFromMultiFragements(key);
            value ??= "";
            int count = 0;
            // Worked case: 2500 characters give key/0 and key/1 of 1000 characters each and key/2
            // of 500, and then key holds "3". A null or empty value stores no fragment and a count
            // of "0".
            for (int start = 0; start < value.Length; start += FRAGMENT_LENGTH, count++)
            {
                Set($"{key}/{count}", value.Substring(start, Math.Min(FRAGMENT_LENGTH, value.Length - start)));
            }
            Set(key, count.ToString());
        }

        /// <summary>
        /// The joined fragments, or null when the key does not exist.
        /// </summary>
        public string RetrieveValueFromMultiFragements(string key)
        {
            if (!int.TryParse(Get(key), out int count))
            {
                return null;
            }
            // A count of 0 joins nothing and gives "". A fragment whose Get returns null adds
            // nothing to the joined text.
            return string.Concat(Enumerable.Range(0, count).Select(i => Get($"{key}/{i}")));
        }

        public void RemoveValueFromMultiFragements(string key)
        {
            if (int.TryParse(Get(key), out int count))
            {
                for (int i = 0; i < count; i++)
                {
                    Remove($"{key}/{i}");
                }
            }
            Remove(key);
        }
    }
}
