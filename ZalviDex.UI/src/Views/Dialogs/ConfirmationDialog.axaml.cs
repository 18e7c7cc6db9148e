/*
 * Modal confirm-or-cancel prompt whose two buttons close the window with a boolean result: true
 * from confirm and false from cancel.
 */
using Avalonia.Controls;

namespace ZalviDex.UI.Views.Dialogs
{
    public partial class ConfirmationDialog : Window
    {
        public ConfirmationDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chains to the default constructor first, so the named controls exist before their text
        /// and button captions are set.
        /// </summary>
        public ConfirmationDialog(string title, string message, string confirmText = "Yes", string cancelText = "No") : this()
        {
            Title = title;
            DialogTitleText.Text = title;
            DialogMessageText.Text = message;
            ConfirmButton.Content = confirmText;
            CancelButton.Content = cancelText;
        }

        private void OnConfirmClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Close(true);
        }

        private void OnCancelClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Close(false);
        }
    }
}
