/*
 * Loads the screenshot dialog for one flight, pushes pending screenshot uploads, and builds the
 * result-screen score bars. A load first resets all dialog state. It then reads the flight's local
 * data on a worker thread and decodes thumbnails one at a time. After that it asks the server for
 * session status and, for an accepted result, its photo count. The retry pass walks flights with
 * pending uploads, skipping those in _screenshotBlocked, and may reload the dialog after an
 * upload. Both methods capture the API key and store before awaiting, and later compare them so
 * they can stop when the account or store changes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using ValdaTec.Api;
using ValdaTec.Localization;
using ValdaTec.Photos;

namespace ValdaTec.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>Fills the screenshot dialog for the chosen flight: the local shots first,
    /// then what the server knows about the flight. A newer load, a closed dialog or a
    /// different flight makes every later step a no-op.</summary>
    private async Task LoadScreenshotFlightAsync()
    {
        // Each call takes a fresh generation number; Stale and the finally block compare against
        // it, so an older load that resumes after a newer one began stops without touching shared
        // state.
        int generation = ++_screenshotLoadGeneration;
        ScreenshotLoading = true;
        _screenshotUploadFailed = false;
        _screenshotUploaded = false;
        // The upload and close texts depend on the two flags just cleared, so their change notices
        // are raised by hand.
        OnPropertyChanged(nameof(ScreenshotUploadText));
        OnPropertyChanged(nameof(ScreenshotCloseText));
        _screenshotBatchLocked = false;
        OnPropertyChanged(nameof(ScreenshotCanEdit));
        _screenshotReady = false;
        ScreenshotCanUpload = false;
        ScreenshotServerCount = null;
        ScreenshotLocalCount = 0;
        ScreenshotSelectedCount = 0;
        ScreenshotHasResult = false;
        _screenshotResultKind = null;
        _screenshotResultId = null;
        // With no store, the status depends on the screenshots root: a null or blank root gives
        // saveFailed, any other gives identify.
        if (_screenshotStore == null)
        {
            SetScreenshotStatus(string.IsNullOrWhiteSpace(_screenshotsRoot) ? "photos.saveFailed" : "photos.identify");
            ScreenshotLoading = false;
            return;
        }
        var flight = ScreenshotFlight;
        if (flight == null)
        {
            // Each choice owns a decoded bitmap, so it is disposed before the list is cleared.
            foreach (var choice in ScreenshotChoices)
            {
                choice.Dispose();
            }
            ScreenshotChoices.Clear();
            ScreenshotCanUpload = false;
            SetScreenshotStatus("photos.empty");
            ScreenshotLoading = false;
            return;
        }
        // Captured before any await so later checks can tell whether the account or store changed
        // in the meantime.
        string apiKey = _config.ApiKey;
        var store = _screenshotStore;
        ScreenshotCanUpload = false;
        SetScreenshotStatus("photos.loading");
        foreach (var choice in ScreenshotChoices)
        {
            choice.Dispose();
        }
        ScreenshotChoices.Clear();

        // True once a newer load began, the dialog closed, or another flight was picked; it is
        // checked after every await.
        bool Stale() => generation != _screenshotLoadGeneration || !ShowScreenshotDialog
                        || ScreenshotFlight?.Id != flight.Id;

        try
        {
            try
            {
                // The tuple holds the batch, any saved draft selection, the shot ids and a capture
                // time, read off the UI thread.
                var (batch, savedSelection, ids, takenAt) =
                    await Task.Run(() => ReadScreenshotFlight(store, flight.Id));
                if (Stale()) return;
                ApplyScreenshotBatchState(batch);
                foreach (var id in ids)
                {
                    string path = store.OriginalPath(flight.Id, id);
                    var thumbnail = await Task.Run(() => ScreenshotChoice.DecodeThumbnail(path));
                    if (Stale())
                    {
                        // No choice will own this freshly decoded bitmap, so it is freed here.
                        thumbnail.Image.Dispose();
                        return;
                    }
                    // A batch, when present, decides selection; without one the saved draft is
                    // used, and with neither the shot starts unselected. Only ids in the batch's
                    // uploaded set are locked.
                    bool selected = batch != null ? batch.Selected.Contains(id) : savedSelection?.Contains(id) ?? false;
                    bool locked = batch != null && batch.Uploaded.Contains(id);
                    ScreenshotChoices.Add(new ScreenshotChoice(id, thumbnail, selected, locked,
                        () => !Stale() && CanSelectScreenshot(), SaveScreenshotDraft));
                    ScreenshotLocalCount = ScreenshotChoices.Count;
                    UpdateScreenshotCount();
                }

                var status = await _api.GetPhotoSessionStatusAsync(flight.Id);
                // Besides staleness, a sign-out or changed API key drops the answer, since it was
                // fetched for the old account.
                if (Stale() || !IsAuthorized || apiKey != _config.ApiKey) return;
                _screenshotResultKind = status.ResultKind;
                _screenshotResultId = status.ResultId;
                // The label is rebuilt only when the server gave a route part or number and a
                // capture time exists. Example: a free flight from EGLL with no arrival gives the
                // time, the localised free-flight text and "EGLL → —"; blank parts are left out of
                // the join.
                if ((status.DepartureIcao != null || status.ArrivalIcao != null || status.FlightNumber != null)
                    && takenAt is { } at)
                {
                    string number = status.IsFree == true ? Loc.T("photos.freeFlight") : status.FlightNumber;
                    string route = (status.DepartureIcao ?? "—") + " → " + (status.ArrivalIcao ?? "—");
                    flight.Label = string.Join(" · ",
                        new[] { at.ToString("G"), number, route }.Where(x => !string.IsNullOrWhiteSpace(x)));
                }
                // A result counts only when accepted, its id parses as a Guid and its kind is free
                // or pirep.
                ScreenshotHasResult = status.Accepted && Guid.TryParse(status.ResultId, out _)
                                      && status.ResultKind is "free" or "pirep";
                _screenshotReady = status.Accepted && status.UploadEnabled;
                UpdateScreenshotCount();
                SetScreenshotStatus(_screenshotUploaded ? "photos.uploaded"
                    : _screenshotReady ? "photos.ready" : "photos.notReady");
                if (ScreenshotHasResult)
                {
                    // The server photo count is fetched only for a valid result and is also
                    // written into the history counts.
                    var photos = await _api.GetHistoryPhotosAsync(
                        new TrackerHistoryFlight { Id = status.ResultId, Kind = status.ResultKind });
                    if (Stale() || !IsAuthorized || apiKey != _config.ApiKey) return;
                    ScreenshotServerCount = photos.Count;
                    UpdateHistoryPhotoCount(status.ResultKind, status.ResultId, photos.Count);
                }
            }
            catch
            {
                // A stale load leaves the status alone, because the newer load owns it.
                if (!Stale())
                {
                    _screenshotReady = false;
                    ScreenshotCanUpload = false;
                    SetScreenshotStatus("photos.loadFailed");
                }
            }
        }
        finally
        {
            // Only the current load clears the spinner, so an older load finishing late does not
            // hide the newer one's.
            if (generation == _screenshotLoadGeneration)
            {
                ScreenshotLoading = false;
            }
        }
    }

    /// <summary>Sends the shots still waiting for upload. A flight the server refuses for
    /// good is blocked for the rest of the session; a passing failure is tried again later.</summary>
    private async Task RetryScreenshotUploadsAsync()
    {
        // The flag keeps a second pass from starting while one is running; nothing runs while
        // signed out.
        if (_screenshotRetrying || !IsAuthorized) return;
        if (_screenshotStore == null || _screenshotUploader == null)
        {
            // Without a store or uploader, auth is re-validated, throttled by the last ask time;
            // the flag is held across that await.
            if (!ShouldAskScreenshotOwner(_screenshotsRoot, _ownerAskedUtc, DateTime.UtcNow)) return;
            _ownerAskedUtc = DateTime.UtcNow;
            _screenshotRetrying = true;
            try
            {
                await ValidateAuthAsync();
            }
            finally
            {
                _screenshotRetrying = false;
            }
            return;
        }
        var store = _screenshotStore;
        var uploader = _screenshotUploader;
        string apiKey = _config.ApiKey;
        _screenshotRetrying = true;
        try
        {
            try
            {
                // Copied so the worker thread reads a snapshot while the UI thread may add to the
                // original.
                var blocked = _screenshotBlocked.ToHashSet();
                var pending = await Task.Run(() => PendingScreenshotUploads(store, blocked));
                foreach (var flightId in pending)
                {
                    // A changed key or store ends the pass; the remaining flights are left for a
                    // later pass.
                    if (apiKey != _config.ApiKey || !ReferenceEquals(store, _screenshotStore)) break;
                    try
                    {
                        await uploader.UploadAsync(flightId);
                        // Reloads only when the open dialog shows this same flight, nothing is
                        // busy, and account and store are unchanged.
                        if (!ScreenshotBusy && ShowScreenshotDialog && ScreenshotFlight?.Id == flightId
                            && apiKey == _config.ApiKey && ReferenceEquals(store, _screenshotStore) && IsAuthorized)
                        {
                            await LoadScreenshotFlightAsync();
                        }
                    }
                    catch (ApiException ex) when (!ApiFailure.IsTransient(ex) && ex.StatusCode != 404)
                    {
                        // Only non-transient errors other than 404 block a flight; transient
                        // errors, 404 and any other exception are swallowed so the remaining
                        // flights still run.
                        _screenshotBlocked.Add(flightId);
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex) when (IsScreenshotReadFailure(ex))
            {
                // Failures outside the per-flight loop show loadFailed only when
                // IsScreenshotReadFailure accepts them; others propagate after the flag is
                // cleared.
                SetScreenshotStatus("photos.loadFailed");
            }
        }
        finally
        {
            _screenshotRetrying = false;
        }
    }

    private enum DiscardTarget
    {
        None = 0,
        Finished = 1,
        Unfiled = 2,
        Hanging = 3,
        Pending = 4,
    }

    internal enum XPlaneCslState
    {
        None = 0,
        Missing = 1,
        Found = 2,
    }
}

/// <summary>One result-screen score bar: floored at a 4pt stub, tipped with its date.</summary>
public sealed class ScoreBar
{
    public double Height { get; init; }
    public bool IsLow { get; init; }
    public string Tip { get; init; } = "";

    public static ScoreBar From(RecentScoreDto s)
    {
        // Clamping keeps the bar within the chart and non-negative for out-of-range scores.
        int score = Math.Clamp(s.Score, 0, 100);
        // Height scales the score to the chart height, floored at 4: a score of 0 gives
        // Math.Max(4, 0) = 4, a visible stub.
        double height = Math.Max(4, Math.Round(score / 100.0 * MainViewModel.ScoreChartHeight));
        // The date is shown in local time using the localisation culture.
        string date = s.At.ToLocalTime().ToString("d MMM", Loc.Culture);
        // The grade appears in the tip only when it is non-empty.
        string tip = string.IsNullOrEmpty(s.Grade)
            ? Loc.T("stats.barTip", ("date", date), ("score", score))
            : Loc.T("stats.barTipGrade", ("date", date), ("score", score), ("grade", s.Grade));
        // IsLow compares the clamped score, so a raw score above 100 counts as 100.
        return new ScoreBar { Height = height, IsLow = score < MainViewModel.LowScore, Tip = tip };
    }
}
