using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media;
using ValdaTec.Models;
using ValdaTec.Services.XPlane;
using ValdaTec.Infrastructure;
using ValdaTec.Services.FlightCollector;
using ValdaTec.Utilities;

namespace ValdaTec.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Each field marked ObservableProperty gets a generated public property, here
    /// XPlaneStatusText, that raises change notification. Always assign through that property,
    /// because writing the field directly updates no binding.
    /// </summary>
    [ObservableProperty]
    private string _xPlaneStatusText;

    // Account info
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AccountLine))]
    private string _accountAirline;

    /// <summary>
    /// None of these string fields is initialised, so each stays null until first assigned and
    /// bound views must cope with a null value at startup.
    /// </summary>
    [ObservableProperty]
    private string _statsSubtitle;

    [ObservableProperty]
    private string _statsScaleFrom;

    [ObservableProperty]
    private string _statsScaleTo;

    [ObservableProperty]
    private string _statsFlights30dUnit;

    [ObservableProperty]
    private bool _hasScoreChart;

    // Monitor output
    [ObservableProperty]
    private string _monLat;

    [ObservableProperty]
    private string _monLon;

    [ObservableProperty]
    private string _monAlt;

    [ObservableProperty]
    private string _monAgl;

    [ObservableProperty]
    private string _monIas;

    [ObservableProperty]
    private string _monGs;

    [ObservableProperty]
    private string _monVs;

    [ObservableProperty]
    private string _monFuel;

    [ObservableProperty]
    private string _monPitch;

    [ObservableProperty]
    private string _monBank;

    [ObservableProperty]
    private string _monGear;

    [ObservableProperty]
    private string _monFlaps;

    [ObservableProperty]
    private bool _monHasFrame;

    [ObservableProperty]
    private bool _monAirborne;

    [ObservableProperty]
    private string _monGroundText;

    [ObservableProperty]
    private string _monSimName;

    [ObservableProperty]
    private string _monDebugPath;

    [ObservableProperty]
    private bool _hasSessionClosed;

    [ObservableProperty]
    private string _sessionClosedText;

    // Settings — options
    [ObservableProperty]
    private bool _optSimTraffic;

    /// <summary>
    /// This holds a list position rather than the value it selects, so any change to the order of
    /// the choices changes what a saved index means.
    /// </summary>
    [ObservableProperty]
    private int _simTrafficRadiusIndex;

    [ObservableProperty]
    private int _simTrafficMaxIndex;

    [ObservableProperty]
    private bool _optXPlaneLabels;

    [ObservableProperty]
    private bool _optAirportLayouts;

    // Traffic models section
    [ObservableProperty]
    private string _trafficModelsStatus;

    /// <summary>
    /// The generated setter raises no notification when the new value equals the current one.
    /// </summary>
    [ObservableProperty]
    private bool _trafficModelsBusy;

    [ObservableProperty]
    private string _trafficXPlaneModels;

    [ObservableProperty]
    private bool _trafficXPlaneNoCsl;

}
