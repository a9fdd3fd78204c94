/*
 * Code-behind for the Flights page: its constructor only loads the page's AXAML markup.
 */
using Avalonia.Controls;

namespace ValdaTec.Views;

public partial class FlightsPage : UserControl
{
    public FlightsPage() => InitializeComponent();
}
