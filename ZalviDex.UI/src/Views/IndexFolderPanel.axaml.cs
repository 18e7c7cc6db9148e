/*
 * Loads the panel's XAML and follows its DataContext, keeping at most one PropertyChanged
 * subscription, to whichever IndexFolderViewModel is current.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ZalviDex.UI.ViewModels;
using System;

namespace ZalviDex.UI.Views;

public partial class IndexFolderPanel : UserControl
{
    private IndexFolderViewModel? _viewModel;

    public IndexFolderPanel()
    {
            InitializeComponent();

            DataContextChanged += OnDataContextChanged;
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        private void OnDataContextChanged(object? sender, EventArgs e)
        {
            if (_viewModel != null)
            {
                // Unsubscribing the old model first keeps it from calling this panel after it is
                // replaced.
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            }

            // Any other DataContext type, or null, leaves no subscription.
            _viewModel = DataContext as IndexFolderViewModel;

            if (_viewModel != null)
            {
                _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            }
        }

        private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
        }
    }
