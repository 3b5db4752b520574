// Stand-in for the Windows registry (Microsoft.Win32.Registry), used off Windows. Keys and values
// live in one text file in the .reg format that regedit exports ([key] lines, then "name"="text",
// "name"=dword:<hex> and "name"=hex(7):<UTF-16 bytes> for multi-strings): $WIN32_STUB_REGISTRY,
// else $HOME/.win32stub/registry. Each call reads the file and each change writes it back under
// a file lock, so processes share it; no file is an empty registry.
using System.Text;
using Keys = System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, (Microsoft.Win32.RegistryValueKind Kind, object Data)>>;
using Values = System.Collections.Generic.Dictionary<string, (Microsoft.Win32.RegistryValueKind Kind, object Data)>;

namespace Microsoft.Win32
{
    /// <summary>
    /// Only three of the value kinds Windows defines; they keep their Windows numbers, and there is
    /// no Binary, ExpandString or QWord kind.
    /// </summary>
    public enum RegistryValueKind { String = 1, DWord = 4, MultiString = 7 }

    public enum RegistryKeyPermissionCheck { Default, ReadSubTree, ReadWriteSubTree }

    public static class Registry
    {
        /// <summary>
        /// The file holds no access rights, so any process can write under HKEY_LOCAL_MACHINE here,
        /// where Windows checks the rights set on each key.
        /// </summary>
        public static readonly RegistryKey LocalMachine = new RegistryKey("HKEY_LOCAL_MACHINE", true);
        public static readonly RegistryKey Users = new RegistryKey("HKEY_USERS", true);
        public static readonly RegistryKey CurrentUser = new RegistryKey("HKEY_CURRENT_USER", true);

        /// <summary>Null when the key is missing, defaultValue when only the value is.</summary>
        public static object GetValue(string keyName, string valueName, object defaultValue)
        {
            string[] parts = keyName.Split('\\', 2);
            // Only these three hives are recognised, so a name that starts with another hive
            // Windows accepts, such as HKEY_CLASSES_ROOT, throws here.
            RegistryKey root = new[] { LocalMachine, Users, CurrentUser }.FirstOrDefault(k => k.Name.Equals(parts[0], StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException($"Registry key name must start with a valid base key name: {keyName}");
            return (parts.Length > 1 ? root.OpenSubKey(parts[1]) : root)?.GetValue(valueName, defaultValue);
        }
    }

    public sealed class RegistryKey : IDisposable
    {
        private readonly bool _writable;

        internal RegistryKey(string name, bool writable) => (Name, _writable) = (name, writable);

        public string Name { get; }

        public RegistryKey OpenSubKey(string name) => OpenSubKey(name, false);

        public RegistryKey OpenSubKey(string name, RegistryKeyPermissionCheck check) => OpenSubKey(name, check == RegistryKeyPermissionCheck.ReadWriteSubTree);

        public RegistryKey OpenSubKey(string name, bool writable)
        {
            string path = Child(name);
            return Store.Use(false, keys => keys.ContainsKey(path) ? new RegistryKey(path, writable) : null);
        }

        public RegistryKey CreateSubKey(string name) => CreateSubKey(name, true);

        public RegistryKey CreateSubKey(string name, RegistryKeyPermissionCheck check) => CreateSubKey(name, check != RegistryKeyPermissionCheck.ReadSubTree);

        /// <summary>Creates the key and any missing parent, like the real call.</summary>
        public RegistryKey CreateSubKey(string name, bool writable)
        {
            CheckWritable();
            string path = Child(name);
            return Store.Use(true, keys =>
            {
                Store.Add(keys, path);
                return new RegistryKey(path, writable);
            });
        }

        public string[] GetSubKeyNames() => Store.Use(false, keys => keys.Keys
            .Where(k => k.StartsWith(Name + "\\", StringComparison.OrdinalIgnoreCase) && k.IndexOf('\\', Name.Length + 1) < 0)
            .Select(k => k[(Name.Length + 1)..]).ToArray());

        public object GetValue(string name) => GetValue(name, null);

        public object GetValue(string name, object defaultValue) =>
            Store.Use(false, keys => keys.TryGetValue(Name, out var values) && values.TryGetValue(name ?? "", out var value) ? value.Data : defaultValue);

        public void SetValue(string name, object value) =>
            SetValue(name, value, value switch { int => RegistryValueKind.DWord, string[] => RegistryValueKind.MultiString, _ => RegistryValueKind.String });

        public void SetValue(string name, object value, RegistryValueKind kind)
        {
            CheckWritable();
            // A null value is stored as 0 when the kind is DWord, where Windows throws
            // ArgumentNullException.
            object stored = kind switch { RegistryValueKind.DWord => Convert.ToInt32(value), RegistryValueKind.MultiString => (string[])value, _ => value.ToString() };
            // A hive is a key here only if the file lists it on a [key] line, because Add never
            // creates the bare hive. Otherwise a value set directly on Registry.CurrentUser or
            // another root throws this IOException, which Windows does not.
            Store.Use(true, keys => keys.TryGetValue(Name, out var values)
                ? values[name ?? ""] = (kind, stored)
                : throw new IOException("Illegal operation attempted on a registry key that has been marked for deletion."));
        }

