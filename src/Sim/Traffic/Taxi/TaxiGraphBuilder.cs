namespace ValdaTec.Sim.Traffic.Taxi;

/// <summary>
/// Builds a <see cref="TaxiGraph"/>: nodes are merged when closer than <see cref="MergeM"/>,
/// duplicate edges are combined, short dangling spurs are snapped onto a nearby edge, and records
/// with bogus positions or out-of-range node ids are dropped.
/// </summary>
public sealed class TaxiGraphBuilder
{
    /// <summary>Nodes closer than this merge (metres).</summary>
    public const double MergeM = 2.0;

    /// <summary>
    /// A dead-end node that isn't a parking stand and lies no further than this (metres) from another
    /// edge gets connected to that edge. Parking ends always stay as they are.
    /// </summary>
    public const double DanglingM = 15.0;

    /// <summary>Cone half-angle (degrees) around the spur's direction in which a snap target may lie.</summary>
    private const double DanglingConeDeg = 60.0;

    /// <summary>Points this close count as touching regardless of direction.</summary>
    private const double DanglingAnyM = 3.0;

    /// <summary>
    /// Must use the same equirectangular formula as TaxiGraph.ToXY; otherwise builder coordinates
    /// and graph queries disagree.
    /// </summary>
    private readonly double _refLat, _refLon, _elevFt, _cosRef;
    private readonly List<(double X, double Y, TaxiNodeKind Kind)> _nodes = [];
    private readonly List<(int A, int B, bool Oneway, double Span, bool Runway, bool Hot)> _edges = [];

    public TaxiGraphBuilder(double refLat, double refLon, double elevationFt = 0)
    {
        _refLat = refLat;
        _refLon = refLon;
        _elevFt = double.IsFinite(elevationFt) ? elevationFt : 0;
        _cosRef = Math.Max(0.01, Math.Cos(refLat * Math.PI / 180));
    }

    public int NodeCount => _nodes.Count;

    /// <summary>Add a node (lat/lon in degrees); returns its id.</summary>
    public int AddNode(double lat, double lon, TaxiNodeKind kind = TaxiNodeKind.Normal)
        => AddNodeXY((lon - _refLon) * Math.PI / 180 * TaxiGraph.EarthR * _cosRef, (lat - _refLat) * Math.PI / 180 * TaxiGraph.EarthR, kind);

    /// <summary>Add a node at a metre offset from the reference; returns its id.</summary>
    public int AddNodeXY(double eastM, double northM, TaxiNodeKind kind = TaxiNodeKind.Normal)
    {
        _nodes.Add((eastM, northM, kind));
        return _nodes.Count - 1;
    }

    /// <summary>
    /// Add a taxiway edge between two node ids. <paramref name="oneway"/> = drive A→B only (a
    /// one-way taxiway). Null/non-finite/non-positive span = no limit.
    /// </summary>
    public void AddEdge(int a, int b, bool oneway = false, double? maxSpanM = null, bool runway = false, bool hotZone = false)
        => _edges.Add((a, b, oneway, maxSpanM is { } v && double.IsFinite(v) && v > 0 ? v : double.PositiveInfinity, runway, hotZone));

