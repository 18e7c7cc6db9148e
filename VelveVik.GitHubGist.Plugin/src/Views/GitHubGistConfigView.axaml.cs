/*
 * Avalonia user control code-behind whose constructor loads its paired XAML markup into itself at
 * runtime.
 */
using Avalonia.Controls;

namespace VelveVik.GitHubGist.Plugin.Views
{
    public partial class GitHubGistConfigView : UserControl
    {
        public GitHubGistConfigView()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
    }
}
