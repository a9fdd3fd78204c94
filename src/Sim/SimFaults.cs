using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ValdaTec.Sim;

/// <summary>
/// Пропускает в лог каждую причину повтора только один раз до следующего подключения.
/// </summary>
public sealed class RetryReasonLog
{
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);

    /// <summary>
    /// Add returns false for a reason already seen. Comparison is ordinal, so reasons that differ
    /// only in case are logged separately.
    /// </summary>
    public bool ShouldLog(string reason) => _seen.Add(reason);

    public void Connected() => _seen.Clear();
}

/// <summary>
/// Копит RECV_EXCEPTION по кодам, чтобы предупреждение о повторяющихся
/// исключениях давало не только объём событий, но и список кодов (что именно рушится).
/// </summary>
internal sealed class SimConnectFaults
{
    /// <summary>Сколько RECV_EXCEPTION нужно набрать до предупреждения.</summary>
    public const int WarnThreshold = 20;

    private readonly object _lock = new();
    private readonly Dictionary<uint, int> _byCode = new();
    private int _total;
    private bool _warned;

    public int Total { get { lock (_lock) return _total; } }

    /// <summary>
    /// Учитывает исключение. true ровно один раз — когда порог набран впервые
    /// после сброса.
    /// </summary>
    public bool Count(uint code)
    {
        lock (_lock)
        {
            _byCode[code] = _byCode.TryGetValue(code, out var n) ? n + 1 : 1;
            _total++;

            // The warned flag makes only the call that reaches the threshold return true. With
            // threshold 20, the 20th call returns true and the 21st returns false, and so does
            // every later call until Reset. Counts keep growing after the warning.
            if (_warned || _total < WarnThreshold)
                return false;

            _warned = true;
            return true;
        }
    }

    /// <summary>Копия по-кодам для статуса; потребители могут сортировать локально.</summary>
    public IReadOnlyDictionary<uint, int> Snapshot()
    {
        // This returns a copy, so callers can sort or iterate it without holding the lock.
        lock (_lock) return new Dictionary<uint, int>(_byCode);
    }

    public void Reset()
    {
        lock (_lock)
        {
            _byCode.Clear();
            _total = 0;
            _warned = false;
        }
    }

    /// <summary>
    /// "код 5 — 496, код 27 — 8" — по возрастанию кода. Пусто, если ещё ничего не накоплено.
    /// </summary>
    public string Describe()
    {
        lock (_lock)
        {
            if (_byCode.Count == 0) return "";

            var sb = new StringBuilder();
            foreach (var kv in _byCode.OrderBy(static c => c.Key))
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append("код ").Append(kv.Key).Append(" — ").Append(kv.Value);
            }
            return sb.ToString();
        }
    }
}
