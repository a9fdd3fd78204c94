using ValdaTec.Api;

namespace ValdaTec.Scenery;

/// <summary>Показ фоновой работы со сценариями — для шапки главного окна.</summary>
/// <param name="Waiting">Число ожидающих задач.</param>
public sealed record SceneryQueueState(
    SceneryJobDto? Current,
    SceneryProgress? Progress,
    int Waiting);

/// <summary>
/// Очередь сценариев. По одной задаче за раз.
///
/// Опрашивает сервер, берёт следующую задачу и отдаёт её на установку снаружи:
/// установку запускает переданный делегат, очередь только показывает, что установка идёт,
/// и ловит итог ([SceneryOutcome.Result], [SceneryOutcome.PendingFinal]).
///
/// <para><b>Главное правило тут — ничего не терять.</b> Очередь помнит уже обработанные задачи
/// и итоги, которые сервер ещё не принял.</para>
///
/// Заодно в фоне собирает опись установленного и шлёт её на сервер.
/// </summary>
public sealed partial class SceneryQueue
{
    private readonly Func<ApiClient> _api;
    private readonly Func<SceneryJobDto, Action<SceneryProgress>, CancellationToken, Task<SceneryOutcome>> _run;
    private readonly Func<bool> _linked;
    private readonly Action<string> _log;

    /// <summary>Опись установленного для трекера; null — не рассказывать о нём (тесты).</summary>
    public Func<SceneryInventorySnapshot>? Inventory { get; init; }

    private SceneryJobDto? _current;
    private SceneryProgress? _progress;
    private CancellationTokenSource? _currentCancel;
    private Task? _running;
    private int _waiting;
    /// <summary>Предупредили про закрытое окно принятия — один раз, не каждый опрос.</summary>
    private bool _closedLogged;

    /// <summary>Цикл опроса; null — не запущен.</summary>
    private CancellationTokenSource? _loop;

    /// <summary>Опись: когда собрана последняя, когда и какой вид слала.</summary>
    private DateTime? _invScannedAt, _invSentAt;
    private string? _invSentSig;
    private bool _invDirty;
    private Task? _invTask;

    // ----- память задач: ничего не терять --------------------------------

    private readonly object _sync = new();

    /// <summary>
    /// Какие задачи трекер уже обработал и какие итоги ещё не приняты сервером.
    /// </summary>
    private readonly HashSet<string> _handled = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, SceneryJobReportReq> _finals = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Пробуждение: отмена задачи или успешная установка — следующий опрос сейчас.</summary>
    private readonly SemaphoreSlim _wake = new(0, 1);

    /// <summary>Шов времени для тестов.</summary>
    internal Func<DateTime> Now { get; init; } = () => DateTime.UtcNow;

    public SceneryQueue(Func<ApiClient> api,
        Func<SceneryJobDto, Action<SceneryProgress>, CancellationToken, Task<SceneryOutcome>> run,
        Func<bool> linked, Action<string> log)
    {
        _api = api;
        _run = run;
        _linked = linked;
        _log = log;
    }

    /// <summary>Событие в потоке опроса; подписчик сам уводит в UI-поток.</summary>
    public event Action<SceneryQueueState>? StateChanged;

    /// <summary>Задача окончена; вызывается в потоке опроса.</summary>
    public event Action<SceneryJobDto, SceneryOutcome>? Finished;

