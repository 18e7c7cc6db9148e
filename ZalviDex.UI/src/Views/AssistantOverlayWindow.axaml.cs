/*
 * Hosts an assistant view model: the window binds to it, closes or refocuses the prompt when it
 * asks, and sends Escape and plain Enter to it.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using ZalviDex.UI.ViewModels;

namespace ZalviDex.UI.Views;

public partial class AssistantOverlayWindow : OverlayWindow
{
    public AssistantOverlayWindow()
    {
        InitializeComponent();
        KeyDown += OnKeyDown;
        Opened += FocusPromptTextBox;
    }

    public void Initialize(AssistantViewModel viewModel)
    {
        DataContext = viewModel;
        viewModel.RequestClose += Close;
        viewModel.RequestFocusPrompt += () => PromptTextBox.Focus();
        // Unsubscribing on close stops the view model from holding a reference to this window.
        Closed += (_, _) => viewModel.RequestClose -= Close;
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys are ignored until Initialize has set the view model as DataContext.
        if (DataContext is not AssistantViewModel viewModel)
        {
            return;
        }

        if (e.Key == Key.Escape)
        {
            viewModel.HandleEscape();
            e.Handled = true;
            return;
        }

        // Enter with any modifier, such as Shift, is left unhandled and reaches the text box.
        if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None && viewModel.SubmitCommand.CanExecute(null))
        {
            viewModel.SubmitCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void FocusPromptTextBox(object? sender, EventArgs e)
    {
        PromptTextBox.Focus();
    }
}
