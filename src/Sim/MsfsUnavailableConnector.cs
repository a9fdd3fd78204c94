using ValdaTec.Localization;

namespace ValdaTec.Sim;

/// <summary>
/// The MSFS choice of a build made without the MSFS SDK (EnableMsfs=false): it says so through
/// Name and Status and never connects.
/// </summary>
public sealed class MsfsUnavailableConnector : ISimConnector
{
    public string Name => Loc.T("msfs.unavailableName");
    public string SimKey => "MSFS";
    public bool IsConnected => false;
    public event Action<SimFrame>? FrameReceived { add { } remove { } }
    public event Action<BurstFrame>? BurstFrameReceived { add { } remove { } }
    public event Action? CrashDetected { add { } remove { } }
    public event Action<string>? Status;

    public Task ConnectAsync(CancellationToken ct)
    {
        Status?.Invoke(Loc.T("msfs.noSdkBuild"));
        return Task.FromException(new NotSupportedException(Loc.T("msfs.notInBuild")));
    }

    public void Disconnect() { }
    public void Dispose() { }
}
