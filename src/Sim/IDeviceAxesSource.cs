using ValdaTec.Hardware;

namespace ValdaTec.Sim;

/// <summary>One enabled device axis in a controls capture, as sampled (key = <c>VID:PID:U|R</c> hex).</summary>
public sealed record DeviceAxis(string Key, string Device, string DeviceName, char Axis);

/// <summary>
/// The enabled device axes and their current readings (normalised -1..+1, indexed parallel to
/// <see cref="Axes"/>, NaN = currently unreadable).
/// </summary>
[System.Text.Json.Serialization.JsonConverter(typeof(DeviceAxesSnapshotJson))]
public sealed record DeviceAxesSnapshot(IReadOnlyList<DeviceAxis> Axes, double[] Values)
{
    /// <summary>
    /// Shared instance with zero axes and zero values, so the parallel indexing between Axes and
    /// Values still holds.
    /// </summary>
    public static readonly DeviceAxesSnapshot Empty = new([], []);
}

/// <summary>Source of device-axis readings for the controls recorder.</summary>
public interface IDeviceAxesSource : IDisposable
{
    /// <summary>
    /// Values must line up index-for-index with Axes; an unreadable axis reads NaN instead of being
    /// left out.
    /// </summary>
    DeviceAxesSnapshot Read();

    /// <summary>Keys of no-response (likely ghost) axes the source has quarantined.</summary>
    IReadOnlyCollection<string> Quarantined => [];
}
