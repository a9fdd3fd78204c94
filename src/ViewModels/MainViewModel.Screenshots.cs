/*
 * Manages the view model's flight-photo workflow and its pending-flight list. Pending flights come
 * in through ApplyPending and are filed or discarded one at a time; each row's IsBusy flag blocks
 * repeat clicks while a request is running. Photos live in a ScreenshotStore per account, kept
 * under the screenshots root and created only once an owner id is known, with a ScreenshotUploader
 * beside it. Switching owners goes through ResetScreenshotsForUnlink, which clears all per-account
 * state first. The current-flight photo count is cached against the store instance and session, so
 * each one must invalidate or update that cache when it captures, files or switches stores.
 */
using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValdaTec.Api;
using ValdaTec.Config;
using ValdaTec.Flight;
using ValdaTec.Localization;
using ValdaTec.Update;

namespace ValdaTec.ViewModels;

public partial class MainViewModel : ObservableObject
{
	/// <summary>
	/// Rebuilds the list from scratch, leaving out the flight whose id matches the recorder's
	/// current session so the flight still being recorded is not offered for filing.
	/// </summary>
	internal void ApplyPending(IEnumerable<UnfiledFlightDto> flights)
	{
		var held = _auto?.Recorder?.SessionId;
		PendingFlights.Clear();
		foreach (var d in flights.Where(f => f.Id != held))
		{
			PendingFlights.Add(d);
		}

		OnPendingChanged();
	}

	[RelayCommand]
	private async Task FilePending(UnfiledFlightDto? flight)
	{
		// IsBusy stops a second click from filing the same flight while the first request is still
		// running.
		if (flight is null || flight.IsBusy || !IsAuthorized)
		{
			return;
		}

		flight.IsBusy = true;
		flight.ErrorText = "";
		try
		{
			await _api.FileUnfiledFlightAsync(flight.Id);
			PendingFlights.Remove(flight);
			OnPendingChanged();
			LogLine(Loc.T("pending.filed",
				("flight", flight.TitleText), ("route", flight.RouteText)
			));
		}
		catch (ApiException ex) when (ex.StatusCode is 400 or 404)
		{
			PendingFlights.Remove(flight);
			OnPendingChanged();
			LogLine(Loc.T("pending.gone", ("flight", flight.TitleText), ("message", ex.Message)));
		}
		catch (Exception ex)
		{
			// Any other failure keeps the row so the user can retry, with the error shown on the
			// row itself.
			flight.ErrorText = DescribeError(ex);
		}
		finally
		{
			flight.IsBusy = false;
		}
	}

	[RelayCommand]
	private void DiscardPending(UnfiledFlightDto? flight)
	{
		if (flight is null || flight.IsBusy)
		{
			return;
		}

		// Only arms the confirmation; nothing is sent to the server until DiscardPendingConfirmed
		// runs.
		_armedPending = flight;
		ArmDiscard(DiscardTarget.Pending, "pending.confirm");
		DiscardConfirmText = Loc.T(
			"pending.confirm", ("flight", flight.TitleText), ("route", flight.RouteText)
		);
	}

	private async Task DiscardPendingConfirmed(UnfiledFlightDto? flight)
	{
		// The Contains check skips a flight that left the list between arming and confirming, for
		// example one that was filed meanwhile.
		if (flight is null || !PendingFlights.Contains(flight))
		{
			return;
		}

		flight.IsBusy = true;
		flight.ErrorText = "";
		try
		{
			await _api.DiscardAsync(flight.Id);
			PendingFlights.Remove(flight);
			OnPendingChanged();
			LogLine(Loc.T("pending.discarded", ("flight", flight.TitleText), ("route", flight.RouteText)));
		}
		catch (Exception ex)
		{
			flight.ErrorText = DescribeError(ex);
		}
		finally
		{
			flight.IsBusy = false;
		}
	}

	private void SetScreenshotStatus(string key)
	{
		// The key is kept so RelocalizeScreenshotText can translate the status again after a
		// language change.
		_screenshotStatusKey = key;
		ScreenshotStatus = Loc.T(key);
	}

