/*
 * Code-behind for a user control that only loads its markup.
 */
using Avalonia.Controls;

namespace ValdaTec.Views;

public partial class RecoveryNotice : UserControl
{
    public RecoveryNotice()
    {
        InitializeComponent();
    }
}
