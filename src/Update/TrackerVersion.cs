using System.Reflection;

namespace ValdaTec.Update;

/// <summary>The program's own version, sent with every API call and named in updates and logs.</summary>
public static class TrackerVersion
{
    public static Version Current { get; } =
        typeof(TrackerVersion).Assembly.GetName().Version ?? new Version(0, 0, 0);

    /// <summary>The informational version when the build sets one (without a "+commit" suffix), else Current.</summary>
    public static string CurrentString { get; } =
        typeof(TrackerVersion).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] is { Length: > 0 } v ? v : Current.ToString(3);
}