	private void RelocalizeScreenshotText()
	{
		OnPropertyChanged(nameof(ScreenshotLocalCountText));
		OnPropertyChanged(nameof(ScreenshotSelectedCountText));
		OnPropertyChanged(nameof(ScreenshotAlbumCountText));
		OnPropertyChanged(nameof(ScreenshotCloseText));
		OnPropertyChanged(nameof(ScreenshotUploadText));

		// A null key means no status was set through SetScreenshotStatus, so the current text is
		// left alone.
		if (_screenshotStatusKey != null)
		{
			ScreenshotStatus = Loc.T(_screenshotStatusKey);
		}
	}

	public bool ScreenshotHasChoices => ScreenshotLocalCount > 0;
	/// <summary>
	/// Editing is blocked while uploading, while loading, and once a batch exists for the flight.
	/// </summary>
	public bool ScreenshotCanEdit => !ScreenshotBusy && !ScreenshotLoading && !_screenshotBatchLocked;
	public string ScreenshotLocalCountText =>
		Loc.T("photos.localCount", ("count", ScreenshotLocalCount));

	public string ScreenshotSelectedCountText =>
		Loc.T("photos.selectedCount", ("count", ScreenshotSelectedCount));

	public string ScreenshotAlbumCountText => ScreenshotServerCount is { } count
		? Loc.T("photos.albumCount", ("count", count))
		: Loc.T("photos.albumUnknown");

	/// <summary>
	/// Precedence runs busy, then loading, then uploaded, then failed; so a failed batch that is
	/// being retried reads "uploading", not "retry".
	/// </summary>
	public string ScreenshotUploadText => Loc.T(
		ScreenshotBusy ? "photos.uploading" :
		ScreenshotLoading ? "photos.loading" :
		_screenshotUploaded ? "photos.uploadDone" :
		_screenshotUploadFailed ? "photos.retry" : "photos.upload");

	public string ScreenshotCloseText =>
		Loc.T(_screenshotUploaded ? "photos.closeButton" : "photos.later");

	public string CurrentScreenshotCountText => CurrentScreenshotCount().ToString();
	/// <summary>
	/// The recorder's live session takes priority; the last filed session is the fallback once
	/// recording stops.
	/// </summary>
	private int CurrentScreenshotCount()
	{
		var selected = Guid.TryParse(_auto?.Recorder?.SessionId, out var held)
			? held
			: _lastFiledScreenshotSession;
		if (selected is null || _screenshotStore is null)
		{
			return 0;
		}

		// Disk is read only when the store instance or session differs from the cached one;
		// otherwise the cached count is returned.
		if (ReferenceEquals(_countedStore, _screenshotStore) && _countedSession == selected)
		{
			return _countedPhotos;
		}

		try
		{
			_countedPhotos = _screenshotStore.Photos(selected.Value).Count;
		}
		catch (Exception ex) when (IsScreenshotReadFailure(ex))
		{
			ForgetCurrentScreenshotCount();
			return 0;
		}

		_countedStore = _screenshotStore;
		_countedSession = selected;
		return _countedPhotos;
	}

	private void ForgetCurrentScreenshotCount()
	{
		_countedStore = null;
		_countedSession = null;
		_countedPhotos = 0;
	}

	/// <summary>
	/// Keeps the cache in step with a new capture without rereading the folder: a matching store
	/// and session just add one, anything else invalidates so the next read counts from disk.
	/// </summary>
	private void CountCapturedScreenshot(
		ValdaTec.Photos.ScreenshotStore store, Guid sessionId)
	{
		if (ReferenceEquals(_countedStore, store) && _countedSession == sessionId)
		{
			_countedPhotos++;
		}
		else
		{
			ForgetCurrentScreenshotCount();
		}

		OnPropertyChanged(nameof(CurrentScreenshotCountText));
	}

