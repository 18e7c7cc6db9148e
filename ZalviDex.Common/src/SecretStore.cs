/*
 * Keeps plugin secrets as a flat key-to-value JSON file. Every operation holds one lock and reads
 * the file fresh, so nothing is cached between calls. Writes replace the whole file. On
 * non-Windows systems a file is created with, and then set to, owner read and write only. Describe
 * reports the file's state and permission bits without returning any values.
 */
using System.Text.Json;

namespace ZalviDex.Common
{
    /// <summary>
    /// The one place plugin secrets are kept: a JSON file in the personal folder that only the user may read.
    /// </summary>
    public static class SecretStore
    {
        /// <summary>
        /// These two bits are mode 600.
        /// </summary>
        private const UnixFileMode OwnerOnly = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        /// <summary>
        /// The lock makes each read-modify-write a single step within this process; it does not
        /// coordinate with other processes.
        /// </summary>
        private static readonly object SyncRoot = new();

        /// <summary>
        /// Folder of the secrets file; startup points it at the personal folder.
        /// </summary>
        public static string Folder { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), AppResources.AppName);

        public static string FilePath => Path.Combine(Folder, "Secrets.json");

        public static string Backend => OperatingSystem.IsWindows()
            ? "File in the user profile"
            : "File readable only by the user (mode 600)";

        /// <summary>
        /// A key that is not present returns null. Malformed JSON throws JsonException to the
        /// caller.
        /// </summary>
        public static string? Get(string key)
        {
            lock (SyncRoot) return Read().TryGetValue(key, out var value) ? value : null;
        }

        /// <summary>
        /// The whole dictionary is read, changed and written back, so other keys are kept.
        /// </summary>
        public static void Set(string key, string value)
        {
            lock (SyncRoot)
            {
                var secrets = Read();
                secrets[key] = value;
                Write(secrets);
            }
        }

        public static void Remove(string key)
        {
            lock (SyncRoot)
            {
                var secrets = Read();
                // The file is rewritten only when the key was present.
                if (secrets.Remove(key)) Write(secrets);
            }
        }

        /// <summary>
        /// The store's state for the Debug page: whether the file exists, can be read, and is kept from other users.
        /// </summary>
        public static (string Status, string Details) Describe()
        {
            lock (SyncRoot)
            {
                if (!File.Exists(FilePath))
                {
                    return ("Empty: no secret stored yet", FilePath);
                }
                try
                {
                    int count = Read().Count;
                    if (OperatingSystem.IsWindows())
                    {
                        return ($"OK: {count} secret(s)", FilePath);
                    }
                    var mode = File.GetUnixFileMode(FilePath);
                    // The mode is shown in octal, so owner read and write appear as 600.
                    string octal = Convert.ToString((int)mode, 8);
                    // Any bit outside owner read and write triggers the warning. For example, 644
                    // sets group and other read bits.
                    return (mode & ~OwnerOnly) == 0
                        ? ($"OK: {count} secret(s)", $"{FilePath} (mode {octal})")
                        : ($"Warning: {count} secret(s) in a file that other users can read", $"{FilePath} (mode {octal})");
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
                {
                    // This covers a file that cannot be opened as well as one holding malformed
                    // JSON.
                    return ($"Unreadable: {ex.Message}", FilePath);
                }
            }
        }

        private static Dictionary<string, string> Read()
        {
            // A missing file and a file holding JSON null both read as an empty store.
            if (!File.Exists(FilePath)) return new Dictionary<string, string>();
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, string>();
        }

        private static void Write(Dictionary<string, string> secrets)
        {
            Directory.CreateDirectory(Folder);
            // FileMode.Create truncates an existing file, so keys removed from the dictionary
            // disappear from it.
            var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows())
            {
                // The create mode applies only when the file is newly created.
                options.UnixCreateMode = OwnerOnly;
            }
            using (var stream = new FileStream(FilePath, options))
            {
                JsonSerializer.Serialize(stream, secrets);
            }
            if (!OperatingSystem.IsWindows())
            {
                // This also narrows an existing file that had wider permissions, which the create
                // mode would not change.
                File.SetUnixFileMode(FilePath, OwnerOnly);
            }
        }
    }
}
