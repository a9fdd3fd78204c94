namespace ValdaTec.Sim;

using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>Common contract for all supported simulators.</summary>
/// <remarks>
/// Controls channel.
/// Optional diagnostics strings.
/// Concrete connectors opt-in via explicit implementation; the default members need no code change.
/// </remarks>
public interface ISimConnector : IDisposable
{
    string Name { get; }
    string SimKey { get; }
    bool IsConnected { get; }

    /// <summary>
    /// Every connector must implement these four events. ControlsReceived and RunFrameReceived
    /// below have empty accessors by default, so handlers added to them are silently dropped unless
    /// a connector implements them.
    /// </summary>
    event Action<SimFrame> FrameReceived;
    event Action<BurstFrame>? BurstFrameReceived;
    event Action CrashDetected;
    event Action<string> Status;

    Task ConnectAsync(CancellationToken ct);
    void Disconnect();

    /// <summary>Optional — control surface telemetry.</summary>
    event Action<ControlsSample> ControlsReceived { add { } remove { } }

    /// <summary>Optional — runway track frames.</summary>
    event Action<RunFrame> RunFrameReceived { add { } remove { } }

    /// <summary>Optional — short human-readable diagnostics for the Diagnostics panel (safe to return null).</summary>
    string? SessionDiagnostics => null;

    /// <summary>Optional airport runway list for OFP reconciliation.</summary>
    Task<SimRunwaysDto?> RequestRunwaysAsync(string icao, CancellationToken ct) => Task.FromResult<SimRunwaysDto?>(null);
}