    /// <summary>Опрашивает, пока не остановят; сбой опроса — повтор через PollAfterError.</summary>
    public void Start()
    {
        if (_loop is not null) return;
        _loop = new CancellationTokenSource();
        var ct = _loop.Token;
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                TimeSpan wait;
                try { wait = await PollOnceAsync(ct); }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    _log($"Сценарии: опрос очереди сорвался — {ex.Message}");
                    wait = PollAfterError;
                }
                try { await _wake.WaitAsync(wait, ct); }
                catch (OperationCanceledException) { break; }
            }
        });
    }

    /// <summary>Гасит опрос; идущая установка — к выходу.</summary>
    public void Stop()
    {
        _loop?.Cancel();
        _loop = null;
        CancelCurrent();
    }

    /// <summary>Гонит прерывание только текущей установки; опрос живёт дальше.</summary>
    public void CancelCurrent()
    {
        lock (_sync) _currentCancel?.Cancel();
    }

    /// <summary>Будит опрос: что-то решилось — отменили задачу или доставка закончилась успехом.</summary>
    public void Wake()
    {
        try { _wake.Release(); }
        catch (SemaphoreFullException) { }
    }

    /// <summary>
    /// Пересобирает опись, если она помечена изменённой или давно не собиралась.
    /// Работает в фоне и не во время установки.
    /// </summary>
    private void MaybeSendInventory(CancellationToken ct)
    {
        if (Inventory is null) return;
        lock (_sync)
        {
            if (_current is not null || _invTask is { IsCompleted: false }) return;
            var now = Now();
            if (!_invDirty && _invScannedAt is { } scan && now - scan < InventoryRescanEvery) return;
            _invDirty = false;
            _invScannedAt = now;
            _invTask = Task.Run(() => SendInventoryAsync(ct));
        }
    }

    /// <summary>Собирает опись и шлёт её на сервер, если вид сменился или давно не слали.</summary>
    private async Task SendInventoryAsync(CancellationToken ct)
    {
        SceneryInventorySnapshot snap;
        try { snap = Inventory!(); }
        catch (Exception ex)
        {
            _log($"Сценарии: опись не собрана — {ex.Message}");
            return;
        }
        foreach (var dir in snap.Removed)
            _log($"Сценарии: пакет {dir} удалён из сима — убрал из реестра");

        // тот же вид недавно уже ушёл — повторно не слать
        lock (_sync)
            if (_invSentAt is { } sat && Now() - sat < InventoryResendEvery && snap.Signature == _invSentSig)
                return;

        try { await _api().PutSceneryInventoryAsync(snap.Req, ct); }
        catch (ApiException ex) when (ex.StatusCode is >= 400 and < 500)
        {
            _log($"Сценарии: опись не принята ({ex.StatusCode})");
            return;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            lock (_sync) _invDirty = true;
            return;
        }

        lock (_sync)
        {
            _invSentSig = snap.Signature;
            _invSentAt = Now();
        }
        var req = snap.Req;
        _log($"Сценарии: опись — MSFS {Part(req.MsfsFound, snap.MsfsFolders, req.Msfs.Count)}, " +
             $"X-Plane {Part(req.XPlaneFound, snap.XPlaneFolders, req.XPlane.Count)}, установлено через трекер {req.Packages.Count}");
    }

    private static string Part(bool found, int folders, int codes)
        => found ? $"{folders} папок ({codes} кодов)" : "не найден";

    /// <summary>Обычный период опроса очереди.</summary>
    public static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(15);

    /// <summary>Окно принятия закрыто: за пакетом можно не ходить — сервер всё равно его не даст.</summary>
    public static readonly TimeSpan PollWhenClosed = TimeSpan.FromMinutes(5);

    /// <summary>Опрос упал в обрыв — пробуем спустя минуту, а не каждые 15 секунд.</summary>
    public static readonly TimeSpan PollAfterError = TimeSpan.FromMinutes(1);

    /// <summary>Как часто пересобирать опись без явного повода.</summary>
    public static readonly TimeSpan InventoryRescanEvery = TimeSpan.FromMinutes(5);

    /// <summary>Опись целиком перешлётся и без изменений.</summary>
    public static readonly TimeSpan InventoryResendEvery = TimeSpan.FromMinutes(60);

    private async Task RunOneAsync(SceneryJobDto job, CancellationToken cancel)
    {
        SceneryOutcome outcome;
        try
        {
            outcome = await _run(job, p =>
            {
                lock (_sync) _progress = p;
                Raise();
            }, cancel);
        }
        catch (Exception ex)
        {
            _log($"Сценарии: {job.Icao} — сбой установки: {ex}");
            outcome = new SceneryOutcome(SceneryResult.Failed, "failed");
        }

        lock (_sync)
        {
            // Отложенную задачу не помечаем обработанной: сервер вернёт её к запуску.
            if (outcome.Result != SceneryResult.Deferred) _handled.Add(job.Id);
            if (outcome.PendingFinal is not null) _finals[job.Id] = outcome.PendingFinal;

            // установлено или уже стоит — опись пересобрать
            if (outcome.Result is SceneryResult.Installed or SceneryResult.AlreadyInstalled)
                _invDirty = true;

            _current = null;
            _progress = null;
            _currentCancel?.Dispose();
            _currentCancel = null;
        }
        Raise();

        try { Finished?.Invoke(job, outcome); } catch { }

        // не отложено — следующий опрос сразу
        if (outcome.Result != SceneryResult.Deferred)
            Wake();
    }

    private void Raise()
    {
        try { StateChanged?.Invoke(State); } catch { }
    }

    /// <summary>Снимок для шапки.</summary>
    public SceneryQueueState State
    {
        get
        {
            lock (_sync)
                return new SceneryQueueState(_current, _progress, _waiting);
        }
    }

    internal Task? Running
    {
        get
        {
            lock (_sync) return _running;
        }
    }

    internal Task? InventoryTask
    {
        get
        {
            lock (_sync) return _invTask;
        }
    }
}
