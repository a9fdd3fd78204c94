using ValdaTec.Api;

namespace ValdaTec.Sim.Traffic.Taxi;

/// <summary>
/// Shares the airport layouts the sim already painted: for the airports the traffic answer names,
/// nearest to the pilot first, one capture per answer through <see cref="AirportGraphCapture"/>,
/// and each airport uploaded at most once a session, one upload at a time, only while the pilot
/// shares layouts.
/// </summary>
internal sealed class AirportGraphUploader : IDisposable
{
    private readonly AirportGraphSimulator _simulator;
    private readonly Func<byte[], CancellationToken, Task> _upload;
    /// <summary>Airports uploaded, failed, or with nothing to share.</summary>
    private readonly HashSet<string> _done = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();
    private CancellationTokenSource _cts = new();
    private Task? _sending;
    private bool _sharing;

    public AirportGraphUploader(AirportGraphSimulator simulator, Func<byte[], CancellationToken, Task> upload)
    {
        _simulator = simulator;
        _upload = upload;
    }

    public void SetParticipation(bool enabled)
    {
        lock (_gate) _sharing = enabled;
        if (!enabled) Pause();
    }

    /// <summary>Offers one answer's airports; the sim's layouts come from its taxi and parking sources.</summary>
    public void Observe(IReadOnlyList<TrafficItemDto> items, double lat, double lon, ITaxiSource? taxi, IParkingSource? parking)
    {
        lock (_gate)
        {
            if (!_sharing || taxi is null || parking is null || _sending is { IsCompleted: false }) return;
            var icao = items.Where(i => !string.IsNullOrWhiteSpace(i.AirportIcao))
                .OrderBy(i => TrafficPlanner.DistanceNm(lat, lon, i.Lat, i.Lon))
                .Select(i => AirportGraphCapture.NormalizeIcao(i.AirportIcao))
                .FirstOrDefault(a => a is not null && !_done.Contains(a));
            if (icao is null) return;
            var status = AirportGraphCapture.TryCapture(icao, _simulator, taxi, parking, out var payload);
            // Still loading: asked again with the next answer.
            if (status == AirportGraphCaptureStatus.Loading) return;
            _done.Add(icao);
            if (status != AirportGraphCaptureStatus.Ready) return;
            var ct = _cts.Token;
            _sending = Task.Run(async () =>
            {
                try { await _upload(payload!, ct); }
                // A stopped upload is tried again later.
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { lock (_gate) _done.Remove(icao); }
                catch (Exception ex) { CrashLog.Note("Трафик: схема " + icao + " не отправилась — " + ex.Message); }
            });
        }
    }

    /// <summary>Stops an upload under way.</summary>
    public void Pause()
    {
        lock (_gate)
        {
            if (_sending is null) return;
            _cts.Cancel();
            _cts.Dispose();
            _cts = new CancellationTokenSource();
            _sending = null;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _sharing = false;
            _cts.Cancel();
            _cts.Dispose();
        }
    }
}
