namespace ValdaTec.Sim.Traffic.Taxi;

/// <summary>
/// The CIFP ground taxi network of one airport as an immutable graph, in a local frame around the
/// field (equirectangular metres, <see cref="ToLatLon"/> the other way). Built once by
/// <see cref="TaxiGraphBuilder"/>; read by many sims concurrently (all state is fixed after build).
/// </summary>
public sealed class TaxiGraph
{
    /// <summary>
    /// Mean Earth radius in metres; ToXY and ToLatLon both use it, so the two stay exact inverses
    /// of each other.
    /// </summary>
    internal const double EarthR = 6_371_008.8;
    /// <summary>
    /// Spatial hash cell size in metres. Edges are rasterised by bounding box, so a long diagonal
    /// edge fills every cell of its box.
    /// </summary>
    internal const double CellM = 50;

    internal readonly double[] X, Y;                 // node positions, metres
    internal readonly TaxiNodeKind[] Kind;
    internal readonly int[] Comp;                    // node → connected-component id
    internal readonly int[] EA, EB;                  // edge endpoints (A→B is the forward half-edge)
    internal readonly bool[] EOneway, ERunway, EHot; // power-on constraint (forward only on a one-way taxiway), runway surface, hot zone (RAAS)
    internal readonly double[] ESpan;                // worst-case aircraft main-gear span over the edge (m); +∞ = unknown
    internal readonly double[] ELen;                 // edge length (m)
    internal readonly int[][] Out;                   // node → incident half-edges (2·edge + dir): dir 0 = A→B, dir 1 = B→A

    private readonly double _cosRef;

    private readonly Dictionary<long, List<int>> _grid = []; // spatial hash (CellM) → edges whose bbox rasters into the cell

    internal TaxiGraph(double refLat, double refLon, double elevationFt,
        double[] x, double[] y, TaxiNodeKind[] kind, int[] ea, int[] eb, bool[] oneway, bool[] runway, bool[] hot, double[] span)
    {
        RefLat = refLat;
        RefLon = refLon;
        ElevationFt = elevationFt;
        // Floored at 0.01 so that near the poles the east scale never reaches zero and ToLatLon
        // never divides by zero.
        _cosRef = Math.Max(0.01, Math.Cos(refLat * Math.PI / 180));
        X = x; Y = y; Kind = kind; EA = ea; EB = eb; EOneway = oneway; ERunway = runway; EHot = hot; ESpan = span;

        // Indexing + components.
        var n = x.Length;
        var m = ea.Length;
        ELen = new double[m];
        var tmp = new List<int>[n];
        for (var i = 0; i < n; i++) tmp[i] = new List<int>(4);
        for (var e = 0; e < m; e++)
        {
            // Lengths are measured in the local metre frame, so they are only accurate near the
            // reference point.
            ELen[e] = Math.Sqrt(Sq(x[eb[e]] - x[ea[e]]) + Sq(y[eb[e]] - y[ea[e]]));
            // Each edge adds two half-edges: 2e leaves A and 2e+1 leaves B, which is what HFrom
            // and HTo decode.
            tmp[ea[e]].Add(2 * e);
            tmp[eb[e]].Add(2 * e + 1);
            // Zero padding here because EdgesNear pads the query point instead.
            foreach (var c in Cells(x[ea[e]], y[ea[e]], x[eb[e]], y[eb[e]], 0))
            {
                if (!_grid.TryGetValue(c, out var bucket)) _grid[c] = bucket = [];
                bucket.Add(e);
            }
        }
        // Adjacency lists become fixed arrays, so the graph can be read concurrently without
        // allocation.
        Out = tmp.Select(o => o.ToArray()).ToArray();

        Comp = new int[n];
        Array.Fill(Comp, -1);
        var comps = 0;
        var stack = new Stack<int>();
        // Iterative flood fill with an explicit stack instead of recursion, so a long chain of
        // nodes cannot overflow the call stack. One-way flags are ignored, so a component means
        // undirected reachability.
        for (var s = 0; s < n; s++)
        {
            if (Comp[s] >= 0) continue;
            Comp[s] = comps;
            stack.Push(s);
            while (stack.Count > 0)
            {
                var u = stack.Pop();
                foreach (var h in Out[u])
                {
                    var v = HTo(h);
                    if (Comp[v] < 0) { Comp[v] = comps; stack.Push(v); }
                }
            }
            comps++;
        }
        ComponentCount = comps;
    }

