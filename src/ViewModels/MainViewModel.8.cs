using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using Avalonia;
using Avalonia.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using ValdaTec.Models;
using ValdaTec.Services;

namespace ValdaTec.ViewModels;

public partial class MainViewModel : ObservableObject
{
    // ---- Status line ----
    [ObservableProperty] private string _gsText = "-";
    [ObservableProperty] private string _vsText = "-";
    [ObservableProperty] private string _hdgText = "-";
    [ObservableProperty] private string _distText = "-";
    [ObservableProperty] private string _timeUtcText = "-";
    [ObservableProperty] private string _etaText = "-";
    [ObservableProperty] private string _fuelBurnedText = "-";
    /// <summary>
    /// Unlike the other status fields, this placeholder carries its own "Fuel: " label.
    /// </summary>
    [ObservableProperty] private string _fuelCostText = "Fuel: -";

    // ---- Live progress ----
    [ObservableProperty] private double _progressPercent;
    [ObservableProperty] private string _progressText = "";
    [ObservableProperty] private string _elapsedText = "";
    [ObservableProperty] private string _remainingText = "";
    [ObservableProperty] private string _progressLine = "";
    /// <summary>
    /// History lists start as empty arrays rather than null, so bound charts have something to
    /// enumerate before the first sample. Charts update only when a new list is assigned, because
    /// change notification comes from the generated setter.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<double> _altHist = Array.Empty<double>();
    [ObservableProperty] private IReadOnlyList<double> _gsHist = Array.Empty<double>();
    [ObservableProperty] private IReadOnlyList<double> _vsHist = Array.Empty<double>();

    // ---- Error panel ----
    [ObservableProperty] private bool _hasError;
    [ObservableProperty] private string _errorText = "";

    // ---- Connection check + update check ----
    [ObservableProperty] private string _connCheckText = "";
    [ObservableProperty] private string _updateStatusText = "";
    [ObservableProperty] private bool _serverOk;
    /// <summary>
    /// ServerOk and ServerDown are separate flags, so both can be false at once, as they are before
    /// any check has run.
    /// </summary>
    [ObservableProperty] private bool _serverDown;
    [ObservableProperty] private bool _updateChecking;

    // ---- Settings ----
    [ObservableProperty] private bool _optAutoStart;
    [ObservableProperty] private bool _optStartMinimized;
    [ObservableProperty] private bool _optLaunchWithMsfs;
    [ObservableProperty] private bool _optStartWithWindows;
    [ObservableProperty] private bool _optAutoFreeFlight;
    [ObservableProperty] private bool _optLandingOverlay;
    [ObservableProperty] private int _overlayOpacityIndex;
    [ObservableProperty] private double _overlaySeconds;
    [ObservableProperty] private bool _optGateOverlay;
    [ObservableProperty] private int _simSourceIndex;
    /// <summary>
    /// Defaults to the loopback address, meaning a simulator on this machine.
    /// </summary>
    [ObservableProperty] private string _xPlaneHostText = "127.0.0.1";
    [ObservableProperty] private bool _isAuthorized;
}
