/*
 * Captures simulator inputs during a catch-up window and replays them later. RecoveryInput holds
 * one captured input, and its static helpers deep-copy or serialize values through
 * System.Text.Json into a pooled 16 KiB buffer, so an oversized value throws instead of growing
 * the buffer. RecoveryInputRouter<T> always passes each routed input to its live handler and,
 * while catch-up is active, also queues a stamped snapshot of it. FinishCatchup then drains that
 * queue through a replacement handler and swaps the live handler. RecoveryInputReplay validates
 * JSON items holding device configuration and groups of raw inputs, then hands the inputs to an
 * accept callback one group at a time.
 */
namespace ValdaTec.Flight;

internal sealed record RecoveryInput(
	RecoveryInputKind Kind, object Value, DateTime CapturedUtc,
	long Sequence = 0, long ParentSequence = 0,
	List<Sim.DeviceAxesSnapshot>? DeviceReads = null, string? CaptureId = null)
{
	/// <summary>
	/// Never serialized; it is only a flag on the live input that CompleteSnapshot reads.
	/// </summary>
	[System.Text.Json.Serialization.JsonIgnore]
	internal bool DeviceReadCaptureFailed { get; set; }
	/// <summary>
	/// Written only when true, because WhenWritingDefault omits false; VisitRaw treats a missing
	/// value as false.
	/// </summary>
	[System.Text.Json.Serialization.JsonIgnore(
		Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
	public bool DeviceReadsDropped { get; set; }

	/// <summary>
	/// Makes a copy by serializing the value as T into the capped buffer and deserializing a new T
	/// from those bytes. Throws InvalidCastException if the value is not a T, and
	/// InvalidDataException if the JSON exceeds 16 KiB or reads back as null.
	/// </summary>
	static T CopyCapped<T>(object value) {
		using var captured = new CappedBuffer(16 * 1024);
		// The writer must be flushed and disposed before Written is read, or buffered bytes would
		// not yet be advanced into the buffer.
		using (var writer = new System.Text.Json.Utf8JsonWriter(captured)) {
			System.Text.Json.JsonSerializer.Serialize(writer, (T)value);
			writer.Flush();
		}
		return System.Text.Json.JsonSerializer.Deserialize<T>(captured.Written)
			?? throw new System.IO.InvalidDataException(
				"Unable to snapshot simulator input");
	}
	internal static Sim.DeviceAxesSnapshot CopyDevice(
		Sim.DeviceAxesSnapshot value) => CopyCapped<Sim.DeviceAxesSnapshot>(value);
	internal static Api.TrackEventDto CopyEvent(
		Api.TrackEventDto value) => CopyCapped<Api.TrackEventDto>(value);
	/// <summary>
	/// If the live capture failed, the staged copy loses any reads and is marked dropped. Otherwise
	/// the live reads are appended to the staged copy's list. The list elements themselves are
	/// shared, not copied. Snapshot always gives the staged copy a non-null list.
	/// </summary>
	internal static void CompleteSnapshot(RecoveryInput staged, RecoveryInput live) {
		if (live.DeviceReadCaptureFailed) {
			staged.DeviceReads?.Clear();
			staged.DeviceReadsDropped = true;
			return;
		}
		var reads = live.DeviceReads;
		if (reads?.Count is > 0)
			staged!.DeviceReads!.AddRange(reads);
	}

	// Large burst or event inputs share the bounded 16 KiB cap; a larger input
	// fails the snapshot instead of growing the copy buffer.
	internal static RecoveryInput Snapshot(RecoveryInput input) {
		// Crash inputs carry no value, so they stay null. Every other known kind is copied by its
		// concrete type, and an unknown kind throws.
		object value = input.Kind switch {
			RecoveryInputKind.Frame => CopyCapped<Sim.SimFrame>(input.Value),
			RecoveryInputKind.Burst => CopyCapped<Sim.BurstFrame>(input.Value),
			RecoveryInputKind.Run => CopyCapped<Sim.RunFrame>(input.Value),
			RecoveryInputKind.Controls => CopyCapped<Sim.ControlsSample>(input.Value),
			RecoveryInputKind.Crash => null!,
			RecoveryInputKind.Category => CopyCapped<RecoveryCategoryInput>(input.Value),
			RecoveryInputKind.CategoryFailure => CopyCapped<RecoveryCategoryFailure>(
				input.Value),
			RecoveryInputKind.Runways => CopyCapped<RecoveryRunwaysInput>(input.Value),
			_ => throw new System.IO.InvalidDataException("Unknown simulator input")
		};
		// Swapping in a fresh list keeps CompleteSnapshot from adding to the live input's list.
		return input with {
			Value = value,
			DeviceReads = new List<Sim.DeviceAxesSnapshot>()
		};
	}

	/// <summary>
	/// Uses the runtime type, so members of the actual value are written, under the same 16 KiB
	/// cap; the string is built before the buffer is returned to the pool.
	/// </summary>
	internal static string SerializeBounded(object value) {
		using var captured = new CappedBuffer(16 * 1024);
		using (var writer = new System.Text.Json.Utf8JsonWriter(captured))
		{
			System.Text.Json.JsonSerializer.Serialize(writer, value, value.GetType());
			writer.Flush();
		}
		return System.Text.Encoding.UTF8.GetString(captured.Written);
	}

	/// <summary>
	/// A fixed-size IBufferWriter that never grows. Rent may return a longer array, but only the
	/// first capacity bytes are handed out.
	/// </summary>
	private sealed class CappedBuffer(int capacity) : System.Buffers.IBufferWriter<byte>,
		IDisposable
	{
		private readonly byte[] _bytes = System.Buffers.ArrayPool<byte>.Shared.Rent(
			capacity);
		private int _length;
		public System.ReadOnlySpan<byte> Written => _bytes.AsSpan(0, _length);
		// The catch-up input limit of 16 KiB applies to a single raw JSON snippet.
		public void Advance(int count) {
			// Example: with capacity 16384 and _length 16000, Advance(500) throws because only 384
			// bytes remain.
			if (count < 0 || count > capacity - _length)
				throw new System.IO.InvalidDataException("Invalid snapshot length");
			_length += count;
		}
		public System.Memory<byte> GetMemory(int sizeHint = 0) {
			// A hint of 0 is treated as 1, so a full buffer throws even when no size is requested.
			// All remaining space is returned, not just the hinted amount.
			if (sizeHint < 0 || Math.Max(sizeHint, 1) > capacity - _length)
				throw new System.IO.InvalidDataException(
					"Simulator input exceeds the catch-up limit");
			return _bytes.AsMemory(_length, capacity - _length);
		}
		public System.Span<byte> GetSpan(int sizeHint = 0) =>
			GetMemory(sizeHint).Span;
		/// <summary>
		/// Clearing the array keeps captured input bytes out of the shared pool. Written is invalid
		/// after this call.
		/// </summary>
		public void Dispose() => System.Buffers.ArrayPool<byte>.Shared.Return(_bytes,
			clearArray: true);
	}
}

/// <summary>
/// Rebuilds captured inputs from JSON and forwards them to the accept callback in group order.
/// </summary>
internal sealed class RecoveryInputReplay
{
	readonly Action<RecoveryInput> _accept;
	readonly Action<DeviceAxesFile?> _deviceConfiguration;
	/// <summary>
	/// Inputs of the current group, held until Flush hands them on.
	/// </summary>
	readonly List<RecoveryInput> _group = new();

	public RecoveryInputReplay(Action<RecoveryInput> accept,
		Action<DeviceAxesFile?> deviceConfiguration) {
		_accept = accept;
		_deviceConfiguration = deviceConfiguration;
	}
	internal bool SawInput { get; private set; }

	/// <summary>
	/// Flushes first, so a device configuration takes effect between groups. A JSON null passes
	/// null to the callback. Items with none of the known properties are ignored.
	/// </summary>
	internal void Visit(System.Text.Json.JsonElement item) {
		if (item.TryGetProperty("deviceConfig", out var config)) {
			Flush();
			_deviceConfiguration(config.ValueKind == System.Text.Json.JsonValueKind.Null
				? null
				: System.Text.Json.JsonSerializer.Deserialize<DeviceAxesFile>(config)
				?? throw new System.IO.InvalidDataException(
					"Invalid device configuration"));
			return;
		}
		if (item.TryGetProperty("deviceSnapshot", out _)) {
			throw new System.IO.InvalidDataException(
				"Ungrouped device reading in grouped input format");
		}
		if (item.TryGetProperty("rawGroup", out var group)) {
			if (group.ValueKind != System.Text.Json.JsonValueKind.Array
				|| group.GetArrayLength() is < 1 or > 4096)
				throw new System.IO.InvalidDataException("Invalid captured input group");
			Flush();
			bool sawRoot = false;
			string? origin = null;
			foreach (var child in group.EnumerateArray()) {
				// Throws when the first child has a nonzero ParentSequence, or a later child has
				// zero. For example, on the first child sawRoot is false, so parent 5 makes both
				// sides false and throws.
				if (child.GetProperty("ParentSequence").GetInt64() is long parent
					&& sawRoot == (parent == 0))
					throw new System.IO.InvalidDataException(
						"Captured group has multiple roots");
				string? childOrigin = child.TryGetProperty("CaptureId", out var childId)
					&& childId.ValueKind == System.Text.Json.JsonValueKind.String
					? childId.GetString() : null;
				// Every child must carry the root's CaptureId; all-null counts as matching.
				if (!sawRoot) origin = childOrigin;
				else if (childOrigin != origin)
					throw new System.IO.InvalidDataException(
						"Captured group mixes origins");
				VisitRaw(child);
				sawRoot = true;
			}
			// Each rawGroup reaches accept as one complete batch.
			Flush();
			return;
		}
		if (item.TryGetProperty("rawInput", out _)) {
			throw new System.IO.InvalidDataException(
				"Ungrouped input in grouped input format");
		}
	}
	void VisitRaw(System.Text.Json.JsonElement raw) {
		// The integer is not range-checked here; values outside the enum fall to the default arm
		// below and throw.
		var kind = (RecoveryInputKind)raw.GetProperty("Kind").GetInt32();
		var captured = raw.GetProperty("CapturedUtc").GetDateTime();
		long sequence = raw.GetProperty("Sequence").GetInt64();
		long parent = raw.GetProperty("ParentSequence").GetInt64();
		var id = raw.TryGetProperty("CaptureId", out var idProp)
			&& idProp.ValueKind == System.Text.Json.JsonValueKind.String
			? idProp.GetString() : null;
		// When present, the CaptureId must be 32 hex digits without hyphens (Guid "N" format).
		if (id is not null && !Guid.TryParseExact(id, "N", out _))
			throw new System.IO.InvalidDataException("Invalid input capture identity");
		// GetDateTime yields Utc kind only for a timestamp ending in Z; an offset or a missing
		// zone is rejected.
		if (captured.Kind != DateTimeKind.Utc)
			throw new System.IO.InvalidDataException("Invalid capture time");
		var valueElement = raw.GetProperty("Value");
		object? value = kind switch
		{
			RecoveryInputKind.Frame => System.Text.Json.JsonSerializer
				.Deserialize<Sim.SimFrame>(valueElement),
			RecoveryInputKind.Burst => System.Text.Json.JsonSerializer
				.Deserialize<Sim.BurstFrame>(valueElement),
			RecoveryInputKind.Run => System.Text.Json.JsonSerializer
				.Deserialize<Sim.RunFrame>(valueElement),
			RecoveryInputKind.Controls => System.Text.Json.JsonSerializer
				.Deserialize<Sim.ControlsSample>(valueElement),
			RecoveryInputKind.Crash => null,
			RecoveryInputKind.Category => System.Text.Json.JsonSerializer
				.Deserialize<RecoveryCategoryInput>(valueElement),
			RecoveryInputKind.CategoryFailure => System.Text.Json.JsonSerializer
				.Deserialize<RecoveryCategoryFailure>(valueElement),
			RecoveryInputKind.Runways => System.Text.Json.JsonSerializer
				.Deserialize<RecoveryRunwaysInput>(valueElement),
			_ => throw new System.IO.InvalidDataException("Unknown captured input")
		};
		if (kind != RecoveryInputKind.Crash && value is null)
			throw new System.IO.InvalidDataException("Missing captured input");
		// A root input starts a new group, so any held inputs are sent on first.
		if (parent == 0 && _group.Count > 0) Flush();
		// Caps a group at 4096 inputs, the same limit Visit applies, and rejects a repeated
		// Sequence within one group.
		if (_group.Count >= 4096
			|| _group.Any(input => input.Sequence == sequence))
			throw new System.IO.InvalidDataException("Invalid recovery input group");
		// A missing or null DeviceReads stays null; at most 8 readings are accepted.
		var reads = raw.TryGetProperty("DeviceReads", out var readsValue)
			&& readsValue.ValueKind != System.Text.Json.JsonValueKind.Null
			? System.Text.Json.JsonSerializer.Deserialize<List<Sim.DeviceAxesSnapshot>>(
				readsValue) ?? throw new System.IO.InvalidDataException(
				"Invalid embedded device readings")
			: null;
		if (reads?.Count > 8)
			throw new System.IO.InvalidDataException(
				"Too many embedded device readings");
		// Only a JSON true marks the readings as dropped.
		bool readsDropped = raw.TryGetProperty("DeviceReadsDropped", out var dropped)
			&& dropped.ValueKind == System.Text.Json.JsonValueKind.True;
		// For Crash the value is null, which the null-forgiving operator lets through.
		_group.Add(new RecoveryInput(kind, value!, captured, sequence, parent, reads, id) {
			DeviceReadsDropped = readsDropped
		});
		SawInput = true;
	}

	/// <summary>
	/// Hands the inputs on in insertion order, then empties the group.
	/// </summary>
	internal void Flush() {
		foreach (var input in _group) _accept(input);
		_group.Clear();
	}
}

// Snapshot is the type-specific deep copy. Stamp assigns the Sequence before
// capture so the queued copy retains it. CompleteSnapshot attaches retained
// device reads to that staged copy.
internal sealed class RecoveryInputRouter<T>(Action<T> live, int capacity,
	Func<T, T>? snapshot = null, Func<T, T>? stamp = null,
	Action<T, T>? completeSnapshot = null)
{
	/// <summary>
	/// Records why catch-up stopped queueing: the queue was full, a snapshot step threw, or the
	/// live handler threw.
	/// </summary>
	internal enum CatchupFailure { None, Overflow, Snapshot, LiveInput }

	readonly Queue<T> _pending = new();
	/// <summary>
	/// Not readonly, because FinishCatchup replaces it.
	/// </summary>
	Action<T> _live = live ?? throw new ArgumentNullException(nameof(live));
	readonly int _capacity = capacity >= 1
		? capacity
		: throw new ArgumentOutOfRangeException(nameof(capacity));
	/// <summary>
	/// The default snapshot and stamp return the input unchanged, so for reference types the queued
	/// item is the live instance.
	/// </summary>
	readonly Func<T, T> _snapshot = snapshot ?? (value => value);
	readonly Func<T, T> _stamp = stamp ?? (value => value);
	readonly Action<T, T>? _completeSnapshot = completeSnapshot;
	// Guards access to live/catching-up/pending state.
	readonly object _gate = new();
	/// <summary>
	/// While _finishing is set, BeginCatchup, AbortCatchup and a second FinishCatchup are refused,
	/// but Route still runs.
	/// </summary>
	bool _catchingUp, _finishing;
	CatchupFailure _failure;

	public bool Overflowed => Failure == CatchupFailure.Overflow;
	public CatchupFailure Failure { get { lock (_gate) return _failure; } }

	/// <summary>
	/// Routes block until the boundary returns, so no input lands between it and the discard.
	/// </summary>
	public void BeginCatchup(Action? boundary = null) {
		lock (_gate) {
			if (_catchingUp || _finishing)
				throw new InvalidOperationException("Catch-up already active");
			// The boundary runs under the same lock as the discard, before any
			// input is queued.
			boundary?.Invoke();
			_pending.Clear();
			_failure = CatchupFailure.None;
			_catchingUp = true;
		}
	}

	public void AbortCatchup() {
		lock (_gate) {
			if (_finishing) throw new InvalidOperationException(
				"Catch-up is being drained");
			_catchingUp = false;
			_pending.Clear();
		}
	}

	/// <summary>
	/// Example: with capacity 2 during catch-up, the third Route sets Overflow and is not queued.
	/// Later inputs are also not queued, but every input still reaches the live handler.
	/// </summary>
	public void Route(T input) {
		lock (_gate) {
			// Stamping before the snapshot lets the queued copy keep the same Sequence.
			input = _stamp(input);
			T captured = default!;
			bool queue = _catchingUp && _failure is CatchupFailure.None;
			if (queue) {
				if (_pending.Count >= _capacity) {
					_failure = CatchupFailure.Overflow;
					queue = false;
				} else {
					try { captured = _snapshot(input); }
					catch { _failure = CatchupFailure.Snapshot; queue = false; }
				}
			}
			// The copy is taken before the live handler runs. Completion runs afterwards, so
			// device reads gathered by the live handler are attached to the copy.
			if (queue) _pending.Enqueue(captured);
			try { _live(input); }
			catch {
				// Only the first failure is recorded; the exception still propagates to the
				// caller.
				if (_catchingUp && _failure == CatchupFailure.None)
					_failure = CatchupFailure.LiveInput;
				throw;
			}
			if (queue && _failure == CatchupFailure.None
				&& _completeSnapshot is not null) {
				try { _completeSnapshot(captured, input); }
				catch { _failure = CatchupFailure.Snapshot; }
			}
		}
	}

	/// <summary>
	/// Returns true once the queue is drained with no failure, or false if one was recorded. The
	/// replacement handler runs outside the lock, so Route can keep queueing during the drain.
	/// Draining ends only when the queue is seen empty under the lock after drainBoundary.
	/// </summary>
	public bool FinishCatchup(Action<T> replacement, Action? drainBoundary = null,
		Action<T>? liveAfter = null, Action? publish = null) {
		ArgumentNullException.ThrowIfNull(replacement);
		lock (_gate) {
			if (!_catchingUp || _finishing)
				throw new InvalidOperationException("Catch-up is not available");
			_finishing = true;
		}

		try {
			while (true) {
				T next = default!;
				bool empty;
				// Check and dequeue are one critical region; the replacement
				// handler runs outside the lock.
				lock (_gate) {
					// On failure the original live handler is kept.
					if (_failure is not CatchupFailure.None) {
						_catchingUp = false;
						_pending.Clear();
						return false;
					}
					empty = _pending.Count == 0;
					if (!empty) next = _pending.Dequeue();
				}
				if (!empty) replacement(next);
				else {
					// Runs without the lock, so new inputs may be queued meanwhile; the count is
					// checked again under the lock.
					drainBoundary?.Invoke();
					lock (_gate) {
						if (_failure is not CatchupFailure.None) {
							_catchingUp = false;
							_pending.Clear();
							return false;
						}
						// Only drain, publish, and then clear under the same
						// critical region: a live input that raced in after
						// publication cannot be queued once _catchingUp is cleared.
						if (_pending.Count == 0) {
							// Publishing under the lock means no Route can fall between
							// publication and the handler switch.
							publish?.Invoke();
							// Later live inputs use liveAfter, or the replacement
							// handler when none is given.
							_live = liveAfter ?? replacement;
							_catchingUp = false;
							return true;
						}
					}
				}
			}
		} catch {
			// An exception from replacement, drainBoundary or publish ends catch-up and discards
			// the queue before it is rethrown.
			lock (_gate) { _catchingUp = false; _pending.Clear(); }
			throw;
		} finally {
			// Runs on every exit, so BeginCatchup can start a new window afterwards.
			lock (_gate) { _finishing = false; }
		}
	}
}
