/*
 * Builds an editor panel by reflection over whatever object is set as SelectedObject, and reports
 * each edit through PropertyValueChanged with the changed property's name. The editor kind comes
 * from the property's current value, not its declared type, so a null value gets a text box
 * whatever the property's type.
 */
using Avalonia;
using Avalonia.Controls;

namespace ZalviDex.UI.Controls
{
    public class PropertyValueChangedEventArgs(string propertyName) : EventArgs
    {
        public string PropertyName { get; } = propertyName;
    }

    /// <summary>
    /// An editor per public settable property of SelectedObject: a check box for bool, a number box for int,
    /// a text box for the rest (strings).
    /// </summary>
    public class PropertyGrid : UserControl
    {
        public static readonly StyledProperty<object?> SelectedObjectProperty =
            AvaloniaProperty.Register<PropertyGrid, object?>(nameof(SelectedObject));

        static PropertyGrid()
        {
            // Every change of SelectedObject, including a change to null, rebuilds the whole
            // panel.
            SelectedObjectProperty.Changed.AddClassHandler<PropertyGrid>((grid, _) => grid.Build());
        }

        public event EventHandler<PropertyValueChangedEventArgs>? PropertyValueChanged;

        public object? SelectedObject
        {
            get => GetValue(SelectedObjectProperty);
            set => SetValue(SelectedObjectProperty, value);
        }

        private void Build()
        {
            var panel = new StackPanel { Spacing = 4 };
            var target = SelectedObject;
            // A null target yields no editors, leaving an empty panel in the scroll viewer.
            foreach (var property in target?.GetType().GetProperties().Where(p => p.CanWrite) ?? [])
            {
                // Writes into the object captured when the panel was built, then raises the event,
                // so listeners already see the new value.
                void Set(object? value)
                {
                    property.SetValue(target, value);
                    PropertyValueChanged?.Invoke(this, new PropertyValueChangedEventArgs(property.Name));
                }
                object? current = property.GetValue(target);
                Control editor;
                if (current is bool flag)
                {
                    // The handler is attached after the initial value is set, so building the
                    // panel raises no change events.
                    var box = new CheckBox { IsChecked = flag };
                    box.IsCheckedChanged += (_, _) => Set(box.IsChecked == true);
                    editor = box;
                }
                else if (current is int number)
                {
                    var box = new NumericUpDown { Value = number, Increment = 1, FormatString = "0" };
                    // A cleared box gives a null value, which is written as 0; the decimal value
                    // is cast to int, dropping any fraction.
                    box.ValueChanged += (_, e) => Set((int)(e.NewValue ?? 0));
                    editor = box;
                }
                else
                {
                    var box = new TextBox { Text = current?.ToString() };
                    box.TextChanged += (_, _) => Set(box.Text ?? string.Empty);
                    editor = box;
                }
                // Each editor is named after its property, so a property's editor can be found by
                // name.
                editor.Name = property.Name;
                panel.Children.Add(new TextBlock { Text = property.Name });
                panel.Children.Add(editor);
            }
            // The previous panel and all its handlers are replaced as a whole.
            Content = new ScrollViewer { Content = panel };
        }
    }
}
