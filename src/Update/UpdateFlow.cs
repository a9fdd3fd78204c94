using ValdaTec.Localization;

namespace ValdaTec.Update;

/// <summary>
/// The result of one check against the version on disk and the release the host offers:
/// <para>
/// * <see cref="Error"/> only — nothing to install; the check found no release or failed.
/// </para>
/// <para>
/// * <see cref="Manifest"/> with no <see cref="AppliedOnDisk"/> — the flow owns the
///   download → install → restart chain.
/// </para>
/// <para>
/// * <see cref="AppliedOnDisk"/> — the on-disk build already carries that version: restart into it.
/// </para>
/// </summary>
internal readonly record struct UpdateCheck(
    UpdateManifest? Manifest,
    string? AppliedOnDisk,
    string? Error);

/// <summary>What installing one pending release came to.</summary>
internal readonly record struct UpdateInstall(bool Ok, string Error);

/// <summary>
/// The pending → downloading → downloaded → restart chain. It waits for the sim or a flight to
/// end before installing. One pass at a time; <see cref="NudgeAsync"/> never re-checks the host.
/// </summary>
internal sealed class UpdateFlow
{
    internal enum Phase { Idle, Pending, Applied, Exiting }
    private readonly Func<Task<UpdateCheck>> _check;
    private readonly Func<UpdateManifest, Task<UpdateInstall>> _downloadAndApply;
    private readonly Func<UpdateBlock> _blocked;
    private readonly Action _launchNew;
    private readonly Func<Task> _stopAndExit;
    private readonly Func<string, string, string?, Task> _report;
    private readonly Action<string> _setStatus;
    private readonly Action<string> _setTransientStatus;
    private readonly Action<string> _log;
    private readonly Action<string, Exception> _crash;
    private readonly HashSet<string> _reportedDownloaded = new(StringComparer.Ordinal);
    private int _busy;
    private volatile Phase _phase;
    private UpdateManifest? _pending;
    private string? _applied;
    private bool _restartFailed;

    /// <summary>
    /// The flow takes everything it needs as delegates:
    /// <list type="bullet">
    /// <item><description><paramref name="check"/> resolves what is on disk and what the host offers.</description></item>
    /// <item><description><paramref name="downloadAndApply"/> fetches the package and swaps the files in.</description></item>
    /// <item><description><paramref name="blocked"/> names what blocks a restart right now.</description></item>
    /// <item><description><paramref name="launchNew"/> starts the process for the version on
    ///   disk; <paramref name="stopAndExit"/> then stops the current one.</description></item>
    /// <item><description><paramref name="report"/> sends the <c>DOWNLOADED</c>/<c>FAILED</c> line.</description></item>
    /// </list>
    /// </summary>
    public UpdateFlow(
        Func<Task<UpdateCheck>> check,
        Func<UpdateManifest, Task<UpdateInstall>> downloadAndApply,
        Func<UpdateBlock> blocked,
        Action launchNew,
        Func<Task> stopAndExit,
        Func<string, string, string?, Task> report,
        Action<string> setStatus,
        Action<string> setTransientStatus,
        Action<string> log,
        Action<string, Exception> crash)
    {
        _check = check;
        _downloadAndApply = downloadAndApply;
        _blocked = blocked;
        _launchNew = launchNew;
        _stopAndExit = stopAndExit;
        _report = report;
        _setStatus = setStatus;
        _setTransientStatus = setTransientStatus;
        _log = log;
        _crash = crash;
    }

    internal Phase State => _phase;

    public bool IsBusy => Volatile.Read(ref _busy) != 0;

    /// <summary>A pending or unrestarted release is waiting on a blocker to clear.</summary>
    public bool HasDeferredWork =>
        _phase == Phase.Pending || (_phase == Phase.Applied && !_restartFailed);

    /// <summary>A regular pass: checks the host when idle and advances whatever it finds.</summary>
    public Task TickAsync() => RunAsync(button: false, mayCheck: true);

    /// <summary>
    /// One nudge per blocker ending. Advances a held release; never hits the host again.
    /// </summary>
    public Task NudgeAsync() => HasDeferredWork && !IsBusy
        ? RunAsync(button: false, mayCheck: false)
        : Task.CompletedTask;

    /// <summary>The status bar's button: re-checks on demand and advances whatever it finds.</summary>
    public Task CheckNowAsync() => RunAsync(button: true, mayCheck: true);

