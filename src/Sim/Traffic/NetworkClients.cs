namespace ValdaTec.Sim.Traffic;

/// <summary>The pilot client tools of the online flying networks, recognised by process name.</summary>
public static class NetworkClients
{
    private static readonly HashSet<string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        "vPilot", "xPilot", "swiftguistd", "swiftcore", "swiftlauncher", "Altitude", "IvAp", "ivap_ui",
    };

    /// <summary>Whether <paramref name="processName"/> is one of the network tools.</summary>
    public static bool IsNetworkClient(string processName) => Names.Contains(processName);

    /// <summary>The process name of a running network tool, or null.</summary>
    public static string? Running()
    {
        // Enumerating processes can throw as a whole; any such failure reads as no network tool
        // running.
        try
        {
            foreach (var p in System.Diagnostics.Process.GetProcesses())
                using (p)
                {
                    string name;
                    // A process may exit or deny access between listing and reading its name; that
                    // one is skipped, not the scan.
                    try { name = p.ProcessName; }
                    catch { continue; }
                    // Returns the first match in enumeration order, so with several tools running
                    // which one is named is not fixed.
                    if (IsNetworkClient(name)) return name;
                }
        }
        catch { }
        return null;
    }
}
