/*
 * Shows one button per entry of ImageEffect.Registry. A click only raises EffectDialogRequested
 * with the entry's id, leaving it to the subscriber to create and add the effect.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using VelveVik.ImageEditor.Core.ImageEffects;

namespace VelveVik.ImageEditor.Presentation.Controls
{
    public class EffectDialogRequestedEventArgs(string effectId) : EventArgs
    {
        public string EffectId { get; } = effectId;
    }

    /// <summary>
    /// Lists the effects of the registry; clicking one asks the host to add it.
    /// </summary>
    public class EffectBrowserPanel : UserControl
    {
        public event EventHandler<EffectDialogRequestedEventArgs>? EffectDialogRequested;

        public EffectBrowserPanel()
        {
            var list = new StackPanel { Spacing = 6, Margin = new Avalonia.Thickness(12) };
            foreach (var (id, create, description) in ImageEffect.Registry)
            {
                var button = new Button
                {
                    Content = $"{create().Name}: {description}",
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                // Each lambda captures its own iteration's id, because a foreach variable is new
                // on every pass.
                button.Click += (_, _) => EffectDialogRequested?.Invoke(this, new EffectDialogRequestedEventArgs(id));
                list.Children.Add(button);
            }
            Content = new ScrollViewer { Content = list };
        }
    }
}
