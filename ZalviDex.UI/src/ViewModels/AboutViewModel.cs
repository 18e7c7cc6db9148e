using System.Reflection;

namespace ZalviDex.UI.ViewModels
{
    /// <summary>
    /// Sorts the assemblies loaded in this process into the program's own, third-party and system groups.
    /// </summary>
    public class AboutViewModel : ViewModelBase
    {
        /// <summary>
        /// A name matches when it equals a prefix or starts with the prefix and a dot:
        /// "ZalviDex.Core" matches, "ZalviDexTools" does not.
        /// </summary>
        private static readonly string[] AppPrefixes = { "ZalviDex", "VelveVik" };
        private static readonly string[] SystemPrefixes = { "System", "Microsoft", "mscorlib", "netstandard", "WindowsBase" };

        public AboutViewModel()
        {
            // Dynamic assemblies and nameless ones are skipped. The case-insensitive sort carries
            // over into each group.
            var all = AppDomain.CurrentDomain.GetAssemblies()
                .Where(assembly => !assembly.IsDynamic)
                .Select(assembly => assembly.GetName())
                .Where(name => !string.IsNullOrEmpty(name.Name))
                .OrderBy(name => name.Name, StringComparer.OrdinalIgnoreCase)
                .Select(name => new LoadedAssemblyInfoViewModel(name.Name!, name.Version?.ToString() ?? string.Empty))
                .ToList();

            AppAssemblies = all.Where(item => HasPrefix(item.Name, AppPrefixes)).ToList();
            SystemAssemblies = all.Where(item => HasPrefix(item.Name, SystemPrefixes)).ToList();
            // Every assembly that matches neither prefix list. Except also drops duplicates.
            ThirdPartyAssemblies = all.Except(AppAssemblies).Except(SystemAssemblies).ToList();
            LoadedAssemblyCount = all.Count;
        }

        public int LoadedAssemblyCount { get; }
        public IReadOnlyList<LoadedAssemblyInfoViewModel> AppAssemblies { get; }
        public IReadOnlyList<LoadedAssemblyInfoViewModel> ThirdPartyAssemblies { get; }
        public IReadOnlyList<LoadedAssemblyInfoViewModel> SystemAssemblies { get; }
        public int AppAssemblyCount => AppAssemblies.Count;
        public int ThirdPartyAssemblyCount => ThirdPartyAssemblies.Count;
        public int SystemAssemblyCount => SystemAssemblies.Count;

        /// <summary>
        /// The exact match is case-sensitive, but the dotted prefix is not.
        /// </summary>
        private static bool HasPrefix(string name, string[] prefixes) =>
            prefixes.Any(prefix => name == prefix || name.StartsWith(prefix + ".", StringComparison.OrdinalIgnoreCase));
    }
}
