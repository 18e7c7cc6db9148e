using System.Reflection;
using System.Runtime.Loader;
using ZalviDex.Common;
using ZalviDex.Uploaders.PluginSdk;

namespace ZalviDex.Core.Uploaders
{
    /// <summary>
    /// A loaded uploader class: its attribute and the one instance the host keeps of it.
    /// </summary>
    public sealed record UploaderProviderInfo(UploaderProviderAttribute Attribute, Uploader Uploader)
    {
        public string Name => Attribute.Name;
    }

    /// <summary>
    /// Loads the assemblies in each <c>Plugins/&lt;name&gt;/</c> folder into the default load context,
    /// so they share the host's SDK and Avalonia, and creates one provider per non-abstract
    /// <see cref="Uploader"/> class marked with <see cref="UploaderProviderAttribute"/>.
    /// </summary>
    public static class PluginLoader
    {
        public static IReadOnlyList<UploaderProviderInfo> Load(string pluginsFolder)
        {
            var providers = new List<UploaderProviderInfo>();
            if (!Directory.Exists(pluginsFolder))
            {
                DebugHelper.WriteLine($"Plugin folder {pluginsFolder} does not exist; no plugins loaded.");
                return providers;
            }

            // A plugin's own dependencies (FTP: FluentFTP, SSH.NET, ...) are found in the plugin folders whatever the load order.
            AssemblyLoadContext.Default.Resolving += (context, name) =>
                Directory.Exists(pluginsFolder) && Directory.GetFiles(pluginsFolder, name.Name + ".dll", SearchOption.AllDirectories).FirstOrDefault() is { } path
                    ? context.LoadFromAssemblyPath(Path.GetFullPath(path))
                    : null;
            foreach (var folder in Directory.GetDirectories(pluginsFolder))
            {
                foreach (var path in Directory.GetFiles(folder, "*.dll"))
                {
                    try
                    {
                        foreach (var type in LoadAssembly(path).GetTypes().Where(IsProvider))
                        {
                            if (providers.Any(provider => provider.Uploader.GetType() == type))
                            {
                                continue;
                            }

                            var attribute = type.GetCustomAttribute<UploaderProviderAttribute>()!;
                            providers.Add(new UploaderProviderInfo(attribute, (Uploader)Activator.CreateInstance(type)!));
                            DebugHelper.WriteLine($"Plugin loaded: {attribute.Name} ({type.FullName}) from {path}");
                        }
                    }
                    catch (Exception ex) when (ex is BadImageFormatException or FileLoadException or ReflectionTypeLoadException or TargetInvocationException)
                    {
                        DebugHelper.WriteException(ex, $"Plugin assembly {path} could not be loaded");
                    }
                }
            }

            return providers;
        }

        /// <summary>
        /// An assembly the process already holds under the same name is used as it is.
        /// </summary>
        private static Assembly LoadAssembly(string path)
        {
            var name = AssemblyName.GetAssemblyName(path).Name;
            return AssemblyLoadContext.Default.Assemblies.FirstOrDefault(assembly => assembly.GetName().Name == name)
                   ?? AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.GetFullPath(path));
        }

        private static bool IsProvider(Type type) =>
            type is { IsClass: true, IsAbstract: false }
            && typeof(Uploader).IsAssignableFrom(type)
            && type.GetCustomAttribute<UploaderProviderAttribute>() != null;
    }
}
