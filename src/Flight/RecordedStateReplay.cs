/*
 * Replays recorded journal entries into the flight trackers, sending each entry to a handler
 * chosen by which top-level property it carries. Apply walks every entry in order and ORs the
 * per-entry fault flags, so entries after a crash still replay and the result is true if any entry
 * was a crash.
 */
using System.Text.Json;
using ValdaTec.Sim;

namespace ValdaTec.Flight;

internal static class RecordedStateReplay
{
    public static bool Apply(
        IEnumerable<JsonElement> entries,
        PhaseTracker phase,
        RuleEvaluator rules,
        TeleportWatch teleport,
        LandingAnalyzer landing,
        RolloutRecorder rollout,
        Action<double, SimFrame>? mainFrame = null,
        Action<SimRunwaysDto?>? runways = null,
        Action? deviceEvidence = null)
    { var fault = false; foreach (var entry in entries) fault |= ApplyOne(entry, phase, rules, teleport, landing, rollout, mainFrame, runways, deviceEvidence); return fault; }

    internal static bool ApplyOne(
        JsonElement entry,
        PhaseTracker phase,
        RuleEvaluator rules,
        TeleportWatch teleport,
        LandingAnalyzer landing,
        RolloutRecorder rollout,
        Action<double, SimFrame>? mainFrame = null,
        Action<SimRunwaysDto?>? runways = null,
        Action? deviceEvidence = null)
    {
        // Checked first, so an entry that carries crash alongside any other key counts only as a
        // crash and forces the violation.
        if (entry.TryGetProperty("crash", out _))
        {
            rules.ForceViolation("crash");
            return true;
        }
        if (entry.TryGetProperty("rawInput", out _))
            return false;
        // A deviceConfig whose value is JSON null is consumed without counting as device evidence;
        // any other value counts.
        if (entry.TryGetProperty("deviceConfig", out var deviceConfig))
        {
            if (deviceConfig.ValueKind != JsonValueKind.Null)
                deviceEvidence?.Invoke();
            return false;
        }
        if (entry.TryGetProperty("deviceSnapshot", out _))
        {
            deviceEvidence?.Invoke();
            return false;
        }
        if (entry.TryGetProperty("runwayResult", out var runwayResult))
        {
            // A null runwayResult is passed on as null, while a body that deserializes to null
            // throws instead of passing null.
            runways?.Invoke(runwayResult.ValueKind == JsonValueKind.Null
                ? null
                : JsonSerializer.Deserialize<SimRunwaysDto>(runwayResult)
                    ?? throw new InvalidDataException("Invalid runway recovery input"));
            return false;
        }
        // Anything unmatched above that has main or category goes to flight-state replay; every
        // remaining entry is treated as landing data.
        if (entry.TryGetProperty("main", out _) || entry.TryGetProperty("category", out _))
            FlightStateReplay.ApplyOne(entry, phase, rules, teleport, mainFrame);
        else
            LandingReplay.ApplyOne(entry, landing, rollout);
        return false;
    }
}