    public TaxiGraph? Build()
    {
        // Same cell-key packing as TaxiGraph.Cells, including the uint cast for negative indices.
        static long Key(int cx, int cy) => ((long)cx << 32) ^ (uint)cy;

        var n = _nodes.Count;
        var cls = new int[n];
        var ux = new List<double>();
        var uy = new List<double>();
        var ukind = new List<TaxiNodeKind>();
        var grid = new Dictionary<long, List<int>>();
        for (var i = 0; i < n; i++)
        {
            var (x, y, kind) = _nodes[i];
            // editor_parser writes (999,999,0.0) for ARINC null lat/lon — not a position.
            if (!double.IsFinite(x) || !double.IsFinite(y) || Math.Abs(x) > 1e6 || Math.Abs(y) > 1e6) { cls[i] = -1; continue; }
            // The cells are MergeM wide, so any node within MergeM lies in the 3×3 neighbourhood
            // searched below.
            var bx = (int)Math.Floor(x / MergeM);
            var by = (int)Math.Floor(y / MergeM);
            var best = -1;
            // bestD starts at MergeM and the comparison is strict, so nodes exactly 2 m apart do
            // not merge.
            var bestD = MergeM;
            for (var dx = -1; dx <= 1; dx++)
                for (var dy = -1; dy <= 1; dy++)
                {
                    if (!grid.TryGetValue(Key(bx + dx, by + dy), out var bucket)) continue;
                    foreach (var s in bucket)
                    {
                        var d = Math.Sqrt(TaxiGraph.Sq(ux[s] - x) + TaxiGraph.Sq(uy[s] - y));
                        // Nodes merge greedily into the first kept representative. Chains can
                        // therefore spread: each node is within 2 m of its representative, not of
                        // every other node in the class.
                        if (d < bestD) { bestD = d; best = s; }
                    }
                }
            if (best >= 0)
            {
                cls[i] = best;
                // The merged class keeps the highest-ranked kind (Parking over HoldShort over
                // Normal), whatever order the nodes arrived in.
                if (Rank(kind) > Rank(ukind[best])) ukind[best] = kind;
                continue;
            }
            cls[i] = ux.Count;
            ux.Add(x);
            uy.Add(y);
            ukind.Add(kind);
            if (!grid.TryGetValue(Key(bx, by), out var c)) grid[Key(bx, by)] = c = [];
            // Only representatives go into the grid, so later nodes can only merge onto them,
            // never onto each other.
            c.Add(cls[i]);
        }

        // Node classes → edges, dedup by endpoint pair (duplicate ARINC rows are common).
        var merged = new List<(int A, int B, bool Oneway, double Span, bool Runway, bool Hot)>();
        var byPair = new Dictionary<(int, int), int>();
        void Put(int a, int b, bool oneway, double span, bool runway, bool hot)
        {
            if (a == b) return; // sub-2 m edge after merging — no information, skip
            // Endpoint pairs are keyed without regard to order, so A→B and B→A rows combine into
            // one edge.
            var key = a < b ? (a, b) : (b, a);
            if (byPair.TryGetValue(key, out var ei))
            {
                var fwdAb = merged[ei].A == a;        // existing half-edge A→B, matching run travels a→b
                // The existing row keeps its orientation. A contribution running the other way, or
                // one that is not one-way, makes the edge two-way, and that cannot be undone.
                var staysOneway = merged[ei].Oneway & oneway & fwdAb; // stays one-way only if every contribution runs the same way
                // Span keeps the larger limit and Runway requires every row to agree, while Hot is
                // set if any row has it.
                merged[ei] = (merged[ei].A, merged[ei].B, staysOneway, Math.Max(merged[ei].Span, span), merged[ei].Runway & runway, merged[ei].Hot | hot);
                return;
            }
            byPair[key] = merged.Count;
            merged.Add((a, b, oneway, span, runway, hot));
        }
        foreach (var e in _edges)
        {
            // Ids outside the range of added nodes are ignored silently, not thrown.
            if (e.A < 0 || e.A >= n || e.B < 0 || e.B >= n) continue;
            var a = cls[e.A];
            var b = cls[e.B];
            if (a < 0 || b < 0) continue;
            Put(a, b, e.Oneway, e.Span, e.Runway, e.Hot);
        }
        if (merged.Count == 0) return null; // every node bogus (999,999) — empty graph → caller falls back to spline lanes

        // Snap short dangling spurs onto a nearby edge. Done after node merge so a tip merged onto
        // another edge's endpoint already counts as joined.
        {
            // Degrees count merged undirected edges. incidentEdge is only meaningful for nodes of
            // degree 1, where it names the single edge.
            var deg = new int[ux.Count];
            var incidentEdge = new int[ux.Count];
            for (var k = 0; k < merged.Count; k++)
            {
                deg[merged[k].A]++;
                deg[merged[k].B]++;
                incidentEdge[merged[k].A] = k;
                incidentEdge[merged[k].B] = k;
            }
            // Edges bucketed into a query grid.
            var edgeGrid = new Dictionary<long, List<int>>();
            for (var k = 0; k < merged.Count; k++)
            {
                var edge = merged[k];
                // A separate 30 m grid. With 3×3 neighbour cells it covers any target within
                // DanglingM (15 m) of the tip.
                var bx0 = (int)Math.Floor(Math.Min(ux[edge.A], ux[edge.B]) / 30.0);
                var bx1 = (int)Math.Floor(Math.Max(ux[edge.A], ux[edge.B]) / 30.0);
                var by0 = (int)Math.Floor(Math.Min(uy[edge.A], uy[edge.B]) / 30.0);
                var by1 = (int)Math.Floor(Math.Max(uy[edge.A], uy[edge.B]) / 30.0);
                if ((long)(bx1 - bx0 + 1) * (by1 - by0 + 1) > 40_000) continue; // pathological span: skip, not explode
                for (var bx = bx0; bx <= bx1; bx++)
                    for (var by = by0; by <= by1; by++)
                    {
                        if (!edgeGrid.TryGetValue(Key(bx, by), out var bucket)) edgeGrid[Key(bx, by)] = bucket = [];
                        bucket.Add(k);
                    }
            }

            var snaps = new List<(int Tip, int To, double S, double X, double Y)>();
            for (var u = 0; u < ux.Count; u++)
            {
                // Only true dead ends are snapped, and parking stands are never moved.
                if (deg[u] != 1 || ukind[u] == TaxiNodeKind.Parking) continue;
                var edge = merged[incidentEdge[u]];
                var far = edge.A == u ? edge.B : edge.A;
                // The direction points from the far end toward the tip, so the cone below looks
                // ahead of the spur, beyond its end.
                var dirX = ux[u] - ux[far];
                var dirY = uy[u] - uy[far];
                var dirL = Math.Sqrt(dirX * dirX + dirY * dirY);
                if (dirL < 1e-6) continue;
                dirX /= dirL; dirY /= dirL;

                var bxd = (int)Math.Floor(ux[u] / 30.0);
                var byd = (int)Math.Floor(uy[u] / 30.0);
                (int To, double S, double X, double Y, double Dist)? best = null;
                var considered = new HashSet<int>();
                for (var dx = -1; dx <= 1; dx++)
                    for (var dy = -1; dy <= 1; dy++)
                    {
                        if (!edgeGrid.TryGetValue(Key(bxd + dx, byd + dy), out var bucket)) continue;
                        foreach (var k in bucket)
                        {
                            if (k == incidentEdge[u] || !considered.Add(k)) continue;
                            var other = merged[k];
                            // Edges that share the tip or its far node are skipped, so a spur
                            // cannot snap back onto its own neighbourhood.
                            if (other.A == u || other.B == u || other.A == far || other.B == far) continue;
                            var pt = TaxiGraph.ProjectSeg(ux[other.A], uy[other.A], ux[other.B], uy[other.B], ux[u], uy[u]);
                            if (pt.Dist > DanglingM) continue;
                            if (pt.Dist > DanglingAnyM // further away, the target must lie ahead of the spur
                                && ((pt.PX - ux[u]) * dirX + (pt.PY - uy[u]) * dirY) / pt.Dist < Math.Cos(DanglingConeDeg * Math.PI / 180)) continue;
                            if (best is null || pt.Dist < best.Value.Dist) best = (k, pt.S, pt.PX, pt.PY, pt.Dist);
                        }
                    }
                if (best is not { } b) continue;
                snaps.Add((u, b.To, b.S, b.X, b.Y));
            }
            if (snaps.Count > 0)
            {
                var snapsByEdge = new Dictionary<int, List<(double Frac, int Node)>>();
                var movedTips = new List<(int Tip, int To, double Span)>();
                // Snaps are sorted by edge and then by position along it, so sibling splits are
                // created in order along the edge.
                foreach (var s in snaps.OrderBy(s => s.To).ThenBy(s => s.S))
                {
                    var crossing = merged[s.To];
                    var eLen = Math.Sqrt(TaxiGraph.Sq(ux[crossing.B] - ux[crossing.A]) + TaxiGraph.Sq(uy[crossing.B] - uy[crossing.A]));
                    int target;
                    // Hits within 0.5 m of an endpoint reuse that endpoint instead of creating a
                    // sliver edge.
                    if (s.S * eLen < 0.5) target = crossing.A;
                    else if ((1 - s.S) * eLen < 0.5) target = crossing.B;
                    else
                    {
                        if (!snapsByEdge.TryGetValue(s.To, out var siblings)) snapsByEdge[s.To] = siblings = [];
                        // Two tips landing within 1 m of each other on the same edge share a
                        // single split node.
                        var shared = siblings.FindIndex(p => Math.Abs(p.Frac - s.S) * eLen < 1);
                        if (shared >= 0) target = siblings[shared].Node;
                        else
                        {
                            target = ux.Count;
                            ux.Add(s.X);
                            uy.Add(s.Y);
                            ukind.Add(TaxiNodeKind.Normal);
                            siblings.Add((s.S, target));
                        }
                    }
                    var tipEdge = merged[incidentEdge[s.Tip]];
                    // The connector inherits the spur's span limit, but it is always two-way, not
                    // runway, and not hot.
                    movedTips.Add((s.Tip, target, tipEdge.Span));
                }
                var rebuilt = new List<(int A, int B, bool Oneway, double Span, bool Runway, bool Hot)>();
                for (var k = 0; k < merged.Count; k++)
                {
                    if (!snapsByEdge.TryGetValue(k, out var sibs))
                    {
                        rebuilt.Add(merged[k]);
                        continue;
                    }
                    var e = merged[k];
                    var prev = e.A;
                    // The split edge is replaced by a chain A→n1→…→B, and every piece carries the
                    // original attributes.
                    foreach (var sib in sibs.OrderBy(p => p.Frac))
                    {
                        rebuilt.Add((prev, sib.Node, e.Oneway, e.Span, e.Runway, e.Hot));
                        prev = sib.Node;
                    }
                    rebuilt.Add((prev, e.B, e.Oneway, e.Span, e.Runway, e.Hot));
                }
                merged.Clear();
                byPair.Clear();
                // Pieces and connectors go back through Put, so duplicates created by snapping are
                // combined as well.
                foreach (var e in rebuilt) Put(e.A, e.B, e.Oneway, e.Span, e.Runway, e.Hot);
                foreach (var (tip, to, span) in movedTips) Put(tip, to, false, span, false, false);
            }
        }

        var nc = ux.Count;
        var remap = new int[nc];
        Array.Fill(remap, -1);
        var core = 0;
        // Nodes are renumbered in order of first use by an edge. Isolated nodes, including those
        // whose edges all collapsed, are dropped.
        foreach (var e in merged)
        {
            if (remap[e.A] < 0) remap[e.A] = core++;
            if (remap[e.B] < 0) remap[e.B] = core++;
        }
        var nx = new double[core];
        var ny = new double[core];
        var nk = new TaxiNodeKind[core];
        for (var i = 0; i < nc; i++) if (remap[i] >= 0) { nx[remap[i]] = ux[i]; ny[remap[i]] = uy[i]; nk[remap[i]] = ukind[i]; }
        var m = merged.Count;
        var ea = new int[m];
        var eb = new int[m];
        var eoneway = new bool[m];
        var erunway = new bool[m];
        var ehot = new bool[m];
        var espan = new double[m];
        for (var e = 0; e < m; e++)
        {
            var edge = merged[e];
            ea[e] = remap[edge.A];
            eb[e] = remap[edge.B];
            eoneway[e] = edge.Oneway;
            erunway[e] = edge.Runway;
            ehot[e] = edge.Hot;
            espan[e] = edge.Span;
        }
        return new TaxiGraph(_refLat, _refLon, _elevFt, nx, ny, nk, ea, eb, eoneway, erunway, ehot, espan);
    }

    private static int Rank(TaxiNodeKind k) => k switch
    {
        TaxiNodeKind.HoldShort => 1,
        TaxiNodeKind.Parking => 2, // single-class merges must not lose the stop
        _ => 0,
    };

    /// <summary>ICAO code letter (A-F, upper/lower case) to worst-case metres for that letter; unrecognised codes return null.</summary>
    public static double? SpanForCode(char code) => char.ToUpperInvariant(code) switch
    {
        'A' => 15,
        'B' => 24,
        'C' => 36,
        'D' => 52,
        'E' => 65,
        'F' => 80,
        _ => null,
    };

    /// <summary>Metre width to the worst-case metres of its code-letter bin; non-finite or non-positive widths return null.</summary>
    public static double? SpanForWidth(double widthM)
    {
        if (!double.IsFinite(widthM) || widthM <= 0) return null;
        return widthM < 10.5 ? 15.0
            : widthM < 15.0 ? 24.0
            : widthM < 18.0 ? 36.0
            : widthM < 23.0 ? 52.0
            : widthM < 25.0 ? 65.0
            : 80.0;
    }
}
