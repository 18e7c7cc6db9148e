/*
 * A dialog that hosts an effect browser panel; when the panel requests an effect, the dialog asks
 * its view model to add it and closes on success.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using VelveVik.ImageEditor.Presentation.Controls;
using ZalviDex.UI.ViewModels;

namespace ZalviDex.UI.Views;

public partial class ImageEffectsBrowserDialog : SurfaceWindow
{
    public ImageEffectsBrowserDialog()
    {
        InitializeComponent();
        // This must follow InitializeComponent, because FindControl can only find the panel once
        // the XAML has been loaded.
        WireBrowserEvents();
    }

    private void WireBrowserEvents()
    {
        var effectBrowser = this.FindControl<EffectBrowserPanel>("EffectBrowserPanel");
        // Without the panel, no handler is attached, so only the close button can end the dialog.
        if (effectBrowser == null)
        {
            return;
        }

        effectBrowser.EffectDialogRequested += OnEffectDialogRequested;
    }

    private void OnEffectDialogRequested(object? sender, EffectDialogRequestedEventArgs e)
    {
        if (DataContext is not ImageEffectsViewModel viewModel)
        {
            return;
        }

        // The dialog stays open when the add fails.
        if (viewModel.TryAddEffectByBrowserId(e.EffectId))
        {
            Close();
        }
    }

    private void Close_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
