namespace ZalviDex.UI.ViewModels
{
    /// <summary>
    /// One row of the About page's loaded-library lists.
    /// </summary>
    public class LoadedAssemblyInfoViewModel : ViewModelBase
    {
        public LoadedAssemblyInfoViewModel(string name, string version)
        {
            Name = name;
            Version = version;
        }

        public string Name { get; }
        public string Version { get; }
    }
}