    public double RefLat { get; }
    public double RefLon { get; }
    /// <summary>Field elevation (feet MSL) the taxi speeds are tuned at.</summary>
    public double ElevationFt { get; }
    public int NodeCount => X.Length;
    public int EdgeCount => EA.Length;
    public int ComponentCount { get; }

    internal (double X, double Y) ToXY(double lat, double lon) =>
        ((lon - RefLon) * Math.PI / 180 * EarthR * _cosRef, (lat - RefLat) * Math.PI / 180 * EarthR);

    internal (double Lat, double Lon) ToLatLon(double x, double y) =>
        (RefLat + y / EarthR * 180 / Math.PI, RefLon + x / (EarthR * _cosRef) * 180 / Math.PI);

    /// <summary>
    /// Half-edge h belongs to edge h&gt;&gt;1, and its low bit picks the direction. For example,
    /// h=7 is edge 3 traversed B→A.
    /// </summary>
    internal int HFrom(int h) => (h & 1) == 0 ? EA[h >> 1] : EB[h >> 1];
    internal int HTo(int h) => (h & 1) == 0 ? EB[h >> 1] : EA[h >> 1];
    /// <summary>Traversing half-edge <paramref name="h"/> is against a one-way taxiway's drawn direction.</summary>
    internal bool HAgainst(int h) => (h & 1) == 1 && EOneway[h >> 1];

    /// <summary>Candidate edge indices for a point query, each returned once.</summary>
    internal IEnumerable<int> EdgesNear(double x, double y, double r)
    {
        // Dedup is needed because a long edge sits in many cells, and the query box spans several
        // of them.
        var seen = new HashSet<int>();
        foreach (var c in Cells(x, y, x, y, r))
            if (_grid.TryGetValue(c, out var bucket))
                foreach (var e in bucket)
                    if (seen.Add(e))
                        yield return e;
    }

    private static IEnumerable<long> Cells(double x1, double y1, double x2, double y2, double pad)
    {
        var cx1 = (int)Math.Floor((Math.Min(x1, x2) - pad) / CellM);
        var cx2 = (int)Math.Floor((Math.Max(x1, x2) + pad) / CellM);
        var cy1 = (int)Math.Floor((Math.Min(y1, y2) - pad) / CellM);
        var cy2 = (int)Math.Floor((Math.Max(y1, y2) + pad) / CellM);
        for (var cx = cx1; cx <= cx2; cx++)
            for (var cy = cy1; cy <= cy2; cy++)
                yield return ((long)cx << 32) ^ (uint)cy;
    }

    /// <summary>Where along edge <paramref name="e"/> the point <paramref name="x"/>/<paramref name="y"/> lands: fraction s∈[0,1] from A, the projected point, and its distance in metres.</summary>
    internal (double S, double PX, double PY, double Dist) Project(int e, double x, double y)
    {
        var (ax, ay, bx, by) = (X[EA[e]], Y[EA[e]], X[EB[e]], Y[EB[e]]);
        return ProjectSeg(ax, ay, bx, by, x, y);
    }

    internal static (double S, double PX, double PY, double Dist) ProjectSeg(double ax, double ay, double bx, double by, double x, double y)
    {
        var dx = bx - ax;
        var dy = by - ay;
        var len2 = dx * dx + dy * dy;
        // A zero-length edge projects onto A (s=0) instead of dividing by zero.
        var s = len2 > 1e-12 ? Math.Clamp(((x - ax) * dx + (y - ay) * dy) / len2, 0.0, 1.0) : 0.0;
        var px = ax + dx * s;
        var py = ay + dy * s;
        return (s, px, py, Math.Sqrt(Sq(x - px) + Sq(y - py)));
    }

    internal static double Sq(double v) => v * v;
}
