using Avalonia;
using Avalonia.Controls;

namespace ZalviDex.UI.Auditing
{
    /// <summary>
    /// Marks controls whose action is wired by hand rather than through a command, so a UI audit
    /// does not report them as dead.
    /// </summary>
    public static class UiAudit
    {
        public static readonly AttachedProperty<bool> IsWiredManualProperty =
            AvaloniaProperty.RegisterAttached<Control, bool>("IsWiredManual", typeof(UiAudit));

        public static bool GetIsWiredManual(Control control) => control.GetValue(IsWiredManualProperty);

        public static void SetIsWiredManual(Control control, bool value) => control.SetValue(IsWiredManualProperty, value);
    }
}
