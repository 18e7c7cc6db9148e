/*
 * Loads the view's XAML markup and turns checkbox clicks into toggle-language commands on the view
 * model, keyed by each checkbox's string Tag.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using ZalviDex.UI.Onboarding.ViewModels.Steps;

namespace ZalviDex.UI.Onboarding.Steps;

public partial class OcrStepView : UserControl
{
    public OcrStepView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void OnLanguageCheckClicked(object? sender, RoutedEventArgs e)
    {
        // Clicks from a non-checkbox sender, a checkbox without a string Tag, or a view whose
        // DataContext is not an OcrStepViewModel, do nothing.
        if (sender is not CheckBox cb || cb.Tag is not string tag)
            return;

        if (DataContext is not OcrStepViewModel vm)
            return;

        vm.ToggleLanguageCommand.Execute(tag);
    }
}
