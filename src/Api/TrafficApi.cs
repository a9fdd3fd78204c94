using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ValdaTec.Api;

/// <summary>
/// One traffic snapshot from the event server. Missing fields fall back to their defaults, so an
/// old box reads as not supporting sim wind.
/// </summary>
public sealed class TrafficAnswerDto
{
    // at: the server's sample time.
    [JsonPropertyName("at")]
    public DateTime At { get; set; }

    // pollSec: the server's suggested traffic poll cadence.
    [JsonPropertyName("pollSec")]
    public int PollSec { get; set; }

    // supportsSimWind: the server's traffic box can relay crew-reported sim
    // wind; an old box simply omits it.
    [JsonPropertyName("supportsSimWind")]
    public bool SupportsSimWind { get; set; }

    [JsonPropertyName("traffic")]
    public List<TrafficItemDto> Traffic { get; set; } = new();
}

/// <summary>
/// One crew's Sim weather submission, as relayed by the traffic box.
/// </summary>
internal readonly record struct TrafficSimWind(
    string Icao,
    double FromDeg,
    double SpeedKt,
    double AgeSec);

public sealed class TrafficItemDto
{
    // Registration key; the overlay keys last-known-good state by it.
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("callsign")]
    public string? Callsign { get; set; }

    [JsonPropertyName("typeCode")]
    public string? TypeCode { get; set; }

    [JsonPropertyName("iconClass")]
    public string? IconClass { get; set; }

    [JsonPropertyName("airlineIcao")]
    public string? AirlineIcao { get; set; }

    // The publisher's own aircraft registration (the SimConnect ATC ID).
    [JsonPropertyName("registration")]
    public string? Registration { get; set; }

    [JsonPropertyName("lat")]
    public double Lat { get; set; }

    [JsonPropertyName("lon")]
    public double Lon { get; set; }

    [JsonPropertyName("altFt")]
    public double AltFt { get; set; }

    [JsonPropertyName("gsKt")]
    public double GsKt { get; set; }

    [JsonPropertyName("vsFpm")]
    public double VsFpm { get; set; }

    [JsonPropertyName("trackDeg")]
    public double TrackDeg { get; set; }

    // false = flown aircraft; true = simulated NPC.
    [JsonPropertyName("npc")]
    public bool Npc { get; set; }

    // Milliseconds since the publisher last sent this aircraft; absent on old boxes.
    [JsonPropertyName("ageMs")]
    public double? AgeMs { get; set; }

    // True heading (0..360 CW from north); null = unknown.
    [JsonPropertyName("hdgDeg")]
    public double? HdgDeg { get; set; }

    // Attitude; absent on old boxes.
    [JsonPropertyName("pitchDeg")]
    public double? PitchDeg { get; set; }

    [JsonPropertyName("bankDeg")]
    public double? BankDeg { get; set; }

    [JsonPropertyName("onGround")]
    public bool? OnGround { get; set; }

    [JsonPropertyName("aglFt")]
    public double? AglFt { get; set; }

    // Gear as a 0..1 position; FlapsPct/SpoilersPct are 0..100 percentages.
    [JsonPropertyName("gear")]
    public double? Gear { get; set; }

    [JsonPropertyName("flapsPct")]
    public double? FlapsPct { get; set; }

    [JsonPropertyName("spoilersPct")]
    public double? SpoilersPct { get; set; }

    [JsonPropertyName("lights")]
    public int? Lights { get; set; }

    [JsonPropertyName("engines")]
    public bool? Engines { get; set; }

    // The publisher's aircraft type title (Sim's TITLE sim variable).
    [JsonPropertyName("simTitle")]
    public string? SimTitle { get; set; }

    // The publisher's ground state ("stand"/"runway"/"taxi"), empty when unknown.
    [JsonPropertyName("ground")]
    public string? Ground { get; set; }

    // The taxi sub-phase under ground "taxi" ("taxiout"/"taxiin").
    [JsonPropertyName("groundPhase")]
    public string? GroundPhase { get; set; }

    [JsonPropertyName("standKey")]
    public string? StandKey { get; set; }

    [JsonPropertyName("taxiSec")]
    public double? TaxiSec { get; set; }

    [JsonPropertyName("taxiTotalSec")]
    public double? TaxiTotalSec { get; set; }

    [JsonPropertyName("airportIcao")]
    public string? AirportIcao { get; set; }

    [JsonPropertyName("runway")]
    public string? Runway { get; set; }

    [JsonPropertyName("runwayStrip")]
    public TrafficRunwayStrip? RunwayStrip { get; set; }

    [JsonPropertyName("technicalStop")]
    public bool TechnicalStop { get; set; }

    [JsonPropertyName("departInSec")]
    public double? DepartInSec { get; set; }

    [JsonPropertyName("accelKtS")]
    public double? AccelKtS { get; set; }

    [JsonPropertyName("rollSec")]
    public double? RollSec { get; set; }

    [JsonPropertyName("wingspanM")]
    public double? WingspanM { get; set; }

    // Convenience projections over the wire fields.
    public bool Live => !Npc;
    /// <summary>
    /// The ground projections are true only for NPCs; a flown aircraft never counts as on stand,
    /// runway or taxi, whatever Ground holds.
    /// </summary>
    public bool OnStand => Npc && Ground == "stand";
    public bool OnRunway => Npc && Ground == "runway";
    public bool OnTaxi => Npc && Ground == "taxi";
    /// <summary>
    /// TaxiOut and TaxiIn are true only under ground "taxi", so a stale GroundPhase on another
    /// ground state is ignored.
    /// </summary>
    public bool TaxiOut => OnTaxi && GroundPhase == "taxiout";
    public bool TaxiIn => OnTaxi && GroundPhase == "taxiin";

    /// <summary>
    /// The stand an NPC belongs to: its own id when on stand, otherwise its
    /// stand key when present.
    /// </summary>
    public string? StandKeyOf =>
        Npc ? (OnStand ? Id : (string.IsNullOrEmpty(StandKey) ? null : StandKey)) : null;

    // A plain shallow copy.
    public TrafficItemDto Copy() => (TrafficItemDto)MemberwiseClone();
}
