using Avalonia.Controls;

namespace ValdaTec.Overlay.InSim;

/// <summary>
/// Плашка в симе: рендерит карточку и отдаёт её панели MSFS через <see cref="PlateServer"/>
/// и плагину X-Plane через <see cref="XPlanePlateChannel"/>.
/// </summary>
public sealed class InSimPlateHost : IDisposable
{
    /// <summary>Как часто проверять, живы ли панели.</summary>
    private static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(2);

    private readonly PlateServer _server;
    private readonly XPlanePlateChannel _xplane;
    private readonly Func<DateTime> _now;
    private readonly SimPlate _plate = new();
    private readonly PlateRenderer _renderer = new();
    private readonly Avalonia.Threading.DispatcherTimer _poll = new() { Interval = PollEvery };
    private IReadOnlyList<string> _alive = [];
    private bool _running;

    /// <param name="xplanePluginDirs">Папки плагина X-Plane, через которые идёт канал.</param>
    public InSimPlateHost(Func<IReadOnlyList<string>> xplanePluginDirs, Func<DateTime>? utcNow = null)
    {
        // An injectable clock lets liveness checks run against a chosen time.
        _now = utcNow ?? (() => DateTime.UtcNow);
        _server = new PlateServer(_plate, _now);
        _xplane = new XPlanePlateChannel(xplanePluginDirs);
        // The snapshot is taken on the raising thread before the handoff, so the background
        // publish works on a fixed state.
        _plate.Changed += () =>
        {
            var state = _plate.Snapshot();
            // Публикация для X-Plane — в фоне, не в обработчике.
            Task.Run(() => _xplane.Publish(state));
        };
        _poll.Tick += (_, _) => Poll();
    }

    public SimPlate Plate => _plate;
    public IReadOnlyList<string> Alive => _alive;
    /// <summary>Изменился список живых панелей.</summary>
    public event Action? AliveChanged;

    /// <summary>Порт панели MSFS; пуст, пока сервер не слушает.</summary>
    public int? Port => _server.Port;

    /// <summary>Включён ли слой.</summary>
    public bool Running => _running;

    public void Start()
    {
        // Repeated Start is ignored, so the server and timer are never started twice.
        if (_running) return;
        _running = true;
        // A failed server start is logged but the layer stays running; the X-Plane channel and
        // polling still work.
        if (!_server.Start())
            CrashLog.Note("Плашка в симе: порты " + string.Join(", ", PlateServer.Ports) + " заняты — панель MSFS не достучится");
        _poll.Start();
        Poll();
    }

    public void Stop()
    {
        // Stop is idempotent, which also makes repeated Dispose harmless.
        if (!_running) return;
        _running = false;
        _poll.Stop();
        _plate.Hide();
        _server.Stop();
        // The alive list is emptied through SetAlive so subscribers hear that no panel is alive.
        SetAlive([]);
    }

    public void Dispose() => Stop();

    /// <summary>Можно ли показать: слой включён и хоть одна панель жива. Перед ответом освежает список живых.</summary>
    public bool CanShow
    {
        get
        {
            if (!_running) return false;
            // Polls right before answering, so the check uses fresh liveness instead of waiting up
            // to two seconds for the timer.
            Poll();
            return _plate.AnyAlive(_now());
        }
    }

    public void Show(Control content, int opacityLevel, TimeSpan hold, bool reduced)
    {
        PlateImage image;
        // A render failure is logged and the card is dropped instead of failing the caller.
        try { image = _renderer.Render(content, opacityLevel); }
        catch (Exception ex) { CrashLog.Write("Плашка в симе: рендер карточки", ex); return; }
        _plate.Show(image, hold, reduced);
    }

    public void Hide() => _plate.Hide();

    /// <summary>
    /// Освежает список живых панелей; X-Plane отмечается по последнему отклику плагина.
    /// </summary>
    private void Poll()
    {
        // X-Plane is marked seen only when the plugin has answered at least once.
        if (_xplane.LastAlive() is { } xAlive) _plate.Seen("xplane", xAlive);
        SetAlive(_plate.Alive(_now()));
    }

    private void SetAlive(IReadOnlyList<string> now)
    {
        // Lists are compared by content and order, so the event fires only on a real change.
        if (now.SequenceEqual(_alive)) return;
        _alive = now;
        AliveChanged?.Invoke();
    }
}
