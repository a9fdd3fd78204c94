/*
 * Code-behind for the recovery dialog that keeps the keyboard on a cancel choice. Each time the
 * control becomes visible, it focuses the cancel button that matches the view model's current
 * sub-decision. Enter runs the matching cancel command. The skip decision is checked before the
 * track-loss decision, and the plain cancel is the fallback.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using ValdaTec.ViewModels;

namespace ValdaTec.Views;

public partial class RecoveryDecisionView : UserControl
{
    public RecoveryDecisionView()
    {
        InitializeComponent();

        PropertyChanged += (_, e) =>
        {
            if (e.Property == IsVisibleProperty && IsVisible)
            {
                // Focus is posted at Input priority rather than set inside the property-change
                // callback. The checks run only when that posted work executes, so they see the
                // view model's state at that moment.
                Dispatcher.UIThread.Post(
                    () =>
                    {
                        if (DataContext is MainViewModel { ShowRecoverySkipDecision: true })
                        {
                            CancelSkipButton.Focus();
                            return;
                        }
                        if (DataContext is MainViewModel { ShowRecoveryTrackLossDecision: true })
                        {
                            CancelTrackLossButton.Focus();
                            return;
                        }

                        CancelButton.Focus();
                    },
                    DispatcherPriority.Input
                );
            }
        };
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Enter is consumed only while the dialog is shown; any other key, or Enter without the
        // dialog, goes to the base handler. The branch order matches the focus order above, so
        // Enter cancels the decision whose button holds focus.
        if (e.Key == Key.Enter && DataContext is MainViewModel vm && vm.ShowRecoveryDialog)
        {
            if (vm.ShowRecoverySkipDecision)
            {
                vm.CancelRecoverySkipCommand.Execute(null);
            }
            else if (vm.ShowRecoveryTrackLossDecision)
            {
                vm.CancelRecoveryTrackLossCommand.Execute(null);
            }
            else
            {
                vm.CancelRecoveryDecisionCommand.Execute(null);
            }
            e.Handled = true;
            return;
        }

        base.OnKeyDown(e);
    }
}
