/*
 * Builds the settings window in code: a DockPanel with a right-aligned row of Copy, Paste and
 * Reset buttons docked at the bottom, and the settings view filling the rest. The buttons bind to
 * command names, so they act only once the settings view model is the DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using ZalviDex.Uploaders.PluginSdk.Platform;

namespace VelveVik.Immich.Plugin.Views;

/// <summary>
/// The plugin's settings window: the settings panel with Copy, Paste and Reset below it. Its
/// DataContext is the settings view model.
/// </summary>
public sealed class ImmichConfigWindow : Window
{
    public ImmichConfigWindow()
    {
        Title = "Immich Uploader Settings";
        Width = 1100;
        Height = 800;

        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(16, 8, 16, 16),
            Children =
            {
                CreateButton("Copy Settings", "CopySettingsCommand"),
                CreateButton("Paste Settings", "PasteSettingsCommand"),
                CreateButton("Reset Settings", "ResetSettingsCommand")
            }
        };
        // The footer is added first and docked at the bottom; as the last child, the view fills
        // the remaining space.
        DockPanel.SetDock(footer, Dock.Bottom);

        Content = new DockPanel
        {
            Children = { footer, new ImmichConfigView { Margin = new Thickness(16, 16, 16, 0) } }
        };
    }

    public ConfigActionType ConfigAction { get; set; }

    private static Button CreateButton(string content, string commandPath)
    {
        var button = new Button { Content = content };
        // Binds Command by path against the inherited DataContext, so a button whose command name
        // is missing there has no command.
        button[!Button.CommandProperty] = new Binding(commandPath);
        return button;
    }
}
