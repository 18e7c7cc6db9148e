using Avalonia.Controls;

namespace ZalviDex.UI.Views;

/// <summary>
/// Callers must set an AfterCaptureViewModel as the DataContext.
/// </summary>
public class AfterCaptureWindow : SurfaceWindow
{
    public AfterCaptureWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Loads the paired .axaml markup.
    /// </summary>
    private void InitializeComponent()
    {
        global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
    }
}
