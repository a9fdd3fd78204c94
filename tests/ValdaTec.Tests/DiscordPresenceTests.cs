using System.Text.Json.Nodes;
using ValdaTec.Discord;
using ValdaTec.Flight;
using ValdaTec.Stubs.Discord;

namespace ValdaTec.Tests;

/// <summary>The program's DiscordPresence against the Discord stand-in (stubs/Discord).</summary>
public class DiscordPresenceTests
{
    [Fact]
    public async Task StandInGetsTheHandshakeAndTheFlightActivityOnce()
    {
        var dir = Directory.CreateTempSubdirectory("discord-").FullName;
        var output = new StringWriter();
        using var discord = new DiscordStandIn(dir, output);
        var presence = new DiscordPresence("1234567890", _ => { }) { PipeFolder = dir };
        // Started 40 minutes ago, with the arrival 75 minutes after the start, so the snapshot is
        // mid-flight.
        var started = DateTime.UtcNow.AddMinutes(-40);
        var flight = new PresenceSnapshot(PresenceStage.InFlight, Phase.Cruise, "UUEE", "ULLI", "A320", 34600,
            started, started.AddMinutes(75));

        presence.SetEnabled(true);
        presence.Update(flight, hideRoute: false);
        await UntilAsync(output, "ACTIVITY ");
        // Sending the same snapshot again must not print a second ACTIVITY line, which
        // Assert.Single checks below.
        presence.Update(flight, hideRoute: false);
        presence.Update(flight with { Stage = PresenceStage.Hidden }, hideRoute: false);
        await UntilAsync(output, "CLEAR");

        var lines = Lines(output);
        Assert.Equal("HANDSHAKE client_id=1234567890", lines[0]);
        var activity = Assert.Single(lines, l => l.StartsWith("ACTIVITY "));
        // The line's JSON must equal DiscordActivity.Build's output for the same snapshot,
        // compared as JSON rather than as text.
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse(DiscordActivity.Build(flight, false)!),
            JsonNode.Parse(activity["ACTIVITY ".Length..])));
        Assert.Equal("CLEAR", lines[^1]);
    }

    static string[] Lines(StringWriter output)
    {
        // Reads the writer's text under a lock on the writer and drops blank lines.
        lock (output) return output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    static async Task UntilAsync(StringWriter output, string start)
    {
        // Polls every 20 ms for up to 10 seconds; on timeout, the failure message lists every line
        // printed.
        for (var end = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < end; await Task.Delay(20))
            if (Lines(output).Any(l => l.StartsWith(start))) return;
        Assert.Fail($"The stand-in printed no \"{start}\" line: {string.Join(" | ", Lines(output))}");
    }
}
