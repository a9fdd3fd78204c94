/*
 * Partial hooks on the view model mostly write a traffic option into the shared config, save it,
 * and then pass the change on to the running traffic side.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ValdaTec.Sim.Traffic;

namespace ValdaTec.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// ShowAnyRecoveryNotice depends on this flag, so bindings to it are told to re-read.
    /// </summary>
    partial void OnShowRecoveryRejectedNoticeChanged(bool value)
        => OnPropertyChanged(nameof(ShowAnyRecoveryNotice));

    // ─── Traffic options ───
    partial void OnOptSimTrafficChanged(bool value)
    {
        _config.SimTraffic = value;
        // Only a change made while _trafficAutoChange is off marks the option as chosen by the
        // user.
        if (!_trafficAutoChange) _config.SimTrafficChosen = true;
        _config.Save();
        PushTrafficOptions();
        if (value)
        {
            // Turning it on: bring the X-Plane plugin registration back and
            // refresh the traffic models.
            EnsureXPlaneTrafficPlugin(true);
            EnsureTrafficModels();
            RefreshXPlaneModels();
        }
    }

    partial void OnSimTrafficRadiusIndexChanged(int value)
    {
        int nm = TrafficSettings.RadiusAt(value);
        // The config is saved only when the index maps to a different radius, but options are
        // pushed either way.
        if (nm != _config.SimTrafficRadiusNm) { _config.SimTrafficRadiusNm = nm; _config.Save(); }
        PushTrafficOptions();
    }

    partial void OnSimTrafficMaxIndexChanged(int value)
    {
        int m = TrafficSettings.MaxAt(value);
        if (m != _config.SimTrafficMax) { _config.SimTrafficMax = m; _config.Save(); }
        PushTrafficOptions();
    }

    partial void OnOptXPlaneLabelsChanged(bool value)
    {
        _config.SimTrafficXPlaneLabels = value;
        _config.Save();
        ApplyXPlaneLabels(true);
    }

    partial void OnOptAirportLayoutsChanged(bool value)
    {
        // With no traffic session the setting is still stored.
        _traffic?.SetAirportLayoutSharing(value);
        _config.ShareAirportLayouts = value;
        _config.Save();
    }
}
