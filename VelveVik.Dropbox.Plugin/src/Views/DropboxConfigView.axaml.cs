/*
 * User control that builds its visual content by loading its paired XAML markup when constructed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Metadata;
namespace VelveVik.Dropbox.Plugin.Views
{
    public class DropboxConfigView : UserControl
    {
        public DropboxConfigView()
        {
            // Children declared in markup exist only after this load runs.
            this.InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
