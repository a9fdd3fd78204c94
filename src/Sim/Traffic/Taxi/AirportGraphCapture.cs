/*
 * Turns one airport's taxi graph and parking list into a UTF-8 JSON payload with a size cap.
 * TryCapture normalizes the identifier and queries both sources. It reports Unavailable when
 * either result breaks the fixed limits, and Loading while either source is not ready. Build
 * converts node positions from graph coordinates to rounded latitude and longitude, copies edges
 * by index, and filters and normalizes stands. One out-of-range node, or no stand left after
 * filtering, makes the capture Unavailable. Bytes are handed out only if they fit MaxPayloadBytes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValdaTec.Sim.Traffic.Taxi;

/// <summary>
/// Freezes an already-loaded taxi graph and live parking stands into one private planner payload.
/// The capture never reads the simulator, loads geometry, or waits.
/// </summary>
internal static class AirportGraphCapture
{
    /// <summary>
    /// Node, edge and stand limits are checked before Build allocates arrays sized from the graph.
    /// </summary>
    internal const int MaxNodes = 8192;
    internal const int MaxEdges = 16384;
    internal const int MaxStands = 2048;
    /// <summary>
    /// This is 2,097,152 bytes, checked against the serialized output.
    /// </summary>
    internal const int MaxPayloadBytes = 2 * 1024 * 1024;
    private const int MaxStandNameLength = 64;

    internal static AirportGraphCaptureStatus TryCapture(string icao, AirportGraphSimulator simulator,
        ITaxiSource taxiSource, IParkingSource parkingSource, out byte[]? payload)
    {
        // The out value stays null on every path except Ready.
        payload = null;
        string? normalized = NormalizeIcao(icao);
        if (normalized is null || taxiSource is null || parkingSource is null)
        {
            return AirportGraphCaptureStatus.Unavailable;
        }

        bool graphReady = taxiSource.TryGet(normalized, out TaxiGraph? graph);
        bool parkingReady = parkingSource.TryGet(normalized, out IReadOnlyList<ParkingSpot>? parking);

        // && binds tighter than ||, so an unusable result from either source gives Unavailable
        // even while the other source is still loading.
        if (graphReady && !UsableGraph(graph) ||
            parkingReady && (parking!.Count > MaxStands || parking.Count == 0))
        {
            return AirportGraphCaptureStatus.Unavailable;
        }

        // Loading is reported only after every ready result has passed validation.
        if (!graphReady || !parkingReady)
        {
            // Initial MSFS seed and X-Plane .net load complete off-thread. Do not write a
            // graph-only artifact that can never gain stands; asking again is the attempt.
            return AirportGraphCaptureStatus.Loading;
        }

        // Build returns null when a node falls outside valid latitude or longitude, or when no
        // stand passes validation.
        Snapshot? snapshot = Build(normalized, simulator, graph!, parking!);
        if (snapshot is null)
        {
            return AirportGraphCaptureStatus.Unavailable;
        }

        // Wire names come from the JsonPropertyName attributes on the private records below.
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(snapshot);
        if (bytes.Length > MaxPayloadBytes)
        {
            return AirportGraphCaptureStatus.Unavailable;
        }

        payload = bytes;
        return AirportGraphCaptureStatus.Ready;
    }

    /// <summary>
    /// ICAO is persisted only as an exact same-airport identity. Reject anything except a
    /// short alphanumeric token before it can influence a filename or payload.
    /// </summary>
    internal static string? NormalizeIcao(string? icao)
    {
        string? value = icao?.Trim().ToUpperInvariant();
        // The value is trimmed and upper-cased before the check, so " ksea " becomes "KSEA".
        // Length must be 3 to 7 and every character an ASCII letter or digit; anything else gives
        // null.
        return value is { Length: >= 3 and <= 7 } && value.All(char.IsAsciiLetterOrDigit)
            ? value
            : null;
    }

    /// <summary>
    /// A graph must have at least one edge not flagged as runway, so an all-runway graph is
    /// rejected.
    /// </summary>
    private static bool UsableGraph([NotNullWhen(true)] TaxiGraph? graph) =>
        graph is { NodeCount: >= 2 and <= MaxNodes, EdgeCount: > 0 and <= MaxEdges } &&
        ValidPosition(graph.RefLat, graph.RefLon) && double.IsFinite(graph.ElevationFt) &&
        graph.ERunway.Any(static runway => !runway);

    private static Snapshot? Build(string icao, AirportGraphSimulator simulator, TaxiGraph graph,
        IReadOnlyList<ParkingSpot> parking)
    {
        // Nodes keep their graph index, so the edge endpoints copied below still point at the
        // right array entries.
        Node[] nodes = new Node[graph.NodeCount];
        for (int index = 0; index < nodes.Length; index++)
        {
            (double lat, double lon) = graph.ToLatLon(graph.X[index], graph.Y[index]);
            if (!ValidPosition(lat, lon))
            {
                return null;
            }

            // Node kinds other than HoldShort and Parking are written as "normal".
            string kind = graph.Kind[index] switch
            { TaxiNodeKind.HoldShort => "holdShort", TaxiNodeKind.Parking => "parking", _ => "normal" };
            nodes[index] = new Node(Coordinate(lat), Coordinate(lon), kind);
        }

        Edge[] edges = new Edge[graph.EdgeCount];
        for (int index = 0; index < edges.Length; index++)
        {
            // A non-finite span becomes a null maxSpanM in the JSON rather than failing the
            // capture.
            double span = graph.ESpan[index];
            edges[index] = new Edge(graph.EA[index], graph.EB[index], graph.EOneway[index],
                graph.ERunway[index], graph.EHot[index],
                double.IsFinite(span) ? Math.Round(span, 2) : null);
        }

        var stands = new List<Stand>(parking.Count);
        for (int index = 0; index < parking.Count; index++)
        {
            ParkingSpot stand = parking[index];
            // An invalid stand is skipped, unlike an invalid node, which aborts the whole capture.
            if (!ValidPosition(stand.Lat, stand.Lon) || !double.IsFinite(stand.HeadingDeg) ||
                !double.IsFinite(stand.RadiusM) || stand.RadiusM <= 0)
            {
                continue;
            }

            string kind = stand.Kind switch
            {
                ParkingKind.Gate => "gate",
                ParkingKind.Cargo => "cargo",
                ParkingKind.GaRamp => "gaRamp",
                _ => "ramp"
            };
            // The heading is rounded first and then wrapped into [0, 360). For example, -90.004
            // rounds to -90.0, then -90 % 360 + 360 = 270, and 270 % 360 = 270. A heading of 360
            // becomes 0.
            double heading = (Math.Round(stand.HeadingDeg, 2) % 360.0 + 360.0) % 360.0;
            // The fallback name uses the stand's position in the source list, counting skipped
            // stands, so index 4 gives "Stand 5".
            stands.Add(new Stand(StandName(stand.Name, index), Coordinate(stand.Lat),
                Coordinate(stand.Lon), heading, stand.RadiusM, kind));
        }

        if (stands.Count == 0)
        {
            // No stand survived validation, so there is nothing useful to hand over.
            return null;
        }

        // The version is written as 1 for every capture; anything other than
        // Msfs is labelled "xplane".
        return new Snapshot(1, icao, simulator == AirportGraphSimulator.Msfs
            ? "msfs" : "xplane", Coordinate(graph.RefLat), Coordinate(graph.RefLon),
            Math.Round(graph.ElevationFt, 1), nodes, edges, stands);
    }

    /// <summary>
    /// Both ends are inclusive, and NaN fails every comparison, so NaN is rejected too.
    /// </summary>
    private static bool ValidPosition(double lat, double lon) =>
        lat is >= -90.0 and <= 90.0 && lon is >= -180.0 and <= 180.0;

    /// <summary>
    /// Seven decimal places of a degree is about one centimetre of latitude.
    /// </summary>
    private static double Coordinate(double value) => Math.Round(value, 7);

    /// <summary>
    /// The accessibility name is display text. Keep useful apt.dat names but reject controls or
    /// unbounded values rather than letting a malformed file enlarge or corrupt the artifact.
    /// </summary>
    private static string StandName(string? name, int index)
    {
        string? value = name?.Trim();
        // A name is kept only if it is 1 to 64 characters after trimming and has no control
        // characters. Null, empty and oversize names fall back to a numbered name.
        return value is { Length: > 0 and <= MaxStandNameLength } && !value.Any(char.IsControl)
            ? value
            : $"Stand {index + 1}";
    }

    /// <summary>
    /// Edges refer to nodes by their position in Nodes, so the two arrays must be serialized in the
    /// same order.
    /// </summary>
    private sealed record Snapshot(
        [property:JsonPropertyName("version")] int Version,
        [property:JsonPropertyName("icao")] string Icao,
        [property:JsonPropertyName("source")] string Source,
        [property:JsonPropertyName("refLat")] double RefLat,
        [property:JsonPropertyName("refLon")] double RefLon,
        [property:JsonPropertyName("elevationFt")] double ElevationFt,
        [property:JsonPropertyName("nodes")] Node[] Nodes,
        [property:JsonPropertyName("edges")] Edge[] Edges,
        [property:JsonPropertyName("stands")] IReadOnlyList<Stand> Stands);

    private readonly record struct Node(
        [property:JsonPropertyName("lat")] double Lat,
        [property:JsonPropertyName("lon")] double Lon,
        [property:JsonPropertyName("kind")] string Kind);

    private readonly record struct Edge(
        [property:JsonPropertyName("from")] int From,
        [property:JsonPropertyName("to")] int To,
        [property:JsonPropertyName("oneWay")] bool OneWay,
        [property:JsonPropertyName("runway")] bool Runway,
        [property:JsonPropertyName("hotZone")] bool HotZone,
        [property:JsonPropertyName("maxSpanM")] double? MaxSpanM);

    private readonly record struct Stand(
        [property:JsonPropertyName("name")] string Name,
        [property:JsonPropertyName("lat")] double Lat,
        [property:JsonPropertyName("lon")] double Lon,
        [property:JsonPropertyName("headingDeg")] double HeadingDeg,
        [property:JsonPropertyName("radiusM")] double RadiusM,
        [property:JsonPropertyName("kind")] string Kind);
}
