/*
 * Runs one polling step of the queue. It first resends stored final reports, then fetches the job
 * list. If acceptance is closed, it returns the longer pause. Otherwise, under the lock, it may
 * start the first new job in the background.
 */
using ValdaTec.Api;

namespace ValdaTec.Scenery;

public sealed partial class SceneryQueue
{
    /// <summary>
    /// Один опрос: досылает непринятые итоги, берёт список задач и, если установка не идёт,
    /// запускает следующую необработанную. Возвращает паузу до следующего опроса.
    /// </summary>
    public async Task<TimeSpan> PollOnceAsync(CancellationToken ct)
    {
        if (!_linked()) return PollEvery;
        var api = _api();

        List<KeyValuePair<string, SceneryJobReportReq>> finals;
        // The copy lets the reports be sent without holding the lock.
        lock (_sync) finals = _finals.ToList();
        foreach (var (id, req) in finals)
        {
            try { await api.ReportSceneryJobAsync(Guid.Parse(id), req, ct); }
            // сервер ответил отказом — повтор не поможет, итог снимаем
            catch (ApiException ex) when (ex.StatusCode is >= 400 and < 500)
            {
                _log($"Сценарии: итог задачи {id} не принят ({ex.StatusCode})");
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // The report stays in _finals for the next poll; a cancellation of this poll's own
                // token is not caught here and propagates.
                continue;   // связи нет — дошлём в следующий раз
            }
            // Reached after success or a 4xx rejection; either way the report is dropped.
            lock (_sync) _finals.Remove(id);
        }

        var answer = await api.GetSceneryJobsAsync(ct);
        if (answer.AcceptanceClosed)
        {
            // Logged once per closed stretch; the flag is cleared below when jobs come back.
            if (!_closedLogged) _log("Сценарии: окно принятия на сервере закрыто — опрашиваю реже");
            _closedLogged = true;
            MaybeSendInventory(ct);
            return PollWhenClosed;
        }
        _closedLogged = false;

        lock (_sync)
        {
            var fresh = answer.Jobs.Where(j => !_handled.Contains(j.Id)
                && !string.Equals(j.Id, _current?.Id, StringComparison.OrdinalIgnoreCase)).ToList();
            if (_current is null && fresh.Count > 0)
            {
                var job = _current = fresh[0];
                fresh.RemoveAt(0);
                // Linked, so cancelling the poll token also stops the job it started.
                var cancel = _currentCancel = CancellationTokenSource.CreateLinkedTokenSource(ct);
                _progress = null;
                _running = Task.Run(() => RunOneAsync(job, cancel.Token));
            }
            // The jobs still queued besides the one just started.
            _waiting = fresh.Count;
        }
        Raise();
        MaybeSendInventory(ct);
        return PollEvery;
    }
}
