using System.IO;
using System.Text.Json;
using RenbeRel.Models;
using RenbeRel.Services.Logging;

namespace RenbeRel
{
    /// <summary>
    /// Reads the policy file given with -f: a configuration applied before the user signs in.
    /// </summary>
    public sealed class TamperProofingService
    {
        private static readonly Lazy<TamperProofingService> _instance = new Lazy<TamperProofingService>(() => new TamperProofingService());
        private readonly ILogService _logService = LogService.GetInstance;

        public static TamperProofingService GetInstance => _instance.Value;

        private TamperProofingService() { }

        /// <summary>
        /// The configuration in the file, or null when the file cannot be read or does not hold a
        /// valid configuration.
        /// </summary>
        public Configuration ReadPolicyFile(string path)
        {
            try
            {
                Configuration configuration = JsonSerializer.Deserialize<Configuration>(File.ReadAllText(path));
                if (configuration != null && configuration.isValid())
                {
                    return configuration;
                }
                _logService.LogError($"Policy file {path} does not hold a valid configuration");
            }
            catch (Exception ex)
            {
                _logService.LogError($"Read policy file {path} failed {ex.Message}");
            }
            return null;
        }
    }
}
