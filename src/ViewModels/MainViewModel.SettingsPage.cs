using System;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValdaTec.Localization;
using ValdaTec.Scenery;

namespace ValdaTec.ViewModels;

/// <summary>The Settings page's folder choices and traffic model sources.</summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>The X-Plane folder the pilot picked (the view's folder dialog hands its path).</summary>
    [RelayCommand]
    private void PickXPlaneFolder(string? path)
    {
        var root = SceneryTargets.NormalizeXPlaneRoot(path);
        if (root is null)
        {
            XPlaneStatusText = Loc.T("scenery.xplaneBad");
            return;
        }
        _config.XPlaneRootPath = root;
        _config.Save();
        RefreshSimFolders();
        RefreshXPlaneModels();
    }

    /// <summary>A model folder or vPilot .vmr file the pilot added; the search runs again.</summary>
    [RelayCommand]
    private void AddTrafficModelSource(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        var list = path.EndsWith(".vmr", StringComparison.OrdinalIgnoreCase)
            ? _config.SimTrafficVmrFiles : _config.SimTrafficModelFolders;
        if (list.Contains(path)) return;
        list.Add(path);
        _config.Save();
        RescanTrafficModels();
    }

    [RelayCommand]
    private void RemoveTrafficModelSource(string? path)
    {
        if (path is null || !(_config.SimTrafficModelFolders.Remove(path) | _config.SimTrafficVmrFiles.Remove(path))) return;
        _config.Save();
        RescanTrafficModels();
    }

    [RelayCommand]
    private void RescanTrafficModels()
    {
        // A search under way reads the sources it started with; the rows show what is pending.
        if (TrafficModelsBusy) { RefreshTrafficModelRows(); return; }
        _modelsStarted = false;
        EnsureTrafficModels();
    }

    [RelayCommand]
    private void OpenXPlaneCslGuide() => OpenBrowser(XPlaneCslGuideUrl);

    [RelayCommand]
    private void OpenXPlaneCslFolder()
    {
        if (string.IsNullOrEmpty(_xplaneCslDir)) return;
        try
        {
            Process.Start(new ProcessStartInfo(_xplaneCslDir) { UseShellExecute = true });
        }
        catch (Exception)
        {
            LogLine(Loc.T("traffic.xpCslFolderFailed", ("path", _xplaneCslDir)));
        }
    }
}
