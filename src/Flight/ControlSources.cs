using System;
using System.Collections.Generic;
using System.Linq;
using ValdaTec.Sim;

namespace ValdaTec.Flight;

/// <summary>
/// ОФИЦИАЛЬНЫЕ данные разработчика: из какой LVar какая ось какого борта и с каким знаком.
/// </summary>
public sealed class StickLvarSource
{
    /// <summary>Идентификатор ("fbw", "fenix-a320", …).</summary>
    public required string Id { get; init; }
    /// <summary>
    /// Receives the title already lower-cased by ControlSources.Match, so patterns must be written
    /// in lower case.
    /// </summary>
    public required Func<string, bool> Match { get; init; }
    /// <summary>Ось наклона/тангажа, null — ось не дана.</summary>
    public LvarAxis? Pitch { get; init; }
    /// <summary>Ось крена.</summary>
    public LvarAxis? Roll { get; init; }
    /// <summary>Педали руля направления.</summary>
    public LvarAxis? Pedals { get; init; }
    /// <summary>Все LVar, которые источник читает, — добавляются в опрос.</summary>
    public IReadOnlyList<string> LvarNames =>
        new[] { Pitch, Roll, Pedals }.Where(a => a != null).SelectMany(a => a!.Names).Distinct().ToList();

    /// <summary>
    /// Each axis the source defines replaces the standard value, even with null when none of its
    /// LVars arrived or FromRatio rejects the reading; axes left undefined keep the standard input.
    /// </summary>
    public ControlInputs Apply(ControlInputs std, IReadOnlyDictionary<string, double> lvars)
        => std with
        {
            StickPitch = Pitch != null ? Read(Pitch, lvars) : std.StickPitch,
            StickRoll = Roll != null ? Read(Roll, lvars) : std.StickRoll,
            Pedals = Pedals != null ? Read(Pedals, lvars) : std.Pedals,
        };

    /// <summary>Из перечисленных LVar, по которым пришло значение, — та, что дальше от нуля.</summary>
    private static double? Read(LvarAxis axis, IReadOnlyDictionary<string, double> lvars)
    {
        // With two sticks (captain and first officer), the one deflected further wins, so an idle
        // second stick reading 0 never masks the active one; on a tie the earlier name stays.
        double? best = null;
        foreach (var name in axis.Names)
            if (lvars.TryGetValue(name, out var raw)
                && ControlInputs.FromRatio(raw, axis.Scale) is { } v
                && (best == null || Math.Abs(v) > Math.Abs(best.Value)))
                best = v;
        return best;
    }
}

/// <summary>
/// Таблица источников: берётся первый, чей шаблон подходит к названию борта.
/// </summary>
public static class ControlSources
{
    /// <summary>
    /// Order matters: the first matching entry wins, so a title containing both "fenix" and "a320"
    /// is resolved by whichever entry comes first.
    /// </summary>
    private static readonly StickLvarSource[] Sources =
    [
        new() { Id = "fbw",
            Match = t => t.Contains("flybywire") || t.Contains("a32nx"),
            Pitch = new(1, "L:A32NX_SIDESTICK_POSITION_Y"),
            Roll = new(1, "L:A32NX_SIDESTICK_POSITION_X"),
            // RUDDER_PEDAL_POSITION — *0.01.
            Pedals = new(0.01, "L:A32NX_RUDDER_PEDAL_POSITION") },
        new() { Id = "fenix-a320",
            Match = t => t.Contains("fenix"),
            Pitch = new(0.001, "L:N_FC_SIDESTICK_CAPT_PITCH", "L:N_FC_SIDESTICK_FO_PITCH"),
            Roll = new(0.001, "L:N_FC_SIDESTICK_CAPT_BANK", "L:N_FC_SIDESTICK_FO_BANK") },
        new() { Id = "ini-a350-a340",
            Match = t => t.Contains("a350") || t.Contains("a340"),
            Pitch = new(1, "L:INI_SIDESTICK1_POSITION_Y", "L:INI_SIDESTICK2_POSITION_Y"),
            Roll = new(1, "L:INI_SIDESTICK1_POSITION_X", "L:INI_SIDESTICK2_POSITION_X"),
            Pedals = new(1, "L:INI_RUDDER_PEDAL_POSITION") },
    ];

    public static StickLvarSource? Match(string? title)
    {
        // An empty or whitespace title never matches, leaving the standard inputs in use.
        if (string.IsNullOrWhiteSpace(title)) return null;
        // Lower-cased once here so every Match lambda can compare against lower-case substrings.
        var t = title.ToLowerInvariant();
        return Sources.FirstOrDefault(s => s.Match(t));
    }
}