        /// <summary>Throws, as the real call does, for a missing key or one with subkeys.</summary>
        public void DeleteSubKey(string name)
        {
            CheckWritable();
            string path = Child(name);
            Store.Use(true, keys =>
            {
                if (!keys.ContainsKey(path))
                    throw new ArgumentException("Cannot delete a subkey tree because the subkey does not exist.");
                if (keys.Keys.Any(k => k.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException("Registry key has subkeys and recursive removes are not supported by this method.");
                return keys.Remove(path);
            });
        }

        /// <summary>
        /// Both do nothing, so a key keeps working after it is closed, where Windows throws
        /// ObjectDisposedException.
        /// </summary>
        public void Close() { }

        public void Dispose() { }

        /// <summary>
        /// The full path of a subkey; empty segments are dropped as the real key does. '/' separates
        /// segments too: Path.Combine joins a key path with '\' on Windows, but with '/' here.
        /// </summary>
        private string Child(string name) => string.Join('\\', new[] { Name }.Concat(name.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)));

        private void CheckWritable()
        {
            if (!_writable)
                throw new UnauthorizedAccessException("Cannot write to the registry key.");
        }
    }

    /// <summary>The registry file: every key by its full path, with its values.</summary>
    internal static class Store
    {
        private const string Header = "Windows Registry Editor Version 5.00";

        private static string FilePath
        {
            get
            {
                string given = Environment.GetEnvironmentVariable("WIN32_STUB_REGISTRY"), home = Environment.GetEnvironmentVariable("HOME");
                return !string.IsNullOrEmpty(given) ? given
                    : Path.Combine(string.IsNullOrEmpty(home) ? Path.Combine(Path.GetTempPath(), $"win32stub-{Environment.UserName}") : Path.Combine(home, ".win32stub"), "registry");
            }
        }

        /// <summary>Runs action on the file's keys, under a shared lock to read or an exclusive one to change them.</summary>
        public static T Use<T>(bool write, Func<Keys, T> action)
        {
            string path = FilePath;
            if (!write && !File.Exists(path))
                return action(Read(TextReader.Null));
            if (write)
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using FileStream file = Open(path, write);
            using var reader = new StreamReader(file, Encoding.UTF8, false, 4096, true);
            var keys = Read(reader);
            T result = action(keys);
            if (write)
                Write(file, keys);
            return result;
        }

        /// <summary>Waits up to two seconds while another caller holds the file.</summary>
        private static FileStream Open(string path, bool write)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return write ? new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)
                        : new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                }
                catch (IOException) when (attempt < 200)
                {
                    Thread.Sleep(10);
                }
            }
        }

        private static Keys Read(TextReader reader)
        {
            var keys = new Keys(StringComparer.OrdinalIgnoreCase);
            Values values = null;
            for (string line; (line = reader.ReadLine()?.Trim()) != null;)
            {
                if (line.StartsWith('[') && line.EndsWith(']'))
                    values = Add(keys, line[1..^1]);
                else if (values != null && (line.StartsWith('"') || line.StartsWith('@')))
                {
                    int at = 0, start = 0;
                    string name = line[0] == '@' ? "" : Unquote(line, ref at);
                    string data = line[(line.IndexOf('=', at) + 1)..];
                    values[name] = data.StartsWith("dword:") ? (RegistryValueKind.DWord, (int)Convert.ToUInt32(data[6..], 16))
                        : data.StartsWith("hex(7):") ? (RegistryValueKind.MultiString, Encoding.Unicode.GetString(data[7..].Split(',', StringSplitOptions.RemoveEmptyEntries).Select(b => Convert.ToByte(b, 16)).ToArray()).TrimEnd('\0').Split('\0'))
                        : (RegistryValueKind.String, Unquote(data, ref start));
                }
            }
            return keys;
        }

        /// <summary>The key at path, added with any missing parent below its hive as an import does.</summary>
        public static Values Add(Keys keys, string path)
        {
            for (int end = path.IndexOf('\\', path.IndexOf('\\') + 1); end > 0; end = path.IndexOf('\\', end + 1))
                keys.TryAdd(path[..end], new Values(StringComparer.OrdinalIgnoreCase));
            keys.TryAdd(path, new Values(StringComparer.OrdinalIgnoreCase));
            return keys[path];
        }

        /// <summary>The quoted string starting at or after at, with \\ and \" unescaped; at moves past it.</summary>
        private static string Unquote(string text, ref int at)
        {
            var result = new StringBuilder();
            for (at = text.IndexOf('"', at) + 1; at < text.Length && text[at] != '"'; at++)
                result.Append(text[at] == '\\' && at + 1 < text.Length ? text[++at] : text[at]);
            at++;
            return result.ToString();
        }

        private static void Write(FileStream file, Keys keys)
        {
            var text = new StringBuilder(Header + "\n");
            foreach (var (path, values) in keys.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
            {
                text.Append($"\n[{path}]\n");
                foreach (var (name, (kind, value)) in values)
                    text.Append(name == "" ? "@=" : $"\"{Escape(name)}\"=").Append(kind switch
                    {
                        RegistryValueKind.DWord => $"dword:{(int)value:x8}",
                        RegistryValueKind.MultiString => "hex(7):" + string.Join(',', Encoding.Unicode.GetBytes(string.Join('\0', (string[])value) + "\0\0").Select(b => b.ToString("x2"))),
                        _ => $"\"{Escape((string)value)}\""
                    }).Append('\n');
            }
            file.SetLength(0);
            file.Write(Encoding.UTF8.GetBytes(text.ToString()));
        }

        private static string Escape(string text) => text.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }
}
