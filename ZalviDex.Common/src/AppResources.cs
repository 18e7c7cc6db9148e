using System.Reflection;

namespace ZalviDex.Common
{
    /// <summary>
    /// Product-wide names that views read through x:Static.
    /// </summary>
    public static class AppResources
    {
        public const string AppName = "ZalviDex";

        public static string Version { get; } =
            Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

        public static string ProductNameWithVersion => $"{AppName} {Version}";
    }
}
