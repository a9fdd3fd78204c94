/*
 * Writes one JSON line per Write call into a per-log file named from the local second and a kind,
 * with a static per-second counter keeping names distinct between instances. The file is created
 * lazily on the first Write: EnsureOpen makes the directory, prunes older flight logs and opens
 * the writer, and any failure there stops the instance from logging at all. Write serializes
 * outside the lock and writes under it. Dispose takes the same lock, so after disposal no line is
 * written and the file is not reopened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using ValdaTec.Sim;

namespace ValdaTec.Flight;

/// <summary>
/// Построчный лог полёта для отладки: по строке JSON на кадр. Один журнал — один файл.
/// Сбои записи поглощаются: это диагностика, не учёт.
/// </summary>
public sealed class DebugFlightLog : IDisposable
{
    /// <summary>
    /// Rotate keeps this many newest flight-*.jsonl files, counting the one about to be created;
    /// the pattern matches logs of every kind in the directory.
    /// </summary>
    private const int KeepFiles = 10;
    private static readonly JsonSerializerOptions JsonOpts = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    public static string Dir => // переменная окружения перенаправляет лог в свой каталог
        Environment.GetEnvironmentVariable("VAT_DEBUGLOG_DIR") is { Length: > 0 } d
            ? d : Path.Combine(Config.AppConfig.DebugDir, "debug");
    private readonly object _lock = new();
    private static readonly object NamesLock = new();
    /// <summary>
    /// _namesStamp is the second that the counters in IssuedThisSecond belong to; the counters are
    /// per kind, case-insensitive, and are cleared when a different stamp arrives.
    /// </summary>
    private static string _namesStamp = "";
    private static readonly Dictionary<string, int> IssuedThisSecond = new(StringComparer.OrdinalIgnoreCase);
    private StreamWriter? _writer;
    /// <summary>
    /// _openFailed is sticky: after one failed open, EnsureOpen and Write return at once and the
    /// file is never retried.
    /// </summary>
    private bool _openFailed, _disposed;

    public DebugFlightLog(string kind)
    {
        // If the path cannot be built, FilePath stays null, which turns every Write into a no-op.
        try { FilePath = Path.Combine(Dir, UniqueName(DateTime.Now.ToString("yyyyMMdd-HHmmss"), kind)); }
        catch { FilePath = null; }
    }

    /// <summary>Имя из общего счётчика на секунду: второй журнал того же вида в ту же секунду получает «-2».</summary>
    internal static string UniqueName(string stamp, string kind)
    {
        lock (NamesLock)
        {
            if (stamp != _namesStamp) { _namesStamp = stamp; IssuedThisSecond.Clear(); }
            // Example: the first "takeoff" log in a second gets flight-<stamp>-takeoff.jsonl, and
            // a second one in the same second gets flight-<stamp>-takeoff-2.jsonl; a new stamp
            // starts counting at 1 again.
            int n = IssuedThisSecond.TryGetValue(kind, out var k) ? k + 1 : 1;
            IssuedThisSecond[kind] = n;
            return n == 1 ? $"flight-{stamp}-{kind}.jsonl" : $"flight-{stamp}-{kind}-{n}.jsonl";
        }
    }

    public string? FilePath { get; }

    private StreamWriter? EnsureOpen()
    {
        // The _disposed check runs under the caller's lock, so a Write racing Dispose cannot
        // reopen the file.
        if (_writer != null || _openFailed || _disposed || FilePath == null) return _writer;
        try
        {
            var dir = Path.GetDirectoryName(FilePath)!;
            Directory.CreateDirectory(dir);
            // Pruning runs before the new file exists, so that file is neither counted nor
            // deleted.
            Rotate(dir);
            // append: false truncates any file with the same name; AutoFlush pushes each line to
            // disk as soon as it is written.
            _writer = new StreamWriter(FilePath, append: false) { AutoFlush = true };
        }
        catch { _openFailed = true; _writer = null; }
        return _writer;
    }

    /// <summary>Отдельный файл в папке отладочных логов; сбои записи поглощаются.</summary>
    public static void WriteSideFile(string name, string content)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // This overwrites a file with the same name; Rotate prunes a side file only if its
            // name matches flight-*.jsonl.
            File.WriteAllText(Path.Combine(Dir, name), content);
        }
        catch { }
    }

    private static void Rotate(string dir)
    {
        // Files are ordered newest first by last write time, and Skip(9) spares nine of them; the
        // rest are deleted, and a failed deletion does not stop the loop.
        foreach (var f in new DirectoryInfo(dir).GetFiles("flight-*.jsonl").OrderByDescending(f => f.LastWriteTimeUtc).Skip(KeepFiles - 1))
        {
            try { f.Delete(); } catch { }
        }
    }

    public void Write(double tSec, Phase phase, SimFrame f)
    {
        // Returning early avoids serializing a frame that could not be written anyway.
        if (_openFailed || _disposed || FilePath == null) return;
        try
        {
            // Nullable readings become JSON null; tdFpm is null when the touchdown rate is exactly
            // zero, and rotorcraft is null for frames that are not rotorcraft.
            string line = JsonSerializer.Serialize(new
            {
                t = Math.Round(tSec, 1),
                phase = phase.ToString(),
                title = f.AircraftTitle,
                lat = Math.Round(f.Lat, 5),
                lon = Math.Round(f.Lon, 5),
                altMsl = Math.Round(f.AltitudeMslFt),
                altAgl = Math.Round(f.AltitudeAglFt),
                altIndicated = f.AltitudeIndicatedFt is { } ai ? (double?)Math.Round(ai) : null,
                altimeterInHg = f.AltimeterSettingInHg is { } qn ? (double?)Math.Round(qn, 2) : null,
                onGround = f.OnGround,
                ias = Math.Round(f.IasKt),
                gs = Math.Round(f.GroundSpeedKt),
                vs = Math.Round(f.VerticalSpeedFpm),
                hdg = Math.Round(f.HeadingDeg),
                pitch = Math.Round(f.PitchDeg, 1),
                bank = Math.Round(f.BankDeg, 1),
                gForce = Math.Round(f.GForce, 2),
                fuel = Math.Round(f.FuelKg),
                gear = f.GearDown,
                flaps = Math.Round(f.FlapsPercent),
                spoilerArmed = f.SpoilersArmed,
                spoilers = Math.Round(f.SpoilersPercent),
                navLight = f.NavLight,
                beacon = f.BeaconLight,
                taxi = f.TaxiLight,
                landing = f.LandingLight,
                strobe = f.StrobeLight,
                lightMask = f.LightMask,
                xpdrState = f.XpdrState,
                transponder = f.TransponderOn,
                xpdrCode = f.XpdrCode,
                ap = f.ApMaster,
                parkingBrake = f.ParkingBrake,
                overspeed = f.Overspeed,
                stall = f.Stall,
                paused = f.Paused,
                simRate = f.SimRate,
                engines = f.EngineCount,
                engineRunning = new[] { f.Engine1Running, f.Engine2Running, f.Engine3Running, f.Engine4Running },
                tdFpm = f.TouchdownFpm != 0 ? (double?)Math.Round(f.TouchdownFpm) : null,
                rotorcraft = f.IsRotorcraft ? new
                {
                    engineType = f.EngineTypeCode, gearSkids = f.IsGearSkids,
                    rpmPct = R(f.RotorRpmPct), rpm = R(f.RotorRpm), torquePct = R(f.RotorTorquePct),
                    collectivePct = R(f.CollectivePct), rotorBrakePct = R(f.RotorBrakePct),
                } : null,
                lvars = f.Lvars,
            }, JsonOpts);

            lock (_lock)
                EnsureOpen()?.WriteLine(line);
        }
        catch { }
    }

    /// <summary>
    /// Rounds to one decimal and keeps a missing reading as null.
    /// </summary>
    private static double? R(double? v) => v is { } x ? Math.Round(x, 1) : null;

    public void Dispose()
    {
        lock (_lock)
        {
            // Because the flag is set under the lock, any later Write leaves EnsureOpen returning
            // null without opening a new writer.
            _disposed = true;
            try { _writer?.Dispose(); } catch { }
            _writer = null;
        }
    }
}