	private void InitScreenshots()
	{
		// An environment override beats the Pictures folder; if both are blank the root is empty
		// and no store is ever created.
		_screenshotsRoot = ScreenshotsRoot(
			Environment.GetEnvironmentVariable("VAT_SCREENSHOTS_DIR"),
			Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)
		);
		try
		{
			// The cached owner is reused only when the stored key hash matches the current API
			// key, so changing keys drops the old account's photo folder.
			if (CachedScreenshotOwner(_config) is { } cachedAccount)
			{
				SetScreenshotOwner(cachedAccount);
			}

			ScreenshotHotkeyText = FormatHotkey(_config.ScreenshotHotkeyModifiers, _config.ScreenshotHotkeyKey);
			// Setting VAT_SCREENSHOT_HOTKEY to "off" skips registering the global hotkey on
			// Windows.
			if (OperatingSystem.IsWindows() && Environment.GetEnvironmentVariable("VAT_SCREENSHOT_HOTKEY") != "off")
			{
				_screenshotHotkey = new ValdaTec.Photos.GlobalScreenshotHotkey();
				// The hotkey event is routed through Post before starting the capture.
				_screenshotHotkey.Pressed += () => Post(() => _ = CaptureScreenshotAsync());
				// save is false because these values came from config already and need no writing
				// back.
				_ = RegisterScreenshotHotkeyAsync(_config.ScreenshotHotkeyModifiers, _config.ScreenshotHotkeyKey,
					save: false);
			}

			OnPropertyChanged(nameof(CurrentScreenshotCountText));
		}
		catch (Exception ex)
		{
			CrashLog.Write("Screenshots", ex);
			SetScreenshotStatus("photos.loadFailed");
		}

