/*
 * JSON snapshot of one airport's runways from a simulator: a source tag and ICAO, then runways,
 * each with a width and its threshold ends.
 */
using System.Text.Json.Serialization;

namespace ValdaTec.Sim;

/// <summary>
/// Host-side sim-runway snapshot.
/// </summary>
public sealed class SimRunwaysDto
{
    /// <summary>
    /// XPlaneRunways.Find sets "XPLANE"; empty until a builder fills it.
    /// </summary>
    [JsonPropertyName("source")] public string Source { get; set; } = "";
    [JsonPropertyName("airportIcao")] public string AirportIcao { get; set; } = "";
    [JsonPropertyName("runways")] public List<SimRunwayDto> Runways { get; set; } = new();
}

public sealed class SimRunwayDto
{
    [JsonPropertyName("widthM")] public double WidthM { get; set; }
    /// <summary>
    /// Both builders here add exactly two ends; FromCenter puts first the end reached by heading +
    /// 180 from the centre.
    /// </summary>
    [JsonPropertyName("ends")] public List<SimRunwayEndDto> Ends { get; set; } = new();
}

public sealed class SimRunwayEndDto
{
    [JsonPropertyName("ident")] public string Ident { get; set; } = "";
    /// <summary>
    /// FromCenter rounds coordinates to 7 decimals; ParseLandRunway keeps the file's values
    /// unrounded.
    /// </summary>
    [JsonPropertyName("lat")] public double Lat { get; set; }
    [JsonPropertyName("lon")] public double Lon { get; set; }
    /// <summary>Displaced-threshold length in metres; 0 when none.</summary>
    [JsonPropertyName("displacedM")] public double DisplacedM { get; set; }
}
