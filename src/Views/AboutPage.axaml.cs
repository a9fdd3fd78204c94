/*
 * Code-behind for the About page: its constructor only loads the page's AXAML markup.
 */
using Avalonia.Controls;

namespace ValdaTec.Views;

public partial class AboutPage : UserControl
{
    public AboutPage() => InitializeComponent();
}
