using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ZalviDex.Common;
using ZalviDex.UI.Services;
using ZalviDex.UI.ViewModels;

namespace ZalviDex.UI.Views;

public partial class ColorPickerDialog : SurfaceWindow
{
    public ColorPickerDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The view model's Pick from screen runs PickFromScreenAsync.
    /// </summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is ColorPickerViewModel viewModel)
        {
            viewModel.PickFromScreenRequester = PickFromScreenAsync;
        }
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public async Task<PointInfo?> PickFromScreenAsync()
    {
        // Read before Hide() changes them; a dialog that was already hidden stays hidden after the
        // pick.
        bool wasVisible = IsVisible;
        var previousState = WindowState;

        // Hide the dialog temporarily so it's not in the screenshot
        Hide();

        var result = await ColorPickerToolService.PickFromScreenAsync(this, false);

        // Show the dialog again
        if (wasVisible)
        {
            Show();
            // Reapplied after Show() so the dialog returns in its earlier window state.
            WindowState = previousState;
            Activate();
        }

        return result;
    }
}