    private async Task RunAsync(bool button, bool mayCheck)
    {
        // Only one pass runs at a time; a tick, nudge or button press arriving mid-pass returns at
        // once instead of queueing.
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
        {
            return;
        }
        var release = true;
        try
        {
            if (_phase == Phase.Exiting)
            {
                // Once exiting, the busy flag stays set so no later pass can start anything while
                // the process shuts down.
                release = false;
                return;
            }

            if (_phase == Phase.Idle)
            {
                // A nudge never checks the host, so with nothing held it does nothing.
                if (!mayCheck)
                {
                    return;
                }
                if (button)
                {
                    _setStatus(Loc.T("update.checkingNow"));
                }
                var check = await _check();
                // A version already applied on disk wins over any offered manifest, so the flow
                // goes straight to restarting.
                if (check.AppliedOnDisk is { } applied)
                {
                    _applied = applied;
                    _phase = Phase.Applied;
                }
                else if (check.Manifest is { } manifest)
                {
                    _pending = manifest;
                    _phase = Phase.Pending;
                    _log(Loc.T("update.available",
                        ("version", manifest.Version), ("current", TrackerVersion.CurrentString)));
                }
                else
                {
                    // Regular ticks stay quiet when nothing is found; only the button reports up
                    // to date or the check error.
                    if (button)
                    {
                        _setTransientStatus(string.IsNullOrEmpty(check.Error)
                            ? Loc.T("update.upToDate", ("version", TrackerVersion.CurrentString))
                            : Loc.T("update.checkFailed", ("message", check.Error)));
                    }
                    return;
                }
            }

            if (_phase == Phase.Pending && _pending is { } pending)
            {
                var blocker = _blocked();
                // A blocker leaves the release pending without downloading; a later nudge or tick
                // retries from here.
                if (blocker != UpdateBlock.None)
                {
                    _setStatus(blocker == UpdateBlock.Sim
                        ? Loc.T("update.readyAfterSim", ("version", pending.Version))
                        : Loc.T("update.readyAfterFlight", ("version", pending.Version)));
                    return;
                }

                _setStatus(Loc.T("update.downloading", ("version", pending.Version)));
                UpdateInstall install;
                try
                {
                    install = await _downloadAndApply(pending);
                }
                catch (Exception e)
                {
                    // A throwing install is treated like a failed one, so the release is reported
                    // and dropped rather than left pending.
                    install = new UpdateInstall(false, e.Message);
                }
                if (!install.Ok)
                {
                    await _report("FAILED", pending.Version, install.Error);
                    // After a failure the flow returns to idle, so the next tick checks the host
                    // again.
                    _pending = null;
                    _phase = Phase.Idle;
                    _setStatus("");
                    return;
                }

                // Each version's download is reported only once.
                if (_reportedDownloaded.Add(pending.Version))
                {
                    await _report("DOWNLOADED", pending.Version, null);
                }
                _pending = null;
                _applied = pending.Version;
                _phase = Phase.Applied;
                // A blocker may have started during the download; the files are already swapped,
                // so only the restart waits.
                if (_blocked() != UpdateBlock.None)
                {
                    _log(Loc.T("update.restartPostponed"));
                    _setStatus(Loc.T("update.readyAfterRestart", ("version", pending.Version)));
                    return;
                }
            }

            if (_phase == Phase.Applied && _applied is { } next)
            {
                // Either something started while this pass was awaiting the host...
                if (_blocked() != UpdateBlock.None)
                {
                    _setStatus(Loc.T("update.readyAfterRestart", ("version", next)));
                    return;
                }
                // ...or the restart already failed once this launch. Only the button retries it.
                if (_restartFailed && !button)
                {
                    _setStatus(Loc.T("update.readyAfterRestart", ("version", next)));
                    return;
                }
                // On success the busy flag stays set, because the process is exiting.
                if (await RestartAsync(next))
                {
                    release = false;
                }
            }
        }
        finally
        {
            if (release)
            {
                Volatile.Write(ref _busy, 0);
            }
        }
    }

    /// <summary>
    /// False when the new process failed to start: the version stays on disk for the next
    /// launch and the failure is reported.
    /// </summary>
    private async Task<bool> RestartAsync(string version)
    {
        _setStatus(Loc.T("update.restarting"));
        try
        {
            _launchNew();
        }
        catch (Exception e)
        {
            // This flag keeps later ticks and nudges from retrying the launch; only the button
            // tries again.
            _restartFailed = true;
            _crash("UpdateRestart", e);
            _log(Loc.T("update.restartFailed", ("message", e.Message)));
            _setStatus(Loc.T("update.readyAfterRestart", ("version", version)));
            await _report("FAILED", version, "restart: " + e.Message);
            return false;
        }
        // A restart that succeeds after an earlier failure clears the flag before exiting.
        _restartFailed = false;
        _phase = Phase.Exiting;
        await _stopAndExit();
        return true;
    }
}
