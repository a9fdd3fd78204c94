/*
 * Code-behind for the screenshot dialog, a user control whose constructor only loads its AXAML
 * markup.
 */
using Avalonia.Controls;

namespace ValdaTec.Views;

public partial class ScreenshotDialog : UserControl
{
    public ScreenshotDialog() => InitializeComponent();
}
