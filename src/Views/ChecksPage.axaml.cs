using Avalonia.Controls;

namespace ValdaTec.Views;

public partial class ChecksPage : UserControl
{
    public ChecksPage() => InitializeComponent();
}
