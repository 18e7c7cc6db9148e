/*
 * Modal three-way prompt about an image being opened, where each button closes the window with an
 * OpenImageChoice value: replace the image, add it as a shape, or cancel.
 */
using Avalonia.Controls;

namespace ZalviDex.UI.Views.Dialogs
{
    public partial class OpenImageChoiceDialog : Window
    {
        public OpenImageChoiceDialog()
        {
            InitializeComponent();
        }

        private void OnReplaceClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Close(OpenImageChoice.ReplaceImage);
        }

        private void OnAddClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Close(OpenImageChoice.AddAsShape);
        }

        /// <summary>
        /// Cancel is reported as its own enum value.
        /// </summary>
        private void OnCancelClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Close(OpenImageChoice.Cancel);
        }
    }
}
