using Avalonia;
using Avalonia.Controls;
using ValdaTec.ViewModels;

namespace ValdaTec.Views;

/// <summary>The main window: navigation, the pages, and the dialogs over them.</summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // The view model lays out its screens by the client size, so every resize reaches it.
        PropertyChanged += (_, e) =>
        {
            if (e.Property == ClientSizeProperty && DataContext is MainViewModel vm)
                vm.SetViewport(ClientSize.Width, ClientSize.Height);
        };
        DataContextChanged += (_, _) =>
        {
            if (DataContext is MainViewModel vm) vm.SetViewport(ClientSize.Width, ClientSize.Height);
        };
        Opened += (_, _) => FitToScreen();
    }

    /// <summary>Keeps the first size inside the screen's work area (small laptop screens).</summary>
    private void FitToScreen()
    {
        if (Screens.ScreenFromWindow(this) is not { } screen) return;
        var area = screen.WorkingArea.Size.ToSize(screen.Scaling);
        var fit = WindowFit.Fit(new Size(Width, Height), new Size(MinWidth, MinHeight), area);
        Width = fit.Width;
        Height = fit.Height;
    }
}
