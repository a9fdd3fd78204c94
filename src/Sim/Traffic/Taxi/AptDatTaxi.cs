using System.Globalization;

namespace ValdaTec.Sim.Traffic.Taxi;

/// <summary>
/// The taxi route network of one apt.dat airport section: 1201 nodes, 1202 edges (one-way or
/// two-way; runway, or taxiway with its size letter) and 1204 active zones marking the edge before
/// them as a hot zone; the field elevation from the section's header row.
/// </summary>
public static class AptDatTaxi
{
    /// <summary>The section's taxi graph, or null when it has no usable network.</summary>
    public static TaxiGraph? Parse(IReadOnlyList<string> section)
    {
        double elevFt = 0;
        var nodes = new List<(string Id, double Lat, double Lon)>();
        var edges = new List<(string A, string B, bool Oneway, double? Span, bool Runway, bool Hot)>();
        foreach (var raw in section)
        {
            var p = raw.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0) continue;
            switch (p[0])
            {
                case "1" or "16" or "17" when p.Length > 1 && Num(p[1]) is { } e:
                    elevFt = e;
                    break;
                case "1201" when p.Length >= 5 && Num(p[1]) is { } lat && Num(p[2]) is { } lon:
                    nodes.Add((p[4], lat, lon));
                    break;
                case "1202" when p.Length >= 3:
                    string kind = p.Length >= 5 ? p[4] : "taxiway";
                    // "taxiway_C" limits the edge to size C; plain "taxiway" sets no limit.
                    double? span = kind.StartsWith("taxiway_", StringComparison.Ordinal) && kind.Length == 9
                        ? TaxiGraphBuilder.SpanForCode(kind[8]) : null;
                    edges.Add((p[1], p[2], p.Length >= 4 && p[3] == "oneway", span, kind == "runway", false));
                    break;
                case "1204" when edges.Count > 0:
                    edges[^1] = edges[^1] with { Hot = true };
                    break;
            }
        }
        if (nodes.Count == 0 || edges.Count == 0) return null;

        var b = new TaxiGraphBuilder(nodes.Average(n => n.Lat), nodes.Average(n => n.Lon), elevFt);
        var ids = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var n in nodes) ids.TryAdd(n.Id, b.AddNode(n.Lat, n.Lon));
        foreach (var e in edges)
            // An edge naming a node the section lacks is left out.
            if (ids.TryGetValue(e.A, out int a) && ids.TryGetValue(e.B, out int z))
                b.AddEdge(a, z, e.Oneway, e.Span, e.Runway, e.Hot);
        return b.Build();
    }

    private static double? Num(string s)
        => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && double.IsFinite(v) ? v : null;
}
