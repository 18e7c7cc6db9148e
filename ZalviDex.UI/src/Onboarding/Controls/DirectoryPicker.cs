/*
 * A reusable folder field: a text box bound two-way to Value and a Browse button bound to
 * BrowseCommand, laid out in a two-column grid. The control runs no picker itself; the command it
 * is given does that.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;

namespace ZalviDex.UI.Onboarding.Controls
{
    /// <summary>
    /// A folder path to type, and a Browse button that runs BrowseCommand (which picks a folder into Value).
    /// </summary>
    public class DirectoryPicker : UserControl
    {
        /// <summary>
        /// Two-way by default, so a path typed into the text box reaches a bound view model without
        /// setting the binding mode in markup.
        /// </summary>
        public static readonly StyledProperty<string?> ValueProperty =
            AvaloniaProperty.Register<DirectoryPicker, string?>(nameof(Value), defaultBindingMode: BindingMode.TwoWay);

        public static readonly StyledProperty<ICommand?> BrowseCommandProperty =
            AvaloniaProperty.Register<DirectoryPicker, ICommand?>(nameof(BrowseCommand));

        public DirectoryPicker()
        {
            // The !! indexer makes a two-way binding between the text box and Value, so typed text
            // and browsed paths stay in step.
            var text = new TextBox { [!!TextBox.TextProperty] = this[!!ValueProperty] };
            // The single ! binds the button's command one way from BrowseCommand; a null command
            // leaves the button without an action.
            var browse = new Button { Content = "Browse...", [!Button.CommandProperty] = this[!BrowseCommandProperty] };
            Grid.SetColumn(browse, 1);
            // The star column gives the text box the spare width, and the Auto column sizes the
            // button to its label.
            Content = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8, Children = { text, browse } };
        }

        /// <summary>
        /// Wraps ValueProperty so code can read and set the path as a normal property.
        /// </summary>
        public string? Value
        {
            get => GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        /// <summary>
        /// Wraps BrowseCommandProperty; the control never runs the command itself, only the button
        /// does.
        /// </summary>
        public ICommand? BrowseCommand
        {
            get => GetValue(BrowseCommandProperty);
            set => SetValue(BrowseCommandProperty, value);
        }
    }
}
