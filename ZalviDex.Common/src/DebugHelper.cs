namespace ZalviDex.Common
{
    /// <summary>
    /// The program's log: each line goes to the log file in the personal folder and is kept in memory
    /// for the Debug page.
    /// </summary>
    public static class DebugHelper
    {
        private static readonly object SyncRoot = new();
        private static readonly List<string> LogLines = new();

        /// <summary>
        /// Folder of the log file; startup points it into the personal folder.
        /// </summary>
        public static string LogFolder { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), AppResources.AppName, "Logs");

        public static string LogFilePath => Path.Combine(LogFolder, $"{AppResources.AppName}-Log-{DateTime.Now:yyyy-MM}.txt");

        public static event Action<string>? LineWritten;

        public static IReadOnlyList<string> Lines
        {
            get { lock (SyncRoot) return LogLines.ToArray(); }
        }

        public static void WriteLine(string message)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} - {message}";
            lock (SyncRoot)
            {
                LogLines.Add(line);
                try
                {
                    Directory.CreateDirectory(LogFolder);
                    File.AppendAllText(LogFilePath, line + Environment.NewLine);
                }
                catch (IOException)
                {
                    // The in-memory log still holds the line when the file cannot be written.
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            LineWritten?.Invoke(line);
        }

        public static void WriteException(Exception exception, string message)
        {
            WriteLine($"{message}:{Environment.NewLine}{exception}");
        }

        /// <summary>
        /// Empties the in-memory log; the log file keeps its lines.
        /// </summary>
        public static void Clear()
        {
            lock (SyncRoot) LogLines.Clear();
        }
    }
}