		// The retry timer sits outside the try, so uploads are still retried every minute and once
		// right away even if setup above failed.
		var timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
		timer.Tick += (_, _) => _ = RetryScreenshotUploadsAsync();
		timer.Start();
		_ = RetryScreenshotUploadsAsync();
	}

	/// <summary>
	/// A session is due when its batch has fewer uploaded than selected photos; Selected 3 and
	/// Uploaded 1 makes it due. Sessions without a batch, blocked sessions and sessions whose batch
	/// can't be read are skipped.
	/// </summary>
	internal static List<Guid> PendingScreenshotUploads(
		ValdaTec.Photos.ScreenshotStore store, IReadOnlySet<Guid> blocked)
	{
		var due = new List<Guid>();
		foreach (var id in store.Sessions())
		{
			if (blocked.Contains(id))
			{
				continue;
			}

			try
			{
				var batch = store.LoadBatch(id);
				if (batch != null && batch.Uploaded.Length < batch.Selected.Length)
				{
					due.Add(id);
				}
			}
			catch
			{
			}
		}

		return due;
	}

	/// <summary>
	/// An env value is returned as given; with none, a fixed subfolder of Pictures is used, and
	/// with neither the result is an empty string.
	/// </summary>
	internal static string? ScreenshotsRoot(string? env, string? pictures) =>
		string.IsNullOrWhiteSpace(env)
			? (string.IsNullOrWhiteSpace(pictures)
				? ""
				: Path.Combine(pictures, "CybeDex", "Screenshots"))
			: env;

	/// <summary>
	/// True only with a usable root and at least OwnerRetryEvery elapsed since the last ask.
	/// </summary>
	internal static bool ShouldAskScreenshotOwner(string? root, DateTime lastAskedUtc, DateTime nowUtc) =>
		!string.IsNullOrWhiteSpace(root) && nowUtc - lastAskedUtc >= OwnerRetryEvery;

	/// <summary>
	/// Upper-case hex SHA-256 of the UTF-8 key, so config can link an owner to a key without
	/// storing the key a second time.
	/// </summary>
	private static string KeyHash(string key) =>
		Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key)));

	internal static Guid? CachedScreenshotOwner(ValdaTec.Config.AppConfig config) =>
		!string.IsNullOrWhiteSpace(config.ApiKey) &&
		Guid.TryParse(config.ScreenshotOwnerId, out var id) &&
		config.ScreenshotOwnerKeyHash == KeyHash(config.ApiKey)
			? id
			: null;

	private void SetScreenshotOwner(Guid owner)
	{
		// With no root there is nowhere to keep photos, so store and uploader stay as they were.
		if (string.IsNullOrWhiteSpace(_screenshotsRoot))
		{
			return;
		}

		_screenshotStore = new ValdaTec.Photos.ScreenshotStore(
			Path.Combine(_screenshotsRoot, "Accounts", owner.ToString("D")));
		_screenshotUploader = new ValdaTec.Photos.ScreenshotUploader(_screenshotStore, _api);
	}

	private void AdoptScreenshotOwner(string? id, string? key)
	{
		// The owner is ignored unless the id parses as a GUID and the key is the one configured
		// right now.
		if (!Guid.TryParse(id, out var owner) || string.IsNullOrEmpty(key) || key != _config.ApiKey)
		{
			return;
		}

		var hash = KeyHash(key);
		// Same owner, same key hash and a live store means nothing changed, so the reset below is
		// avoided.
		if (_config.ScreenshotOwnerId == owner.ToString("D") &&
			_config.ScreenshotOwnerKeyHash == hash && _screenshotStore != null)
		{
			return;
		}

		// The reset runs before the new owner is saved, so no list, cache or dialog keeps rows
		// from the previous account's store.
		ResetScreenshotsForUnlink();
		_config.ScreenshotOwnerId = owner.ToString("D");
		_config.ScreenshotOwnerKeyHash = hash;
		_config.Save();
		SetScreenshotOwner(owner);
		ForgetCurrentScreenshotCount();
		OnPropertyChanged(nameof(CurrentScreenshotCountText));
		try
		{
			RefreshScreenshotFlights();
		}
		catch (Exception ex) when (IsScreenshotReadFailure(ex))
		{
			SetScreenshotStatus("photos.loadFailed");
		}

		_ = RetryScreenshotUploadsAsync();
	}

	/// <summary>
	/// Modifiers are listed in the fixed order Ctrl, Shift, Alt, Win. Codes 0x70 to 0x87 are
	/// Windows function keys: 0x71 gives F2. Codes 0x30 to 0x5A are shown as their character: 0x41
	/// gives A. With Control and Shift this yields "Ctrl + Shift + A"; any other code reads "Key
	/// n".
	/// </summary>
	private static string FormatHotkey(uint mods, uint key)
	{
		var parts = new List<string>();
		if ((mods & ValdaTec.Photos.GlobalScreenshotHotkey.MOD_CONTROL) != 0)
		{
			parts.Add("Ctrl");
		}

		if ((mods & ValdaTec.Photos.GlobalScreenshotHotkey.MOD_SHIFT) != 0)
		{
			parts.Add("Shift");
		}

		if ((mods & ValdaTec.Photos.GlobalScreenshotHotkey.MOD_ALT) != 0)
		{
			parts.Add("Alt");
		}

		if ((mods & ValdaTec.Photos.GlobalScreenshotHotkey.MOD_WIN) != 0)
		{
			parts.Add("Win");
		}

		parts.Add(key >= 0x70 && key <= 0x87 ? $"F{key - 0x6F}" :
			key >= 0x30 && key <= 0x5A ? ((char)key).ToString() : $"Key {key}");
		return string.Join(" + ", parts);
	}

	internal async Task SetScreenshotKeyAsync(Avalonia.Input.Key key, Avalonia.Input.KeyModifiers modifiers)
	{
		ScreenshotAwaitingKey = false;
		// Escape cancels the capture and leaves the current hotkey in place.
		if (key == Avalonia.Input.Key.Escape)
		{
			return;
		}

		var name = key.ToString();
		// Turns Avalonia key names into Windows virtual-key codes: "A" to "Z" and "D0" to "D9" use
		// the character code ('5' is 0x35), and "F1" to "F24" map to 0x6F plus the number, so F5
		// becomes 0x74. Anything else gives 0 and is rejected.
		var virtualKey = name.Length == 1 && name[0] is >= 'A' and <= 'Z' ? name[0] :
			name.Length == 2 && name[0] == 'D' && name[1] is >= '0' and <= '9' ? name[1] :
			name.StartsWith('F') && int.TryParse(name.AsSpan(1), out var function) && function is >= 1 and <= 24
				? (uint)(0x6F + function) : 0u;
		if (virtualKey == 0)
		{
			ScreenshotHotkeyStatus = Loc.T("photos.keyUnsupported");
			return;
		}

		uint mods = 0;
		if ((modifiers & Avalonia.Input.KeyModifiers.Control) != 0) mods |= ValdaTec.Photos.GlobalScreenshotHotkey.MOD_CONTROL;
		if ((modifiers & Avalonia.Input.KeyModifiers.Shift) != 0) mods |= ValdaTec.Photos.GlobalScreenshotHotkey.MOD_SHIFT;
		if ((modifiers & Avalonia.Input.KeyModifiers.Alt) != 0) mods |= ValdaTec.Photos.GlobalScreenshotHotkey.MOD_ALT;
		if ((modifiers & Avalonia.Input.KeyModifiers.Meta) != 0) mods |= ValdaTec.Photos.GlobalScreenshotHotkey.MOD_WIN;
		await RegisterScreenshotHotkeyAsync(mods, virtualKey, save: true);
	}

	private async Task RegisterScreenshotHotkeyAsync(uint mods, uint key, bool save)
	{
		try
		{
			// Config is written only after the hotkey was actually registered, so an unavailable
			// combination is never saved.
			if (_screenshotHotkey is null || !await _screenshotHotkey.SetAsync(mods, key))
			{
				ScreenshotHotkeyStatus = Loc.T("photos.keyUnavailable");
				return;
			}

			if (save)
			{
				_config.ScreenshotHotkeyModifiers = mods;
				_config.ScreenshotHotkeyKey = key;
				_config.Save();
			}

			ScreenshotHotkeyText = FormatHotkey(mods, key);
			ScreenshotHotkeyStatus = "";
		}
		catch
		{
			ScreenshotHotkeyStatus = Loc.T("photos.keyUnavailable");
		}
	}

	private async Task AssignGroundScreenshotAsync(
		ValdaTec.Photos.ScreenshotStore store, Guid photoId,
		Task<FreeSessionDto?> destination)
	{
		// The destination task is awaited first, so the store and session are checked only after
		// it finishes.
		var free = await destination;

		// If the account changed during the wait, the photo belongs to the old store and is not
		// assigned.
		if (!ReferenceEquals(store, _screenshotStore) || free == null ||
			!Guid.TryParse(free.Id, out var sessionId))
		{
			return;
		}

		try
		{
			// The photo is tagged with the free session's flight number and airports, with true
			// marking it as a free flight.
			store.AssignOriginal(sessionId, photoId, new(
				free.FlightNumber, free.DepartureIcao, free.ArrivalIcao, true));
			CountCapturedScreenshot(store, sessionId);
			// Only a history row that is already loaded gets its photo count refreshed; nothing
			// new is fetched.
			if (FlightHistory.FirstOrDefault(row => row.SessionId == sessionId) is { } row)
			{
				row.LocalPhotos = store.Photos(sessionId).Count;
			}
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			LogLine(Loc.T("photos.saveFailed"));
		}
	}

	internal void OnPhotoSessionFiled(string sessionId)
	{
		Post(() =>
		{
			// A session id that isn't a GUID clears the last filed session instead of keeping a
			// stale one.
			_lastFiledScreenshotSession = Guid.TryParse(sessionId, out var id) ? id : null;
			ForgetCurrentScreenshotCount();
			OnPropertyChanged(nameof(CurrentScreenshotCountText));
			try { RefreshScreenshotFlights(); }
			catch (Exception ex) when (IsScreenshotReadFailure(ex))
			{
				LogLine(Loc.T("photos.loadFailed"));
			}
		});
	}

	private static bool IsScreenshotReadFailure(Exception ex) =>
		ex is IOException or UnauthorizedAccessException or JsonException;

	private void RefreshScreenshotFlights()
	{
		if (_screenshotStore == null)
		{
			ScreenshotFlights.Clear();
			ScreenshotFlight = null;
			return;
		}
		ApplyScreenshotFlights(BuildScreenshotFlights(_screenshotStore));
	}

	private void ApplyScreenshotFlights(List<ScreenshotFlight> flights)
	{
		// The selection is kept by id across the rebuild; if that flight is gone the first one is
		// picked, or null for an empty list.
		var selected = ScreenshotFlight?.Id;
		ScreenshotFlights.Clear();
		foreach (var flight in flights)
		{
			ScreenshotFlights.Add(flight);
		}
		ScreenshotFlight = ScreenshotFlights.FirstOrDefault(x => x.Id == selected) ??
			ScreenshotFlights.FirstOrDefault();
	}

	internal Task ScreenshotWindowShown()
	{
		// Only the first call starts a refresh; later calls return a completed task.
		if (_screenshotWindowShown)
		{
			return Task.CompletedTask;
		}

		_screenshotWindowShown = true;
		return RefreshScreenshotFlightsInBackgroundAsync();
	}

	private async Task RefreshScreenshotFlightsInBackgroundAsync()
	{
		var store = _screenshotStore;
		if (store == null)
		{
			return;
		}

		try
		{
			// The folder scan runs on the thread pool, and the store is captured first so the
			// result can be checked against the current one.
			var flights = await Task.Run(() => BuildScreenshotFlights(store));
			// The result is thrown away if the account changed or the dialog is open, so a late
			// scan cannot replace the list under the open dialog.
			if (!ReferenceEquals(store, _screenshotStore) || ShowScreenshotDialog)
			{
				return;
			}
			ApplyScreenshotFlights(flights);
		}
		catch (Exception ex) when (IsScreenshotReadFailure(ex))
		{
			SetScreenshotStatus("photos.loadFailed");
		}
	}

	internal static List<ScreenshotFlight> BuildScreenshotFlights(ValdaTec.Photos.ScreenshotStore store)
	{
		var flights = new List<ScreenshotFlight>();
		foreach (var id in store.Sessions())
		{
			try
			{
				var photos = store.Photos(id);
				// Sessions with no photos are skipped, and the first photo's original file gives
				// the label's date.
				if (photos.Count == 0)
				{
					continue;
				}

				var created = File.GetCreationTime(store.OriginalPath(id, photos[0]));
				var context = store.ReadContext(id);
				// Missing airports show as a dash; with no context at all, title is null and the
				// label falls back to the unknown-flight text.
				var route = context is null
					? Loc.T("photos.unknownFlight")
					: $"{context.Departure ?? "—"} → {context.Arrival ?? "—"}";
				var flightNumber = context?.FlightNumber;
				var title = context?.IsFree == true
					? Loc.T("photos.freeFlight")
					: flightNumber;
				// Blank parts are dropped before joining, so a context-less flight reads "date ·
				// unknown flight" and not one with an empty middle part.
				flights.Add(new(id,
					string.Join(" · ", new[] { created.ToString("G"), title, route }
						.Where(x => !string.IsNullOrWhiteSpace(x)))));
			}
			catch (Exception ex) when (IsScreenshotReadFailure(ex) || ex is InvalidOperationException)
			{
				CrashLog.Note($"снимки: папка {id:D} пропущена — {ex.GetType().Name}");
			}
		}
		return flights;
	}

	[RelayCommand]
	private void OpenScreenshotDialog()
	{
		try
		{
			RefreshScreenshotFlights();
			// The last filed session overrides the kept selection; if it isn't in the list, the
			// selection becomes null.
			if (_lastFiledScreenshotSession is { } session)
			{
				ScreenshotFlight = ScreenshotFlights.FirstOrDefault(x => x.Id == session);
			}
			ShowScreenshotDialog = true;
			_ = LoadScreenshotFlightAsync();
		}
		catch (Exception ex) when (IsScreenshotReadFailure(ex))
		{
			// The dialog still opens on a read failure so the user sees the failure status.
			ShowScreenshotDialog = true;
			SetScreenshotStatus("photos.loadFailed");
		}
	}

	[RelayCommand]
	private void OpenCurrentScreenshots()
	{
		try
		{
			RefreshScreenshotFlights();
			// Same order as the count badge: recorder session first, then last filed; with
			// neither, nothing is selected.
			var id = Guid.TryParse(_auto?.Recorder?.SessionId, out var held) ? held : _lastFiledScreenshotSession;
			ScreenshotFlight = id is { } value
				? ScreenshotFlights.FirstOrDefault(x => x.Id == value)
				: null;
			ShowScreenshotDialog = true;
			_ = LoadScreenshotFlightAsync();
		}
		catch (Exception ex) when (IsScreenshotReadFailure(ex))
		{
			ShowScreenshotDialog = true;
			SetScreenshotStatus("photos.loadFailed");
		}
	}

	[RelayCommand]
	private void CloseScreenshotDialog()
	{
		// The load generation counter is advanced before hiding, the same step
		// ResetScreenshotsForUnlink takes.
		_screenshotLoadGeneration++;

		ShowScreenshotDialog = false;
	}

	/// <summary>
	/// Swaps in a given store without touching config or ownership, and clears the count cache tied
	/// to the old store.
	/// </summary>
	internal void UseScreenshotStoreForTest(ValdaTec.Photos.ScreenshotStore store)
	{
		_screenshotStore = store;
		_screenshotUploader = new ValdaTec.Photos.ScreenshotUploader(store, _api);
		ForgetCurrentScreenshotCount();
	}

	private void ResetScreenshotsForUnlink()
	{
		CloseHistoryPhotos();
		FlightHistory.Clear();
		_historyNext = null;
		HistoryHasMore = false;
		ShowFlightHistory = false;
		// The pending generation is advanced along with the list being cleared.
		_pendingGeneration++;
		PendingFlights.Clear();
		OnPendingChanged();
		ShowPendingFlights = false;
		ShowScreenshotDialog = false;
		_screenshotLoadGeneration++;
		_screenshotBlocked.Clear();
		_screenshotBatchLocked = false;
		OnPropertyChanged(nameof(ScreenshotCanEdit));
		_screenshotReady = false;
		ScreenshotLoading = false;
		ScreenshotCanUpload = false;
		ScreenshotServerCount = null;
		ScreenshotLocalCount = 0;
		ScreenshotSelectedCount = 0;
		_screenshotStore = null;
		_screenshotUploader = null;
		_lastFiledScreenshotSession = null;
		ForgetCurrentScreenshotCount();
		OnPropertyChanged(nameof(CurrentScreenshotCountText));
		ScreenshotFlights.Clear();
		ScreenshotFlight = null;
		ScreenshotHasResult = false;
		_screenshotResultKind = null;
		_screenshotResultId = null;
		// The choices are disposed before the collection is cleared, because afterwards nothing
		// refers to them.
		foreach (var choice in ScreenshotChoices)
		{
			choice.Dispose();
		}
		ScreenshotChoices.Clear();
	}

	private void SaveScreenshotDraft()
	{
		// A locked batch is no longer a draft, so nothing is written once it exists.
		if (_screenshotBatchLocked || ScreenshotFlight is not { } flight || _screenshotStore is null)
		{
			return;
		}
		// The count is updated before saving, so the UI reflects the selection even if the write
		// fails.
		UpdateScreenshotCount();
		try
		{
			_screenshotStore.SaveDraft(flight.Id, ScreenshotChoices
				.Where(x => x.Selected).Select(x => x.Id).ToArray());
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			SetScreenshotStatus("photos.saveFailed");
		}
	}

	internal void ApplyScreenshotBatchState(ValdaTec.Photos.ScreenshotStore.Batch? batch)
	{
		// Any batch locks editing. Selected 4 with Uploaded 4 counts as uploaded; Uploaded 2
		// counts as failed and shows retry. A batch with no selected photos is never uploaded, so
		// it counts as failed.
		_screenshotBatchLocked = batch != null;
		_screenshotUploaded = batch != null && batch.Selected.Length > 0 &&
			batch.Uploaded.Length == batch.Selected.Length;
		_screenshotUploadFailed = batch != null && !_screenshotUploaded;
		OnPropertyChanged(nameof(ScreenshotCanEdit));
		OnPropertyChanged(nameof(ScreenshotCloseText));
		OnPropertyChanged(nameof(ScreenshotUploadText));
	}

	/// <summary>
	/// Requires readiness, no upload running and between 1 and MaxDraftPhotos selected.
	/// </summary>
	internal static bool CanUploadScreenshots(bool ready, bool busy, int count) =>
		ready && !busy && count is >= 1 and <= Photos.ScreenshotStore.MaxDraftPhotos;

	private void UpdateScreenshotCount()
	{
		var count = ScreenshotChoices.Count(x => x.Selected);
		ScreenshotSelectedCount = count;
		// Once the batch is fully uploaded, upload stays off whatever is selected.
		ScreenshotCanUpload = !_screenshotUploaded && CanUploadScreenshots(_screenshotReady, ScreenshotBusy, count);
	}
}
