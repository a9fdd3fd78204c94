using ValdaTec.Msfs;
using ValdaTec.Sim.Traffic;

namespace ValdaTec.Overlay.InSim;

/// <summary>Puts the plate add-ons into every MSFS Community folder and X-Plane root found.</summary>
public static class LandingPlateInstaller
{
    /// <summary>
    /// Installs or updates the MSFS panel package and the X-Plane plugin; "" when everything that
    /// was found took them, else a note of what didn't and why (the add-on files may be missing
    /// from this build, then nothing is installed).
    /// </summary>
    public static string EnsureAll(string? communityPath)
    {
        var notes = new List<string>();
        var communities = CommunityLocator.Detect().Select(i => i.CommunityPath).ToList();
        if (CommunityLocator.NormalizeManualPath(communityPath) is { } manual) communities.Add(manual);
        communities = communities.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (communities.Count > 0 && !PlateAddons.MsfsBundled())
            notes.Add("пакета панели MSFS нет в сборке трекера");
        else
            foreach (var community in communities)
                if (PlateAddons.EnsureMsfs(community) is { Outcome: PlateAddons.Outcome.Failed } r)
                    notes.Add($"{community}: {r.Error}");

        var roots = XPlaneTrafficPlugin.Roots(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), null);
        if (roots.Count > 0 && !PlateAddons.XPlaneBundled())
            notes.Add("плагина плашки X-Plane нет в сборке трекера");
        else
            foreach (var root in roots)
                if (PlateAddons.EnsureXPlane(root) is { Outcome: PlateAddons.Outcome.Failed } r)
                    notes.Add($"{root}: {r.Error}");
        return string.Join("; ", notes);
    }
}
