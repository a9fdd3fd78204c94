/*
 * Derives two opposite display flags from IsMonitoring and MonitorBusyAuto.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ValdaTec.ViewModels;

/// <summary>
/// MainViewModel.cs.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// True only when both flags are false.
    /// </summary>
    public bool MonitorIdleShown => !(IsMonitoring || MonitorBusyAuto);
    public bool MonitorBusyShown => IsMonitoring || MonitorBusyAuto;
}
