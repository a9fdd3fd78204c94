/*
 * Collects recovered landing entries as detached JSON copies and later replays them in arrival
 * order into a LandingAnalyzer and a RolloutRecorder. Each entry is dispatched by the property it
 * carries (burst, frame, run, break or settle), and an entry with none of them throws. Apply does
 * not use the simulator value.
 */
namespace ValdaTec.Flight;

using System.Text.Json;

// ---------------------------------------------------------------------------
// The one place landing recovery entries are applied.

internal sealed class LandingReplay
{
    private readonly List<JsonElement> _entries = new();

    // The recording's simulator; a second, different value fails the recovery.
    public string Simulator { get; private set; }

    /// <summary>
    /// Clone gives the entry its own copy, so it stays valid after the JsonDocument it was read
    /// from is disposed.
    /// </summary>
    public void Add(JsonElement value) => _entries.Add(value.Clone());

    public void SetSimulator(string simulator)
    {
        // A null Simulator accepts any first value, and repeating the same value passes; for
        // example "A" then "A" is fine, but "A" then "B" throws.
        if (Simulator is not null && Simulator != simulator)
            throw new InvalidDataException("Recovery simulator mismatch");
        Simulator = simulator;
    }

    /// <summary>
    /// Apply does not clear the list, so calling it twice feeds every entry a second time.
    /// </summary>
    public void Apply(LandingAnalyzer landing, RolloutRecorder rollout)
    {
        foreach (var entry in _entries)
            ApplyOne(entry, landing, rollout);
    }

    internal static void ApplyOne(JsonElement entry, LandingAnalyzer landing, RolloutRecorder rollout)
    {
        // A Touchdown event fires synchronously inside Feed; it is routed to
        // the rollout recorder through a temporary hook.
        var spoilersArmed = entry.TryGetProperty("spoilers", out var s0) && s0.ValueKind != JsonValueKind.Null
            ? s0.GetBoolean() : (bool?)null;
        // The previous hook is saved so the finally block can restore it even when a feed throws.
        var captured = landing.TouchdownCaptured;
        // A missing or null spoilers property gives null; any other value goes through GetBoolean,
        // which throws unless it is a JSON boolean.
        landing.TouchdownCaptured = t => rollout.Touchdown(t, spoilersArmed);
        try
        {
            // The properties are tested in this order, so an entry holding both burst and frame is
            // fed only as a burst; run and break entries also need a numeric time property.
            if (entry.TryGetProperty("burst", out var b))
                landing.Feed(JsonSerializer.Deserialize<BurstSample>(b)
                    ?? throw new InvalidDataException("Invalid recovery burst"));
            else if (entry.TryGetProperty("frame", out var f))
                landing.FeedFrame(JsonSerializer.Deserialize<RollSample>(f));
            else if (entry.TryGetProperty("run", out var r))
                rollout.Feed(entry.GetProperty("time").GetDouble(),
                    JsonSerializer.Deserialize<ValdaTec.Sim.RunFrame>(r)
                    ?? throw new InvalidDataException("Invalid recovery rollout"));
            else if (entry.TryGetProperty("break", out var g))
                landing.BreakSegment(g.GetString() ?? throw new InvalidDataException(),
                    entry.GetProperty("time").GetDouble());
            else if (entry.TryGetProperty("settle", out _))
                landing.Settle();
            else
                throw new InvalidDataException("Invalid landing recovery input");
        }
        finally
        {
            landing.TouchdownCaptured = captured;
        }
    }
}
