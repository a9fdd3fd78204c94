using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ValdaTec.Overlay.InSim;

/// <summary>
/// Общее состояние плашки для клиентов в симуляторах: какую картинку показать, как долго
/// держать и в упрощённом ли режиме. Также хранит время последнего опроса каждого клиента
/// (<see cref="Seen"/>).
/// </summary>
public sealed class SimPlate
{
    /// <summary>Версия формата JSON; <c>app</c> отличает этот JSON от чужого</summary>
    public const int ProtocolVersion = 1;
    public const string App = "cybedex-plate";

    /// <summary>Сколько после последнего опроса клиент считается живым</summary>
    public static readonly TimeSpan AliveWindow = TimeSpan.FromSeconds(6);

    private readonly object _lock = new();
    private readonly ConcurrentDictionary<string, DateTime> _seen = new(StringComparer.Ordinal);

    private PlateState _state;

    /// <summary>Вызывается после смены состояния, в нити вызывающего</summary>
    public event Action? Changed;

    public PlateState Snapshot()
    {
        // PlateState is a struct, so the copy returned under the lock cannot be changed by later
        // writes.
        lock (_lock) return _state;
    }

    public void Show(PlateImage image, TimeSpan hold, bool reduced)
    {
        // Every Show bumps both Seq and Img, even when the same image is shown again, so clients
        // reload the card.
        lock (_lock) _state = _state with
        {
            Seq = _state.Seq + 1,
            Visible = true,
            Img = _state.Img + 1,
            Image = image,
            HoldMs = (int)hold.TotalMilliseconds,
            Reduced = reduced,
        };
        // Changed is raised outside the lock, so handlers that call Snapshot do not deadlock.
        Changed?.Invoke();
    }

    public void Hide()
    {
        lock (_lock)
        {
            // Hiding again while already hidden does not bump Seq and does not raise Changed.
            if (!_state.Visible) return;
            _state = _state with { Seq = _state.Seq + 1, Visible = false };
        }
        Changed?.Invoke();
    }

    /// <summary>Отмечает опрос состояния клиентом; хранится самое позднее время</summary>
    public void Seen(string client, DateTime utc)
    {
        // An older timestamp never overwrites a newer one, so polls that arrive out of order
        // cannot move a client's time back.
        _seen.AddOrUpdate(client, utc, (_, old) => utc > old ? utc : old);
    }

    /// <summary>Клиенты, опрашивавшие не позднее чем за <see cref="AliveWindow"/> до
    /// <paramref name="utcNow"/>, в порядке ordinal-сортировки</summary>
    public IReadOnlyList<string> Alive(DateTime utcNow)
        => _seen.Where(kv => utcNow - kv.Value <= AliveWindow)
                .Select(kv => kv.Key)
                .OrderBy(k => k, StringComparer.Ordinal)
                .ToList();

    /// <param name="utcNow">Текущее время UTC, передаётся вызывающим</param>
    public bool AnyAlive(DateTime utcNow)
        => _seen.Values.Any(t => utcNow - t <= AliveWindow);

    /// <summary>Строка состояния для отдачи клиенту, ручная сериализация в JSON</summary>
    public static string Json(PlateState s)
    {
        var sb = new StringBuilder(160);
        sb.Append("{\"app\":\"").Append(App).Append("\",\"v\":").Append(ProtocolVersion)
          .Append(",\"seq\":").Append(s.Seq)
          .Append(",\"visible\":").Append(s.Visible && s.Image != null ? "true" : "false")
          .Append(",\"img\":").Append(s.Img);
        if (s.Image is { } i)
        {
            // Размеры в DIP и множитель плотности
            sb.Append(",\"w\":").Append(Num(i.WidthDip))
              .Append(",\"h\":").Append(Num(i.HeightDip))
              .Append(",\"m\":").Append(Num(i.MarginDip))
              .Append(",\"scale\":").Append(Num(i.Scale));
        }
        sb.Append(",\"holdMs\":").Append(s.HoldMs)
          .Append(",\"reduced\":").Append(s.Reduced ? "true" : "false")
          .Append('}');
        return sb.ToString();
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator, so a locale with ',' cannot break the
    /// JSON.
    /// </summary>
    private static string Num(double d) => Math.Round(d, 2).ToString(CultureInfo.InvariantCulture);
}

/// <summary>
/// Неизменяемый снимок состояния плашки: <c>Seq</c> растёт при каждой смене,
/// <c>Img</c> — при каждой новой картинке
/// </summary>
public readonly record struct PlateState(
    int Seq,
    bool Visible,
    int Img,
    PlateImage? Image,
    int HoldMs,
    bool Reduced);
