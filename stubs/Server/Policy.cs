// Stand-in for the provisioning server: its policy file, reloaded when it
// changes, with the plain passwords hashed as the client compares them.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Server;

/// <summary>
/// One loaded policy file. Logo paths are relative to its folder.
/// </summary>
sealed class Policy(JsonObject root, string folder)
{
    public JsonObject Root { get; } = root;
    public JsonObject Config => Root["config"].AsObject();
    public IEnumerable<JsonObject> Users => Root["users"]?.AsArray().Select(u => u.AsObject()) ?? [];
    public IEnumerable<JsonObject> Apps => Root["apps"]?.AsArray().Select(a => a.AsObject()) ?? [];
    public int IpLeaseSeconds => (int?)Root["ip_lease_seconds"] ?? 600;
    public int SessionSeconds => (int?)Root["session_seconds"] ?? 28800;

    public JsonObject UserByLoginToken(string token) =>
        Users.FirstOrDefault(u => token != null && (string)u["login_token"] == token);

    public JsonObject UserById(string userId) => Users.FirstOrDefault(u => (string)u["user_id"] == userId);

    /// <summary>
    /// The logo file of an app, or null when it has none or it cannot be read.
    /// </summary>
    public byte[] Logo(JsonObject app)
    {
        var path = (string)app["logo"];
        try
        {
            return path == null ? null : File.ReadAllBytes(Path.Combine(folder, path));
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 bytes of password + salt.
    /// </summary>
    public static string HashPassword(string password, string salt) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(password + salt)));

    public static string Hash(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));
}

sealed class PolicyStore : IDisposable
{
    private static readonly string[][] PasswordFields =
    [
        ["signout_settings", "signout_password"],
        ["pause_settings", "pause_password"],
        ["disable_settings", "disable_password"],
    ];

    private readonly string _path;
    private readonly Timer _timer;
    private DateTime _stamp;

    public Policy Current { get; private set; }

    /// <summary>
    /// Raised after a changed policy file was loaded.
    /// </summary>
    public event Action<Policy> Changed;

    public PolicyStore(string path)
    {
        _path = Path.GetFullPath(path);
        Load();
        _timer = new Timer(_ => Reload(), null, 1000, 1000);
    }

    private void Reload()
    {
        if (File.GetLastWriteTimeUtc(_path) == _stamp)
        {
            return;
        }
        try
        {
            Load();
            Changed?.Invoke(Current);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"policy {_path} not loaded, the previous one stays: {ex.Message}");
        }
    }

    private void Load()
    {
        var stamp = File.GetLastWriteTimeUtc(_path);
        var root = JsonNode.Parse(File.ReadAllText(_path)).AsObject();
        var profile = root["config"]["ts"]["connection_profile"].AsObject();
        foreach (var field in PasswordFields)
        {
            if (profile[field[0]] is JsonObject settings && !string.IsNullOrEmpty((string)settings[field[1]]))
            {
                settings[field[1]] = Policy.HashPassword((string)settings[field[1]], (string)profile["id"]);
            }
        }
        Current = new Policy(root, Path.GetDirectoryName(_path));
        _stamp = stamp;
        Console.WriteLine($"policy {_path} loaded");
    }

    public void Dispose() => _timer.Dispose();
}
