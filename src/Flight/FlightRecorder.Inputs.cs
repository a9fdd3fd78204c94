/*
 * Feeds simulator inputs into the flight evaluation and records them so a restarted recorder can
 * rebuild its state by replaying them. Frames, bursts, run frames, control samples, crashes,
 * category answers and runway answers all go through DispatchRecoveryInput. While a handler runs,
 * DispatchRecoveryInput sets the routed clock fields. When capture is on, it snapshots each root
 * input and its child inputs into one group and queues that group once the root finishes. On
 * restore, RestorePriorForStageAsync checks each journalled segment's SHA-256 hash, then replays
 * its entries through ReplaySegment and a RecoveryReplayTree into ReplayStageInput.
 * ReplayStageInput calls the same dispatcher, and the flags it sets keep logs, events and runway
 * queries from running during replay.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ValdaTec.Api;
using ValdaTec.Localization;
using ValdaTec.Sim;

namespace ValdaTec.Flight;

public sealed partial class FlightRecorder : IDisposable
{
    private void OnCrash()
    {
        // Sends the crash through the input router as a payload-free Crash input, so HandleCrash
        // is reached through DispatchRecoveryInput and captured like any other input.
        _inputRouter.Route(new RecoveryInput(RecoveryInputKind.Crash, null, default, 0, 0, null, null));
    }

    private void DispatchRecoveryInput(RecoveryInput input)
    {
        // Saves the routed context so a nested dispatch of a child input can put back the outer
        // input's owner, time, sequence and input in the finally block.
        FlightRecorder savedOwner = _routedClockOwner;
        double savedElapsed = _routedElapsed;
        long savedSequence = _routedSequence;
        RecoveryInput savedInput = _routedInput;
        // A ParentSequence of 0 marks a root input. Only a root clears, opens and finally queues
        // or fails the capture group; child inputs only add to the open group.
        bool isRoot = input.ParentSequence == 0;
        RecoveryInput snapshot = null;

        if (isRoot)
        {
            _routedInputGroup = null;
            _routedInputGroupFailed = false;
            _routedInputGroupError = null;
        }

        // Capture runs only for live input, while recovery has not failed, recording is on, no
        // evidence is complete, and at least one recovery queue exists.
        if (!_replayingInputs && !_recoveryFailed && _recordInputs && _completedEvidence is null
            && (_unconfirmedInputs != null || _recoveryInputs != null))
        {
            try
            {
                if (isRoot)
                    _routedInputGroup = new List<RecoveryInput>();
                // A child that arrives with no open group counts as a capture failure, and so does
                // a group that already holds 4096 entries, which caps a group at 4096. The
                // exception is caught below, so the input is still handled.
                if (_routedInputGroup == null || _routedInputGroup.Count >= 4096)
                    throw new InvalidDataException("Captured input group is invalid or too large");
                snapshot = RecoveryInput.Snapshot(input);
                _routedInputGroup.Add(snapshot);
            }
            catch (Exception ex)
            {
                // Only the first error of the group is kept. The handler below still runs, and the
                // whole group is reported as failed when its root finishes.
                _routedInputGroupFailed = true;
                _routedInputGroupError ??= ex;
            }
        }

        _routedClockOwner = this;
        // Time comes from the input's CapturedUtc, not the current clock, so an input gets the
        // same elapsed value live and on replay. For example, an input captured 90.5 s after
        // _startedUtc routes at 90.5.
        _routedElapsed = (input.CapturedUtc - _startedUtc).TotalSeconds;
        _routedSequence = input.Sequence;
        _routedInput = input;
        try
        {
            // Each kind casts its Value to the type its handler expects. A mismatched payload
            // throws InvalidCastException and an unknown kind throws InvalidDataException; both
            // reach the catch below.
            switch (input.Kind)
            {
                case RecoveryInputKind.Frame:
                    HandleFrame((SimFrame)input.Value);
                    break;
                case RecoveryInputKind.Burst:
                    HandleBurst((BurstFrame)input.Value);
                    break;
                case RecoveryInputKind.Run:
                    HandleRun((RunFrame)input.Value);
                    break;
                case RecoveryInputKind.Controls:
                    HandleControls((ControlsSample)input.Value);
                    break;
                case RecoveryInputKind.Crash:
                    HandleCrash();
                    break;
                case RecoveryInputKind.Category:
                    HandleCategory((RecoveryCategoryInput)input.Value);
                    break;
                case RecoveryInputKind.CategoryFailure:
                    HandleCategoryFailure((RecoveryCategoryFailure)input.Value);
                    break;
                case RecoveryInputKind.Runways:
                    HandleRunways((RecoveryRunwaysInput)input.Value);
                    break;
                default:
                    throw new InvalidDataException("Unknown simulator input");
            }
            // Only Frame inputs move the evidence frame time. A NaN time, or a negative one from
            // an input captured before _startedUtc, leaves it unchanged.
            if (input.Kind == RecoveryInputKind.Frame && double.IsFinite(_routedElapsed) && _routedElapsed >= 0)
                _lastEvidenceFrameTime = _routedElapsed;
        }
        catch (Exception ex)
        {
            // A handler failure also fails the capture group and is then rethrown to the router.
            _routedInputGroupFailed = true;
            _routedInputGroupError ??= ex;
            throw;
        }
        finally
        {
            // The snapshot is completed after the handler, whether the handler returned or threw.
            // An error at this step fails the group without hiding the handler's own exception.
            if (snapshot is not null)
            {
                try
                {
                    RecoveryInput.CompleteSnapshot(snapshot, input);
                }
                catch (Exception ex)
                {
                    _routedInputGroupFailed = true;
                    _routedInputGroupError ??= ex;
                }
            }
            if (isRoot)
            {
                if (_routedInputGroupFailed)
                {
                    // _recoveryFailed stays set, so only the first failed group writes to the
                    // crash log. Every failed group still raises RecoveryStatusChanged.
                    bool firstFailure = !_recoveryFailed;
                    _recoveryFailCause ??= "input_capture_failed";
                    _recoveryFailed = true;
                    if (firstFailure)
                        CrashLog.Write("RecoveryInput", new IOException($"Recovery input group failed at {input.Kind}", _routedInputGroupError));
                    // Listener exceptions are swallowed so the rest of this finally block still
                    // clears the group and restores the routed fields.
                    try
                    {
                        RecoveryStatusChanged?.Invoke();
                    }
                    catch
                    {
                    }
                }
                else if (_routedInputGroup is { Count: > 0 } group)
                {
                    // A group that succeeded and is not empty is queued in the form
                    // RecordableGroup returns.
                    QueueRecoveryInput(RecordableGroup(group), false);
                }
                _routedInputGroup = null;
                _routedInputGroupFailed = false;
                _routedInputGroupError = null;
            }
            // Restoring last lets a parent dispatch continue with its own context after a child
            // returns or throws.
            _routedClockOwner = savedOwner;
            _routedElapsed = savedElapsed;
            _routedSequence = savedSequence;
            _routedInput = savedInput;
        }
    }

    /// <summary>
    /// Tries bounded serialization of the whole group first. If that fails and any input carries
    /// device reads, the filtered empty catch falls through to strip those reads. A failure with no
    /// device reads returns the raw group without change.
    /// </summary>
    private object RecordableGroup(List<RecoveryInput> group)
    {
        try
        {
            return new LandingInputWriter.Serialized(RecoveryInput.SerializeBounded(new { rawGroup = group.ToArray() }));
        }
        catch (Exception) when (group.Any(input => input.DeviceReads is { Count: > 0 }))
        {
        }
        catch (Exception)
        {
            return new { rawGroup = group.ToArray() };
        }

        // The total is counted before the lists are cleared, so the note reports how many reads
        // were dropped.
        int reads = group.Sum(input => input.DeviceReads?.Count ?? 0);
        foreach (RecoveryInput input in group.Where(input => input.DeviceReads is { Count: > 0 }))
        {
            // DeviceReadsDropped keeps the loss visible. ReplayStageInput turns it into
            // RecoveryEvidenceGap.
            input.DeviceReads.Clear();
            input.DeviceReadsDropped = true;
        }
        // Interlocked.Exchange makes the note appear only once for this recorder, even if groups
        // are serialized on several threads.
        if (Interlocked.Exchange(ref _deviceReadsDroppedNoted, 1) == 0)
            CrashLog.Note($"показания пульта не влезли в запись входов ({reads} чтений) — вход записан без них");
        return new { rawGroup = group.ToArray() };
    }

    private void CaptureDeviceSnapshot(DeviceAxesSnapshot snapshot)
    {
        // A device read is attached only while this recorder owns the routed context and the
        // routed input has a DeviceReads list. Reads at any other time are ignored.
        RecoveryInput input = ReferenceEquals(_routedClockOwner, this) ? _routedInput : null;
        if (input?.DeviceReads == null)
            return;
        try
        {
            // At most 8 reads are kept per input. Overflow, or a failed copy, sets
            // DeviceReadCaptureFailed instead of throwing back into the device's read path.
            if (input.DeviceReads.Count >= 8)
                throw new InvalidDataException("Too many device reads for one input");
            input.DeviceReads.Add(RecoveryInput.CopyDevice(snapshot));
        }
        catch
        {
            input.DeviceReadCaptureFailed = true;
        }
    }

    /// <summary>
    /// Test hooks that drive the router's catch-up window directly.
    /// </summary>
    internal void BeginRecoveryRoutingForTest()
    {
        _inputRouter.BeginCatchup(null);
    }

    internal void DispatchLiveInputForTest(RecoveryInput input)
    {
        // Stamps the recorder's current capture id onto a copy of the test input before
        // dispatching it.
        DispatchRecoveryInput(input with { CaptureId = _captureId });
    }

    internal bool FinishRecoveryRoutingForTest(Action<RecoveryInput> replacement, Action drainBoundary = null)
    {
        return _inputRouter.FinishCatchup(replacement, drainBoundary, null, null);
    }

    internal void AbortRecoveryRoutingForTest()
    {
        _inputRouter.AbortCatchup();
    }

    internal void SetDevice(DeviceStick device)
    {
        // The swap runs under _lock, so the handlers, which take the same lock, never see a
        // disposed device.
        lock (_lock)
        {
            _device?.Dispose();
            _device = device;
            // Queues the new configuration as a recovery input before hooking reads, so the record
            // holds the configuration ahead of any reads taken with it.
            QueueRecoveryInput(new { deviceConfig = device.Configuration }, false);
            device.SnapshotRead = CaptureDeviceSnapshot;
        }
    }

    internal static FlightRecorder CreateStage(ApiClient api, SessionStateDto state, ISimConnector connector, string sessionId)
    {
        var recorder = new FlightRecorder(api, 4096, true)
        {
            _sessionId = sessionId,
            _isFree = state.IsFree,
            _bookingId = state.BookingId,
        };
        // Starts capture on the connector right away, so the returned staging recorder is already
        // receiving input.
        recorder.StartCapture(connector, false, state, null, null, null, false, false);
        return recorder;
    }

    private (bool Intact, bool SawInput) ReplaySegment(Func<Action<JsonElement>, bool> visit)
    {
        // Each tree collects parent and child inputs and passes them to ReplayStageInput. A device
        // configuration entry finishes the current tree before rebuilding the device, so earlier
        // inputs are not replayed against the new device.
        var tree = new RecoveryReplayTree(ReplayStageInput, 4096);
        var replay = new RecoveryInputReplay(
            input => tree.Accept(input),
            config =>
            {
                tree.Finish();
                ConfigureStageDevice(config);
            });

        bool intact = visit(entry =>
        {
            if (entry.TryGetProperty("recoveryBreak", out JsonElement boundary))
            {
                // A boundary needs v 1, a parseable Guid id and the reason "restart". A missing
                // property throws from GetProperty, so it is also rejected.
                if (boundary.GetProperty("v").GetInt32() != 1
                    || !Guid.TryParse(boundary.GetProperty("id").GetString(), out _)
                    || boundary.GetProperty("reason").GetString() != "restart")
                    throw new InvalidDataException("Invalid recovery boundary");
                // Pending inputs are flushed and the tree is finished before the break, so inputs
                // from before the gap are fully applied first.
                replay.Flush();
                tree.Finish();
                BreakForRecoveryGap();
                RecoveryEvidenceGap = true;
                // A fresh tree after the break keeps inputs from after the restart from joining
                // parents from before it.
                tree = new RecoveryReplayTree(ReplayStageInput, 4096);
                return;
            }
            replay.Visit(entry);
            // A settle entry is first visited normally, then pending inputs are flushed before the
            // landing settles.
            if (entry.TryGetProperty("settle", out _))
            {
                replay.Flush();
                tree.Finish();
                _landing.Settle();
            }
        });

        // Flushes whatever the last entry left pending, then returns the caller's intact result
        // together with whether any input was replayed.
        replay.Flush();
        tree.Finish();
        return (intact, replay.SawInput);
    }

    private void RestoreInitialSop(LandingInputSegments.SessionContext context)
    {
        // A context with SOP enabled but no snapshot is rejected. With SOP disabled a missing
        // snapshot is fine and no live evaluator is built.
        if (context.SopEnabled && context.SopSnapshot is null)
            throw new InvalidDataException("Missing original SOP settings");
        _sopSnapshot = context.SopSnapshot?.Freeze();
        _sopEnabled = context.SopEnabled;
        _sopSampler = new SopSampler(context.SopSamplesCount);
        _sopLive = _sopEnabled
            ? new SopLiveEvaluator(_sopSnapshot, context.SopAssessment, context.InitialSeq > 0)
            : null;
        if (_sopLive != null)
            _sopLive.Departure = _rules.DepartureRunway;
    }

    private void BreakForRecoveryGap()
    {
        // Resets every stateful evaluator so that nothing measured before a gap is joined to
        // frames after it.
        _phase.BreakForRecoveryGap();
        _rules.BreakForRecoveryGap();
        _detector.BreakForRecoveryGap();
        _teleport.Reset();
        _hold.Reset();
        _sopSampler.BreakForRecoveryGap();
        _sopLive?.BreakForRecoveryGap();
        _landing.BreakSegment("перерыв после перезапуска трекера", Elapsed);
        _rollout.BreakForRecoveryGap();
        // Re-seeds the sim clock at its current value, so the flown time carries across the gap.
        _simClock.Seed(_simClock.Seconds);
        // Clearing the last live frame time keeps the first frame after the gap from being
        // reported as a frame hole in Consume.
        _lastLiveFrameT = null;
    }

    private static double GapObservedAt(double? fromSec, DateTime startedUtc)
    {
        // Takes the larger of fromSec (0 when null) and the seconds since start (never below 0),
        // rounded to milliseconds. For example, fromSec 12.34567 with 10 s elapsed gives 12.346.
        return Math.Round(Math.Max(fromSec.GetValueOrDefault(), Math.Max(0, (DateTime.UtcNow - startedUtc).TotalSeconds)), 3);
    }

    internal async Task RestorePriorForStageAsync(SessionStateDto state, CancellationToken ct = default, int? segmentLimit = null)
    {
        if (!_staging || _sessionId == null || _connector == null || !state.StartedAt.HasValue)
            throw new InvalidOperationException("Incomplete staging context");

        // Waits until the journal for this session and start time is closed before reading its
        // earlier segments.
        string basePath = Path.Combine(FlightBackup.Dir, RecoveryJournal.FileName(_sessionId, state.StartedAt.Value));
        await LandingInputSegments.WaitClosedAsync(basePath, ct);
        IReadOnlyList<LandingInputSegments.Segment> all = LandingInputSegments.ReadPrevious(basePath, _sessionId, state.StartedAt.Value, _connector.SimKey);
        // A null limit compares false on both sides and keeps every segment. With 3 segments, a
        // limit of 0 to 3 is accepted and 4 throws.
        if (segmentLimit < 0 || segmentLimit > all.Count)
            throw new InvalidDataException("Invalid prior segment boundary");
        IReadOnlyList<LandingInputSegments.Segment> previous = segmentLimit.HasValue
            ? all.Take(segmentLimit.Value).ToArray()
            : all;

        // The current session context is built before replay and applied again at the end, so each
        // segment's own context does not outlast the restore.
        var currentContext = new LandingInputSegments.SessionContext(
            state.ArrivalElevationFt,
            state.DepartureIcao,
            state.ArrivalLat,
            state.ArrivalLon,
            state.PlannedCruiseAltFt,
            _simClock.Seconds,
            _blockOff,
            _resumeSeq == 0 || _simClockSeeded,
            null,
            null,
            null,
            false,
            0,
            null,
            null,
            false);

        // Prior segments or a resumed sequence mean part of the flight was not seen live, so the
        // evidence is marked as having a gap.
        if (previous.Count > 0 || _resumeSeq > 0)
            RecoveryEvidenceGap = true;

        bool clockInitialised = false;
        bool restoredMain = false;
        var streams = new List<FileStream>();
        // This flag makes the handlers skip live-only work such as logs, events, debug output and
        // runway queries.
        _replayingInputs = true;
        try
        {
            // Every segment file is opened before any replay begins.
            foreach (LandingInputSegments.Segment segment in previous)
                streams.Add(new FileStream(segment.Path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true));

            for (int i = 0; i < previous.Count; i++)
            {
                LandingInputSegments.Segment segment = previous[i];
                FileStream stream = streams[i];
                ct.ThrowIfCancellationRequested();
                // Convert.ToHexString yields uppercase hex, and the comparison is case-sensitive.
                // A segment whose hash differs stops the whole restore.
                if (Convert.ToHexString(await SHA256.HashDataAsync(stream, ct)) != segment.FileChecksum)
                    throw new InvalidDataException("Prior recovery segment changed");
                if (segment.Context is null)
                    throw new InvalidDataException("Prior recovery segment has no context");

                // Only the first segment seeds the clock, block-off, fuel, phase-resume flags and
                // SOP. Later segments only apply their context.
                if (!clockInitialised)
                {
                    _simClock.Seed(segment.Context.BaseFlownSec);
                    _blockOff = segment.Context.BlockOffAtStart;
                    _simClockSeeded = segment.Context.ClockHasBase;
                    clockInitialised = true;
                    if (!segment.Context.InitialSeq.HasValue)
                        throw new InvalidDataException("Missing initial replay context");
                    _fuel.Seed(new SessionStateDto
                    {
                        NextSeq = segment.Context.InitialSeq,
                        FuelStartKg = segment.Context.FuelStartKg,
                        FuelEndKg = segment.Context.FuelEndKg,
                    });
                    _seedPhaseOnResume = segment.Context.InitialSeq > 0;
                    _seedAfterFlight = segment.Context.ResumedAfterFlight;
                    RestoreInitialSop(segment.Context);
                }

                ApplyRecoveryContext(segment.Context);
                // Cancellation is checked before every entry, not only between segments.
                var (intact, sawInput) = ReplaySegment(visitor => segment.Visit(stream, entry =>
                {
                    ct.ThrowIfCancellationRequested();
                    visitor(entry);
                }));
                if (!intact)
                    throw new InvalidDataException("Prior recovery segment is damaged");
                // restoredMain becomes true if any segment replayed at least one input.
                restoredMain |= sawInput;
                // A recovery break follows every segment, including the last, so each segment's
                // state is closed off before the next.
                BreakForRecoveryGap();
            }

            if (restoredMain)
            {
                // Replay has already run the resumed-phase seeding, so it must not run again on
                // the first live frame.
                _seedPhaseOnResume = false;
            }
            else
            {
                // With no replayed input, fuel and the after-flight flag come from the current
                // server state instead.
                _fuel.Seed(state);
                _seedAfterFlight = ResumedAfterFlight;
            }
        }
        finally
        {
            // The replay flag is cleared and every stream is disposed even when the restore fails.
            // The current context is applied only after success.
            _replayingInputs = false;
            foreach (FileStream stream in streams)
                await stream.DisposeAsync();
        }
        ApplyRecoveryContext(currentContext);
    }

    internal void ReplayStageInput(RecoveryInput input, Action children)
    {
        if (!_staging && !_replayingInputs)
            throw new InvalidOperationException("Not replaying inputs");

        bool readsDevice = input.Kind is RecoveryInputKind.Burst or RecoveryInputKind.Controls;
        // Device reads are only valid on Burst and Controls inputs, and only once
        // ConfigureStageDevice has set up a staged source.
        if (input.DeviceReads is { Count: > 0 } && (!readsDevice || _stagedDeviceSource == null))
            throw new InvalidDataException("Device replay is not configured for this input");

        Action savedChildren = _stagedChildren;
        // Children are kept only for Frame inputs. Consume takes and runs them, so a frame dropped
        // before Consume (a stub, a held frame or stopped capture) never runs its children.
        _stagedChildren = input.Kind == RecoveryInputKind.Frame ? children : null;
        try
        {
            // Reads dropped at record time leave a hole in the evidence, so the gap flag is set
            // before the input is handled.
            if (readsDevice && input.DeviceReadsDropped)
                RecoveryEvidenceGap = true;
            if (readsDevice)
                _stagedDeviceSource?.Begin(input.DeviceReads, input.DeviceReadsDropped);
            DispatchRecoveryInput(input);
            if (readsDevice)
                _stagedDeviceSource?.End();
        }
        finally
        {
            _stagedChildren = savedChildren;
        }
    }

    internal void ConfigureStageDevice(DeviceAxesFile configuration)
    {
        if (!_staging && !_replayingInputs)
            throw new InvalidOperationException("Not replaying inputs");
        // The old device is always discarded. A null configuration leaves replay with no device or
        // staged source.
        _device?.Dispose();
        _device = null;
        _stagedDeviceSource = null;
        if (configuration == null)
            return;

        // A JSON round trip gives an independent copy, so the staged device does not share the
        // recorded configuration object.
        DeviceAxesFile copy = JsonSerializer.Deserialize<DeviceAxesFile>(JsonSerializer.Serialize(configuration))
            ?? throw new InvalidDataException("Invalid device configuration");
        _stagedDeviceSource = new ReplayDeviceAxesSource();
        _device = new DeviceStick(_stagedDeviceSource, copy, msg => _trace.Add(Elapsed, "controls", msg, null, null), null, true);
    }

    private void HandleFrame(SimFrame f)
    {
        // Loader stub frames only refresh _lastFrameUtc and are counted. Only the first stub of a
        // run is traced.
        if (AirborneGate.IsLoaderStub(f))
        {
            lock (_lock)
            {
                _lastFrameUtc = DateTime.UtcNow;
                if (_stubFrames++ == 0)
                    _trace.Add(Elapsed, "sim", "координаты кадра невозможны — кадр не идёт ни в трек, ни в правила", null, f);
            }
            return;
        }

        // Runway queries go to the sim only in live capture.
        if (!_staging && !_replayingInputs)
            AskSimRunways();

        lock (_lock)
        {
            if (_captureStopped)
                return;
            if (_stubFrames > 0)
            {
                // The count of skipped stub frames is reported once, when real coordinates return.
                _trace.Add(Elapsed, "sim", $"координаты восстановились, пропущено кадров: {_stubFrames}", null, f);
                _stubFrames = 0;
            }
            _lastFrameUtc = DateTime.UtcNow;
            double t = Elapsed;
            // The hold may hold back a frame. _latest shows the held frame if one was returned,
            // else the raw one, but only a returned frame is consumed.
            SimFrame held = _hold.Pass(t, f, out string holdNote);
            if (holdNote != null)
                _trace.Add(t, "sim", holdNote, null, f);
            _latest = held ?? f;
            if (held != null)
                Consume(t, held);
            if (!_replayingInputs)
                _debugLog?.Write(t, _phase.Current, f);
        }

        // Listeners are notified outside _lock and only for live input.
        if (!_replayingInputs)
            Updated?.Invoke();
    }

    private void Consume(double t, SimFrame f)
    {
        // The frame is queued with the resume-seed flag while it still holds its value. The flag
        // is cleared further down.
        QueueRecoveryInput(new { frame = f, t, seedResume = _seedPhaseOnResume }, false);

        if (!f.Paused)
        {
            // Fuel counts as airborne when off the ground or at 40 kt or more. For example, a
            // ground roll at 45 kt counts as airborne.
            _fuel.Feed(f.FuelKg, !f.OnGround || f.GroundSpeedKt >= 40, t);
            if (_fuel.TakeAirRise() is { } rise)
                _detector.ForceFuelRiseAir(t, rise.Item1, rise.Item2, _phase.Current);
        }

        // Block-off latches on the first matching frame, and the sim clock runs only from then on.
        if (!_blockOff && IsBlockOff(f))
            _blockOff = true;
        if (_blockOff)
            _simClock.Feed(t, f);
        _teleport.Feed(t, f);

        // The resumed phase is seeded from the first consumed frame only.
        if (_seedPhaseOnResume)
        {
            _seedPhaseOnResume = false;
            if (_phase.SeedResumed(f, t, _seedAfterFlight))
            {
                _trace.Add(t, "phase",
                    (f.OnGround ? "запись продолжена на земле после посадки" : "запись продолжена в воздухе")
                    + $" — стадия взята по борту: {_phase.Current}. "
                    + "Проверки пропущенных стадий сняты, а не провалены", null, f);
            }
        }

        _phase.Update(f, t);
        _weights.Feed(t, _phase.Current, f);

        if (_staging || _replayingInputs)
        {
            // In staging or replay no category request is sent. A frame with a type or title only
            // marks the category as asked.
            if (!_categoryAsked && (!string.IsNullOrWhiteSpace(f.AircraftIcaoType) || !string.IsNullOrWhiteSpace(f.AircraftTitle)))
                _categoryAsked = true;
            Action children = _stagedChildren;
            _stagedChildren = null;
            children?.Invoke();
        }
        else
        {
            EnsureAircraftCategory(f, t);
        }

        // A pause of at least FrameHoleSec between consumed frames disarms pending checks but does
        // not start a new segment.
        if (_lastLiveFrameT is double lastT && t - lastT >= FrameHoleSec)
        {
            _rules.NoteFrameHole(lastT, t);
            _trace.Add(t, "sim",
                $"кадров не было {Math.Round(t - lastT)} с — запись та же, разрыва нет; "
                + "взведённые проверки сброшены, стадии и ворота на месте", null, f);
        }
        _lastLiveFrameT = t;

        _rules.Feed(_phase.Current, f, t);
        RollSample roll = RollSample.From(t, f);
        // Roll samples are queued only while the landing asks for recovery frames.
        if (_landing.NeedsRecoveryFrame)
            QueueRecoveryInput(new { roll, spoilersArmed = f.SpoilersArmed }, false);
        _landing.FeedFrame(roll);
        _altProfile.Add(t, f.AltitudeMslFt);
        NoteRotorcraft(t, f);
        _sampler.Feed(t, f);

        if (_sopEnabled)
        {
            double?[] values = _sopSampler.Feed(t, _phase.Current, f, _rules.ArrivalElevationFt);
            if (values != null && _sopLive != null)
            {
                // SOP values count as live when airborne, or after touchdown until the runway is
                // vacated, or up to StaleFrameSec after vacating.
                bool live = !f.OnGround
                    || (_runway.HasTouchdown
                        && (!_runway.Vacated
                            || (_runway.VacatedAt is double vacatedAt && t - vacatedAt <= StaleFrameSec)));
                _sopLive.Feed(values, live, f.Lat, f.Lon);
            }
            // Reaching the SOP sample cap marks the live evaluation incomplete. The log line is
            // shown once and only live.
            if (_sopSampler.TotalSaved >= SopSampler.Cap)
            {
                _sopLive?.MarkIncomplete();
                if (!_sopLimitReported)
                {
                    _sopLimitReported = true;
                    if (!_replayingInputs)
                        Log?.Invoke(Loc.T("sop.captureLimit"));
                }
            }
        }

        _detector.Feed(t, _phase.Current, f);
        _detector.NoteRunway(_runway);
    }

    private void NoteRotorcraft(double t, SimFrame f)
    {
        // Traces rotorcraft telemetry only once per recorder.
        if (_rotorNoted || !f.IsRotorcraft)
            return;
        _rotorNoted = true;
        _trace.Add(t, "sim",
            $"винтокрылый по телеметрии: engType={f.EngineTypeCode} "
            + $"skids={(f.IsGearSkids == true ? 1 : 0)} "
            + $"rotorPct={Math.Round(f.RotorRpmPct.GetValueOrDefault())} "
            + $"rotorRpm={Math.Round(f.RotorRpm.GetValueOrDefault())} "
            + $"torquePct={Math.Round(f.RotorTorquePct.GetValueOrDefault())} "
            + $"coll={Math.Round(f.CollectivePct.GetValueOrDefault())}", null, f);
    }

    private void OnTeleport(double t, double km)
    {
        // The detector is always told. The user log is skipped during replay.
        _detector.ForceTeleport(t, km);
        if (_replayingInputs)
            return;
        Phase phase = _phase.Current;
        // km at or above TeleportFlightKm counts as a flight. Smaller moves in the InitialApproach
        // or Approach phase count as a glideslope move; any other move is a nudge.
        string key = km >= TeleportFlightKm
            ? "rec.teleport.flight"
            : phase is Phase.InitialApproach or Phase.Approach
                ? "rec.teleport.glideslope"
                : "rec.teleport.nudge";
        // Distances of 100 km or more use N0 and smaller ones use up to one decimal. For example,
        // 2.0 shows as "2".
        Log?.Invoke(Loc.T(key, ("km", km.ToString(km >= 100 ? "N0" : "0.#", Loc.Culture))));
    }

    private void OnMoved(double fromT, string why)
    {
        // A move ends the current landing segment at fromT, and the rules are told the move time.
        _landing.BreakSegment("перенос борта по основному кадру: " + why, fromT);
        _rules.NoteTeleport(fromT, why);
    }

    private void HandleBurst(BurstFrame b)
    {
        lock (_lock)
        {
            if (_captureStopped)
                return;
            // Position, ground speed, touchdown values and slew come from the last main frame and
            // fall back to 0 or false when there is none.
            SimFrame latest = _latest;
            var sample = new BurstSample
            {
                T = Elapsed,
                AglFt = b.AltitudeAglFt,
                VsFpm = b.VerticalSpeedFpm,
                G = b.GForce,
                PitchDeg = b.PitchDeg,
                BankDeg = b.BankDeg,
                IasKt = b.IasKt,
                OnGround = b.OnGround,
                VsWorldFpm = b.VsWorldFpm,
                Contacts = b.Contacts,
                WindFromDeg = b.WindFromDeg,
                WindSpeedKt = b.WindSpeedKt,
                FrameLat = b.LatDeg,
                FrameLon = b.LonDeg,
                HdgTrueDeg = b.HeadingTrueDeg,
                BankSignedDeg = b.BankSignedDeg,
                Controls = _device == null ? b.Controls : _device.Fill(Elapsed, b.Controls),
                Lat = latest?.Lat ?? 0,
                Lon = latest?.Lon ?? 0,
                GsKt = latest?.GroundSpeedKt ?? 0,
                TdFpmAuth = latest?.TouchdownFpm ?? 0,
                TdPitchAuth = latest?.TouchdownPitchDeg ?? 0,
                TdBankAuth = latest?.TouchdownBankDeg ?? 0,
                SimT = b.SimTimeSec,
                Suspended = b.Suspended,
                ExternalPose = b.ExternalPose,
                PauseFlags = b.PauseFlags,
                Slew = latest?.Slew ?? false,
                Segment = b.Segment,
                SegmentReason = b.SegmentReason,
                SegmentMoved = b.SegmentMoved,
                SegmentRelocated = b.SegmentRelocated,
                FreezeMask = b.FreezeMask,
            };
            // The sample is queued before the landing receives it.
            QueueRecoveryInput(new { burst = sample, spoilersArmed = latest?.SpoilersArmed }, false);
            _landing.Feed(sample);
        }
    }

    private void HandleRun(RunFrame f)
    {
        lock (_lock)
        {
            if (_captureStopped)
                return;
            SimFrame latest = _latest;
            // Run frames are ignored for helicopters, detected by engine kind, by telemetry or by
            // category, and while the last frame is paused.
            if (f.EngineKind == RunEngineKind.Helicopter
                || latest?.IsRotorcraft == true
                || ReferenceEquals(_rules.Category, AircraftCategories.Helicopter))
                return;
            if (latest?.Paused == true)
                return;
            double t = Elapsed;
            QueueRecoveryInput(new { run = f, t }, false);
            _rollout.Feed(t, f);
        }
    }

    private void HandleControls(ControlsSample s)
    {
        lock (_lock)
        {
            if (_captureStopped)
                return;
            SimFrame latest = _latest;
            // The device is told the input is active only when a frame exists, the sim is not
            // paused and the autopilot master is off.
            _device?.Feed(Elapsed, s, latest != null && !latest.Paused && !latest.ApMaster);
        }
    }

    private void HandleCrash()
    {
        lock (_lock)
        {
            if (_captureStopped)
                return;
            // Only the first crash is recorded. Later crashes return before queuing anything.
            if (_crashed)
                return;
            QueueRecoveryInput(new { crash = true }, false);
            _crashed = true;
            _rules.ForceViolation("crash");
            _detector.ForceCrash(Elapsed);
        }

        // The user log and CrashDetected run outside _lock and only for live input.
        if (!_replayingInputs)
        {
            Log?.Invoke(Loc.T("err.crash"));
            CrashDetected?.Invoke();
        }
    }
}
