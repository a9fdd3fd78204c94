using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using ValdaTec.ViewModels;

namespace ValdaTec.Controls;

/// <summary>Modal Yes/No dialog.</summary>
public partial class ConfirmDialog : UserControl
{
    public ConfirmDialog()
    {
        InitializeComponent();
        // Starts hidden; only a ConfirmPrompt data context shows it.
        IsVisible = false;
        DataContextChanged += (_, _) =>
        {
            IsVisible = DataContext is ConfirmPrompt;
            // Focus the Cancel button so Return fires it and stray keys don't activate the
            // destructive button. Enter doesn't traverse here, hence OnKeyDown below.
            if (IsVisible)
                Dispatcher.UIThread.Post(() => CancelButton.Focus(), DispatcherPriority.Input);
        };
    }

    /// <summary>
    /// Enter is intercepted here so it runs Cancel whichever button holds focus; it only acts while
    /// a prompt is bound and Cancel can execute.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Enter && DataContext is ConfirmPrompt p && p.Cancel.CanExecute(null))
        {
            p.Cancel.Execute(null);
            e.Handled = true;
        }
        else base.OnKeyDown(e);
    }
}
