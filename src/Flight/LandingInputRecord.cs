using System.Text.Json.Serialization;
using ValdaTec.Api;

namespace ValdaTec.Flight;

/// <summary>Recorded output kept in the unconfirmed input capture beside the sim inputs, under
/// the same keys as the recovery journal's items (p, s, e).</summary>
public static class LandingInputRecord
{
    public sealed record Point([property: JsonPropertyName("p")] double[] Value);
    public sealed record Sop([property: JsonPropertyName("s")] double?[] Value);
    public sealed record Event([property: JsonPropertyName("e")] TrackEventDto Value);
}
