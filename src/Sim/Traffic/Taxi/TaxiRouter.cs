/*
 * Plans airport taxi movements on a planar taxiway graph and turns them into timed frames of
 * position, heading and speed. Departure and Arrival each try looser search rules in turn. For
 * each rule set, a fresh Search gets start connections (from the stand or the runway rollout) and
 * goal connections (to the threshold or the stand), then runs an A* over directed half-edges with
 * turn limits. The node chain it finds is joined with lead and tail points, rounded at corners by
 * SamplePath, speed-limited by TurnLimits and timed by Drive into a Frames buffer, which ToRoute
 * converts to latitude and longitude. Fit rebuilds with shorter holds and higher speed until the
 * route fits the time budget.
 */
using System.Numerics;

namespace ValdaTec.Sim.Traffic.Taxi;

/// <summary>
/// 経路 + 速度プロファイル生成。構内グラフ上でコストつき探索し、点列を整形して
/// フレーム [elapsed, x, y, hdg, kt] にする。見つからなければ緩和して再探索する（幅チェック無視 →
/// 片方向優先無視）。
/// </summary>
public static class TaxiRouter
{
    /// <summary>
    /// Metres per second in one knot; e.g. 20 kt × 0.514444 ≈ 10.29 m/s. Drive works in m/s and
    /// converts back to knots for each frame.
    /// </summary>
    internal const double MsPerKt = 0.514444;
    /// <summary>
    /// Forward-taxi acceleration and braking limits in m/s², used by Drive's forward and backward
    /// passes.
    /// </summary>
    internal const double AccelMs2 = 0.5;   // straight
    internal const double DecelMs2 = 0.9;   // straight
    /// <summary>
    /// Straight-line taxi speeds in knots for jets and light aircraft, plus the rush speed used by
    /// Fit's last stage.
    /// </summary>
    internal const double JetKt = 20, LightKt = 16, RushKt = 28;
    /// <summary>
    /// Pushback speed in knots, the pushback acceleration (also used for slowing), and the pause
    /// after the push on the first Fit stage.
    /// </summary>
    internal const double PushKt = 2.5, PushAccelMs2 = 0.25, PushWaitSec = 15;
    internal const double RushPushWaitSec = 5;
    internal const double MaxHoldSec = 30;
    /// <summary>
    /// AttachM is the radius for linking a coordinate to the graph and also the lateral window for
    /// hold-short nodes. MaxTurnDeg bounds the heading change between consecutive half-edges.
    /// PushSwingDeg is the looser bound allowed after a pushback.
    /// </summary>
    internal const double AttachM = 150, MaxTurnDeg = 100, PushSwingDeg = 135;
    private const double PushAlongMaxM = 120;   // バックアップの上限距離
    /// <summary>
    /// Speed caps in knots inside the runway exit zone: turns under 45° allow RapidExitKt, and
    /// sharper turns allow SquareExitKt.
    /// </summary>
    internal const double RapidExitKt = 35, SquareExitKt = 12;
    private const int AttachMax = 6;
    /// <summary>
    /// Cost multipliers: runway half-edges cost three times their length, and rollout starts cost
    /// 1.5 per metre travelled along the runway.
    /// </summary>
    private const double RunwayFactor = 3.0, AttachFactor = 2.0, RollFactor = 1.5;
    private const double CorridorM = 30;
    private const double ExitZoneM = 60;      // 滑走路脇からこの範囲を出口区間とみなす
    private const double BacktrackPenalty = 200.0; // 閾値より奥のゴールへの罰
    /// <summary>
    /// Turn-in-place rates in degrees per second, passed to Frames.Pivot.
    /// </summary>
    private const double PivotJetDps = 6.0, PivotLightDps = 15.0;
    private const double TurnWindowM = 15;    // 旋回量を見る窓 [m]
    private const double SampleM = 1;         // サンプル間隔 [m]
    /// <summary>
    /// How the aircraft leaves its first node: roll forward, back up first, or turn in place.
    /// </summary>
    private enum StartMode { Forward, Push, Pivot }

    /// <summary>
    /// 緩和 1 段分の探索条件。Width: 翼幅チェックを掛ける、Oneway: 片方向通行を守る。
    /// </summary>
    private readonly record struct Relax(bool Width, bool Oneway);

    /// <summary>
    /// Holds the state for one search attempt. A new instance is needed for each relaxation because
    /// Attach appends virtual nodes and half-edges that the next attempt must not see.
    /// </summary>
    private sealed class Search(TaxiGraph g, Relax relax, double span, (double x, double y) target)
    {
        public readonly TaxiGraph G = g;
        private readonly Relax _relax = relax;
        private readonly double _span = span;
        private readonly (double x, double y) _target = target;
        /// <summary>
        /// Node ids from NodeCount upward are virtual nodes stored in _vNodes.
        /// </summary>
        private readonly int _nBase = g.NodeCount;
        /// <summary>
        /// Real half-edges are numbered 2e and 2e+1 for edge e, one per direction, so ids from 2 ×
        /// EdgeCount upward are virtual halves. h &gt;&gt; 1 gives the edge and h ^ 1 the opposite
        /// direction.
        /// </summary>
        private readonly int _hBase = 2 * g.EdgeCount;

        // 仮想ノード／仮想ハーフエッジ（NodeCount を超える番号）
        private readonly List<(double x, double y)> _vNodes = [];
        /// <summary>
        /// Each virtual half records the real half whose edge attributes (runway, hot, span,
        /// one-way) it inherits.
        /// </summary>
        private readonly List<(int from, int to, int like)> _vHalves = [];
        /// <summary>
        /// Extra outgoing halves per node, real or virtual, which OutOf yields after the graph's
        /// own list.
        /// </summary>
        private readonly Dictionary<int, List<int>> _extraOut = [];
        public readonly List<StartConn> Starts = [];
        /// <summary>
        /// Goal connections keyed by node. One node may hold several, for example a direct link and
        /// a link via a runway point.
        /// </summary>
        private readonly Dictionary<int, List<GoalConn>> _goals = [];

        public void AddGoal(int node, GoalConn c)
        {
            if (!_goals.TryGetValue(node, out var l)) _goals[node] = l = [];
            l.Add(c);
        }

        /// <summary>
        /// Position lookup that hides whether a node is real or virtual.
        /// </summary>
        public (double x, double y) Pos(int n) =>
            n < _nBase ? (G.X[n], G.Y[n]) : _vNodes[n - _nBase];
        private int Like(int h) => h < _hBase ? h : _vHalves[h - _hBase].like;
        public int From(int h) => h < _hBase ? G.HFrom(h) : _vHalves[h - _hBase].from;
        public int To(int h) => h < _hBase ? G.HTo(h) : _vHalves[h - _hBase].to;
        /// <summary>
        /// Runway and Hot read the edge flag through the real half that a virtual half inherits
        /// from.
        /// </summary>
        public bool Runway(int h) => G.ERunway[Like(h) >> 1];
        public bool Hot(int h) => G.EHot[Like(h) >> 1];
        /// <summary>
        /// A half passes unless the active relaxation enforces one-way rules and the half runs
        /// against them, or enforces wingspan and the edge's ESpan is below the aircraft span.
        /// </summary>
        public bool Allowed(int h)
        {
            int like = Like(h);
            if (_relax.Oneway && G.HAgainst(like)) return false;
            if (_relax.Width && G.ESpan[like >> 1] < _span) return false;
            return true;
        }
        public IEnumerable<int> OutOf(int n)
        {
            if (n < _nBase) foreach (var h in G.Out[n]) yield return h;
            if (_extraOut.TryGetValue(n, out var l)) foreach (var h in l) yield return h;
        }
        private void AddHalf(int from, int to, int like)
        {
            // New virtual half ids continue after the existing ones, so they never collide with
            // real halves.
            int h = _hBase + _vHalves.Count;
            _vHalves.Add((from, to, like));
            if (!_extraOut.TryGetValue(from, out var l)) _extraOut[from] = l = [];
            l.Add(h);
        }

        /// <summary>
        /// 座標 (x,y) から経路付きノードへ。近いエッジ AttachMax 本だけ見る。
        /// 投影点が端点から 0.5 m 以内ならその端点、そうでなければ投影点を仮想ノードにする。
        /// asStart: 経路の第一ハーフエッジになるので仮想ノードから出るハーフを張る。
        /// </summary>
        public List<(int node, double sec)> Attach(double x, double y, bool asStart)
        {
            // Each candidate tuple holds the edge, the projection parameter t, the projected point
            // and the distance.
            var cand = new List<(int, double, double, double, double)>();
            foreach (var e in G.EdgesNear(x, y, AttachM))
            {
                if (G.ERunway[e]) continue;   // 滑走路には接続しない
                var (t, px, py, dist) = G.Project(e, x, y);
                if (dist > AttachM) continue;
                cand.Add((e, t, px, py, dist));
            }
            var res = new List<(int node, double sec)>();
            // Only the AttachMax nearest edges are used, closest first.
            foreach (var (e, t, px, py, dist) in cand.OrderBy(c => c.Item5).Take(AttachMax))
            {
                int a = G.EA[e], b = G.EB[e];
                double elen = G.ELen[e];
                int node;
                // t is the fractional position along the edge. If t × length is below 0.5 m the
                // node snaps to endpoint A; if (1 − t) × length is below 0.5 m it snaps to B. E.g.
                // a 100 m edge with t = 0.003 gives 0.3 m, so A is used and no virtual node is
                // made.
                if (t * elen < 0.5) node = a;
                else if ((1 - t) * elen < 0.5) node = b;
                else
                {
                    // An interior projection gets a fresh virtual node. For a start it gets halves
                    // out toward both endpoints; for a goal it gets halves in from both. Each
                    // reuses the edge's real half in the matching direction (2e for A→B, 2e+1 for
                    // B→A).
                    node = _nBase + _vNodes.Count;
                    _vNodes.Add((px, py));
                    if (asStart) { AddHalf(node, b, 2 * e); AddHalf(node, a, 2 * e + 1); }
                    else { AddHalf(a, node, 2 * e); AddHalf(b, node, 2 * e + 1); }
                }
                // Two edges sharing a snapped endpoint would otherwise add the same node twice;
                // the first, nearer entry keeps its distance.
                if (res.All(r => r.node != node))
                    res.Add((node, dist));
            }
            return res;
        }

        /// <summary>
        /// A* over states that are half-edges (the directed edge just travelled), so the arrival
        /// heading is known and turns can be limited and priced. Start and goal connections get
        /// their own key ranges after all half ids. Attach, Starts and AddGoal must all be done
        /// before this runs.
        /// </summary>
        public Found? Run()
        {
            if (Starts.Count == 0 || _goals.Count == 0) return null;

            // After 400,000 expansions the search gives up and returns null.
            const int cap = 400_000;   // 経路探索の上限ノード展開数
            // Start keys begin after the last virtual half, and goal keys begin after the start
            // keys, so the three ranges never overlap within one run.
            int h0 = _hBase + _vHalves.Count;   // 開始キーの起点
            var goals = new List<(int node, GoalConn c)>();
            var dist = new Dictionary<int, double>();
            var parent = new Dictionary<int, int>();
            var done = new HashSet<int>();
            var pq = new PriorityQueue<int, double>();

            for (int i = 0; i < Starts.Count; i++)
            {
                int key = h0 + i;
                dist[key] = Starts[i].Cost;
                // A start's priority is its connection cost plus the straight-line distance from
                // its node to the target.
                pq.Enqueue(key, Starts[i].Cost + H(Starts[i].Node));
            }
            int gBase = h0 + Starts.Count;
            int guard = 0;

            while (pq.TryDequeue(out int cur, out var _))
            {
                // A key may sit in the queue several times after its cost improves; only its first
                // dequeue is expanded.
                if (!done.Add(cur)) continue;   // 古い優先度の重複
                if (++guard > cap) return null;
                // Goal keys are reached only through the queue, so the first one dequeued ends the
                // search.
                if (cur >= gBase)
                    return Rebuild(cur, gBase, h0, goals, parent);
                double dc = dist[cur];
                int node;
                (double x, double y)? dir;
                double curTurn = MaxTurnDeg;
                // A start key takes its node, heading and turn limit from its StartConn. A half
                // key sits at the half's end node, heading along the half, with the default
                // MaxTurnDeg.
                if (cur >= h0)
                {
                    var st = Starts[cur - h0];
                    node = st.Node; dir = st.Dir; curTurn = st.MaxTurn;
                }
                else
                {
                    node = To(cur);
                    dir = HalfDir(cur);
                }
                // Each goal connection at this node becomes its own goal key. It is allowed only
                // if the turn from the current heading onto the goal's entry direction is within
                // the limit, and its cost adds TurnCost and the goal's own cost.
                if (_goals.TryGetValue(node, out var gl))
                    foreach (var gc in gl)
                    {
                        double turn = dir.HasValue && gc.Dir.HasValue
                            ? AngleDeg(dir.Value, gc.Dir.Value) : 0;
                        if (turn > curTurn) continue;
                        int key = gBase + goals.Count;
                        goals.Add((node, gc));
                        double cost = dc + TurnCost(turn) + gc.Cost;
                        dist[key] = cost;
                        parent[key] = cur;
                        pq.Enqueue(key, cost);
                    }
                foreach (int h in OutOf(node))
                {
                    if (done.Contains(h) || !Allowed(h)) continue;
                    // Skips the half that simply reverses the one just travelled. Start keys have
                    // no incoming half, so this check does not apply to them.
                    if (cur < h0 && From(cur) == To(h) && To(cur) == From(h)) continue;
                    var hd = HalfDir(h);
                    // Zero-length halves have no direction and are never taken.
                    if (hd is null) continue;
                    double ang = dir is { } d ? AngleDeg(d, hd.Value) : 0;
                    if (ang > curTurn) continue;
                    // Step cost is the half's length, tripled on runway edges, plus TurnCost. E.g.
                    // a 100 m runway half after a 45° turn costs 300 + 15 = 315; turns of 15° or
                    // less add nothing.
                    double hc = dc + Dist(Pos(From(h)), Pos(To(h))) * (Runway(h) ? RunwayFactor : 1)
                        + TurnCost(ang);
                    // Standard relaxation: only strictly cheaper arrivals are recorded.
                    if (!dist.TryGetValue(h, out double hdC) || hdC > hc)
                    {
                        dist[h] = hc;
                        parent[h] = cur;
                        pq.Enqueue(h, hc + H(To(h)));
                    }
                }
            }
            return null;
        }

        /// <summary>ヒューリスティックは目標までの直線距離。</summary>
        private double H(int node)
        {
            return Dist(Pos(node), _target);
        }

        /// <summary>
        /// Unit direction of the half, or null when its ends are under 1 cm apart.
        /// </summary>
        public (double x, double y)? HalfDir(int h)
        {
            var a = Pos(From(h));
            var b = Pos(To(h));
            return Dist(a, b) < 0.01 ? null : Dir(a, b);
        }

        /// <summary>
        /// Walks parents back from the goal key, collecting half keys until the first key in the
        /// start range, then reverses them into start-to-goal order.
        /// </summary>
        private Found Rebuild(int goal, int goalBase, int startBase,
            List<(int node, GoalConn)> goals,
            Dictionary<int, int> parent)
        {
            var chain = new List<int>();   // goal→start
            int x = parent[goal];
            while (x < startBase) { chain.Add(x); x = parent[x]; }
            chain.Reverse();
            var st = Starts[x - startBase];
            // The path begins with the start node, marked -1 because no half entered it. Each
            // following entry is a half's end node together with that half.
            var path = new List<(int node, int halfIn)> { (st.Node, -1) };
            foreach (int h in chain) path.Add((To(h), h));
            return new Found { Start = st, Goal = goals[goal - goalBase].Item2, Path = path };
        }

        /// <summary>
        /// Virtual nodes count as Normal.
        /// </summary>
        public TaxiNodeKind KindOf(int node) =>
            node < _nBase ? G.Kind[node] : TaxiNodeKind.Normal;
    }

    /// <summary>
    /// Start connection: the first graph node, points travelled before it, the heading at that node
    /// (null means any), extra cost, mode, the allowed first turn, and for pushes the stand-side
    /// node the push passes through.
    /// </summary>
    private sealed record StartConn(int Node, List<(double x, double y)> Lead,
        (double x, double y)? Dir, double Cost, StartMode Mode, double MaxTurn = MaxTurnDeg,
        List<(double x, double y)>? Via = null);

    /// <summary>
    /// Goal connection: points after the last graph node, the required entry direction (null means
    /// any), and extra cost.
    /// </summary>
    private sealed record GoalConn(List<(double x, double y)> Tail, (double x, double y)? Dir, double Cost);

    private sealed class Found
    {
        public required StartConn Start;
        public required GoalConn Goal;
        public required List<(int node, int halfIn)> Path;
    }

    // ------------------------------------------------------------ departure

    public static TaxiRoute? Departure(TaxiGraph g, ParkingSpot stand,
        double thrLat, double thrLon, double rwyHdgDeg, TaxiAircraft ac, double maxSec)
    {
        // A null or empty graph, a non-positive budget, or any non-finite coordinate or heading
        // gives null.
        if (g is null || g.NodeCount == 0 || maxSec <= 0) return null;
        if (!Finite(stand.Lat, stand.Lon, stand.HeadingDeg, thrLat, thrLon, rwyHdgDeg)) return null;
        var S = g.ToXY(stand.Lat, stand.Lon);
        var T = g.ToXY(thrLat, thrLon);
        var h = Unit(stand.HeadingDeg);
        var rw = Unit(rwyHdgDeg);

        // Relaxations go from strict to loose, so the first path found uses the strictest rules
        // that allow one.
        foreach (var relax in Relaxations(ac))
        {
            var s = new Search(g, relax, ac.WingspanM ?? 0, T);
            AddStandStarts(s, S, h, stand.RadiusM, ac);
            AddThresholdGoals(s, T, rw);
            var found = s.Run();
            if (found is null) continue;
            // The seed depends only on the stand name and the threshold, so the same pair always
            // gets the same hold length.
            int seed = Seed(stand.Name, thrLat, thrLon);
            return Fit(maxSec, (hold, push, straight) =>
                BuildDeparture(g, s, found, S, h, T, rw, ac, seed,
                    hold, push, straight, stand.Lat, stand.Lon, thrLat, thrLon, rwyHdgDeg));
        }
        return null;
    }

    // ------------------------------------------------------------- arrival

    public static TaxiRoute? Arrival(TaxiGraph g, double vacLat, double vacLon,
        double rwyHdgDeg, double vacKt, ParkingSpot stand, TaxiAircraft ac, double maxSec)
    {
        if (g is null || g.NodeCount == 0 || maxSec <= 0) return null;
        if (!Finite(vacLat, vacLon, rwyHdgDeg, stand.Lat, stand.Lon, stand.HeadingDeg)) return null;
        double v0 = double.IsFinite(vacKt) ? Math.Clamp(vacKt, 0, ExitZoneM) : 0;
        var V = g.ToXY(vacLat, vacLon);
        var S = g.ToXY(stand.Lat, stand.Lon);
        var h = Unit(stand.HeadingDeg);
        var rw = Unit(rwyHdgDeg);

        foreach (var relax in Relaxations(ac))
        {
            // The heuristic target here is the stand.
            var s = new Search(g, relax, ac.WingspanM ?? 0, S);
            AddRolloutStarts(s, V, rw);
            AddStandGoals(s, S, h, stand.RadiusM);
            var found = s.Run();
            if (found is null) continue;
            // Arrival ignores the hold and push-wait values of each stage; only the third stage's
            // speed change affects it.
            return Fit(maxSec, (_, _, straight) =>
                BuildArrival(g, s, found, V, rw, v0, S, h, ac, straight,
                    vacLat, vacLon, stand));
        }
        return null;
    }

    /// <summary>
    /// 生成して長さが秒数に収まらなければ段階を落とす:
    /// ホールドあり・押し出し後 15 秒待ち → ホールドなし・5 秒待ち → さらにラッシュ速度。
    /// 生成できなければそこで null、最終段で収まらなければ null（次のカスケードへ）。
    /// </summary>
    private static TaxiRoute? Fit(double maxSec, Func<double, double, double?, TaxiRoute?> build)
    {
        // Stage one passes hold -1, which asks BuildDeparture for the seeded hold, with a 15 s
        // wait after the push and normal speed. E.g. with a 300 s budget, a 320 s first build
        // falls to stage two (no hold, 5 s wait); if that takes 305 s, the rush-speed build must
        // fit or null is returned.
        var p = build(-1, PushWaitSec, null);
        if (p is null || p.DurationSec <= maxSec) return p;
        p = build(0, RushPushWaitSec, null);
        if (p is null || p.DurationSec <= maxSec) return p;
        p = build(0, RushPushWaitSec, RushKt);
        return p is not null && p.DurationSec <= maxSec ? p : null;
    }

    /// <summary>
    /// 緩和の順: 翼幅チェックあり（翼幅が分かる機種のみ）→ 翼幅チェックなし → 片方向通行も無視。
    /// </summary>
    private static IEnumerable<Relax> Relaxations(TaxiAircraft ac)
    {
        // is > 0 is false for null, so aircraft with an unknown span skip the width stage.
        if (ac.WingspanM is > 0) yield return new Relax(true, true);
        yield return new Relax(false, true);
        yield return new Relax(false, false);
    }

    /// <summary>
    /// スポットと経路をつなぐリンク。スポット中心から半径の 0.3 倍（最低 3 m）以内の駐機ノードが
    /// あればそこから出るエッジの先、さらにスポット位置を近くのエッジへ投影した取り付けを返す。
    /// </summary>
    private static IEnumerable<(int, List<(double x, double y)>, double cost)> StandLinks(
        Search s, (double x, double y) S, double radiusM, bool asStart)
    {
        var g = s.G;
        // Radius for matching a parking node: 30% of the stand radius, at least 3 m. E.g. a 40 m
        // radius gives 12 m and a 5 m radius gives 3 m; a non-finite radius counts as 0.
        double r = Math.Max(3, (double.IsFinite(radiusM) ? radiusM : 0) * 0.3);
        int node = -1;
        double best = r;
        for (int i = 0; i < g.NodeCount; i++)
        {
            if (g.Kind[i] != TaxiNodeKind.Parking) continue;
            double d = Dist(S, (g.X[i], g.Y[i]));
            // Keeps the nearest parking node inside the radius.
            if (d <= best) { best = d; node = i; }
        }
        if (node >= 0)
            foreach (int h in g.Out[node])
            {
                // For starts the outgoing half itself is checked. For goals the aircraft travels
                // the opposite way, toward the parking node, so h ^ 1 is checked instead.
                int hv = asStart ? h : h ^ 1;
                if (!s.Allowed(hv)) continue;
                int to = g.HTo(h);
                // Links off the parking node land on its neighbours, and each costs its edge
                // length.
                yield return (to, [(g.X[to], g.Y[to])], g.ELen[h >> 1]);
            }
        foreach (var (n, sec) in s.Attach(S.x, S.y, asStart))
            yield return (n, [s.Pos(n)], sec * 2);
    }

    /// <summary>
    /// スポット起点の開始接続を足す。前向きに出られなければ、ジェットは押し出し、
    /// 軽飛行機はその場旋回で出る。
    /// </summary>
    private static void AddStandStarts(Search s, (double x, double y) S, (double x, double y) h,
        double radiusM, TaxiAircraft ac)
    {
        foreach (var (n, lead, cost) in StandLinks(s, S, radiusM, true))
        {
            var p = s.Pos(n);
            // A link node within 2 m counts as being at the stand.
            if (Dist(S, p) < 2)
            {
                // A forward start keeps the stand heading as its direction of arrival.
                s.Starts.Add(new StartConn(n, [], h, cost, StartMode.Forward));
                // Light aircraft may also pivot first. This start has no initial heading, so any
                // first turn is allowed, at an extra cost of JetKt (20).
                if (ac.Light)
                    s.Starts.Add(new StartConn(n, [], null, cost + JetKt, StartMode.Pivot));
                else
                    foreach (int hh in s.OutOf(n))
                    {
                        if (!s.Allowed(hh)) continue;
                        if (s.HalfDir(hh) is not { } along) continue;
                        // Push candidates are halves leaving the node within 45° of the reverse
                        // stand heading and ending within PushAlongMaxM. The start is the half's
                        // far node facing back toward the stand, costing d × 2 + 30, with the
                        // stand node kept as Via.
                        if (TaxiRouter.AngleDeg(along, (-h.x, -h.y)) > 45) continue;
                        var np = s.Pos(s.To(hh));
                        double d = Dist(p, np);
                        if (d > PushAlongMaxM) continue;
                        s.Starts.Add(new StartConn(s.To(hh), [], (-along.x, -along.y),
                            cost + d * 2 + 30, StartMode.Push, PushSwingDeg, [p]));
                    }
                continue;
            }
            // Away from the stand, the aircraft rolls forward if the node lies within MaxTurnDeg
            // of the nose. Otherwise jets push back toward the node and then face away from the
            // stand, and light aircraft pivot.
            var dir = Dir(S, p);
            if (AngleDeg(h, dir) <= MaxTurnDeg)
                s.Starts.Add(new StartConn(n, [], dir, cost, StartMode.Forward));
            else if (!ac.Light)
                s.Starts.Add(new StartConn(n, [], (-dir.x, -dir.y), cost + 30, StartMode.Push, PushSwingDeg));
            else
                s.Starts.Add(new StartConn(n, [], dir, cost + JetKt, StartMode.Pivot));
        }
    }

    /// <summary>
    /// Every stand link becomes a goal whose tail ends exactly at the stand position.
    /// </summary>
    private static void AddStandGoals(Search s, (double x, double y) S, (double x, double y) h, double radiusM)
    {
        foreach (var (n, tail, cost) in StandLinks(s, S, radiusM, false))
        {
            var pn = s.Pos(n);
            var extra = new List<(double x, double y)>();
            double d = Dist(pn, S);
            if (d >= 2)
            {
                // 斜めに寄るときはスタンドの手前に点を置いて向きを揃えてから入る
                double along = AngleDeg(Dir(pn, S), h);
                // Example: a node 30 m from the stand at 40° off the stand heading gets a point
                // back = min(15, 15) = 15 m behind the stand along its heading, placed before the
                // stand itself.
                if (d > 10 && along >= 15 && along <= 60)
                {
                    double back = Math.Min(d * 0.5, 15);
                    extra.Add((S.x - h.x * back, S.y - h.y * back));
                }
            }
            extra.Add(S);
            // The entry direction points toward the first tail point, or is null when that point
            // is within 2 m, so no turn check applies.
            double d0 = Dist(pn, extra[0]);
            (double x, double y)? din = d0 < 2 ? null : Dir(pn, extra[0]);
            s.AddGoal(n, new GoalConn([.. extra], din, cost));
        }
    }

    /// <summary>
    /// 閾値付近のノードをゴールにする。滑走路から横に離れたノードは滑走路上の点を経由して閾値へ。
    /// 閾値より奥のノードには罰を足す。
    /// </summary>
    private static void AddThresholdGoals(Search s, (double x, double y) T, (double x, double y) rw)
    {
        var g = s.G;
        for (int i = 0; i < g.NodeCount; i++)
        {
            var p = (g.X[i], g.Y[i]);
            // Nodes within 30 m of the runway line through the threshold, from 300 m before it to
            // 1,500 m past it along rw, qualify.
            var (along, lat) = AlongLat(T, rw, p);
            if (lat > 30 || along < -300 || along > 1500) continue;
            var tail = new List<(double, double)>();
            double cost;
            (double x, double y)? din;
            // Example: a node 20 m to the side and 100 m past the threshold routes via the
            // centreline point 100 m along, costing 20 + 100 × 3 = 320, then +200 because along >
            // 20, for 520 in total. A node within 3 m of the line goes straight to the threshold
            // at its distance.
            if (lat > 3 && Math.Abs(along) >= 2)
            {
                tail.Add((T.x + rw.x * along, T.y + rw.y * along));
                cost = lat + Math.Abs(along) * 3;
            }
            else cost = Dist(p, T);
            tail.Add(T);
            if (along > 20) cost += BacktrackPenalty;
            din = tail.Count > 0 && Dist(p, tail[0]) >= 2 ? Dir(p, tail[0]) : null;
            s.AddGoal(i, new GoalConn([.. tail], din, cost));
        }
    }
    private static void AddRolloutStarts(Search s, (double x, double y) V, (double x, double y) rw)
    {
        var g = s.G;
        for (int i = 0; i < g.NodeCount; i++)
        {
            var p = (g.X[i], g.Y[i]);
            var (along, lat) = AlongLat(V, rw, p);
            // Only nodes up to 4,000 m ahead of the vacate point and within 30 m of the runway
            // line through it become rollout starts.
            if (lat > 30 || along < 0 || along > 4000) continue;
            var lead = new List<(double x, double y)>();
            // Nodes off the line get a lead point on the centreline abreast of them; those less
            // than 2 m ahead are skipped.
            if (lat > 0.3)
            {
                if (along < 2) continue;
                lead.Add((V.x + rw.x * along, V.y + rw.y * along));
            }
            // 滑走路脇のノードは滑走路上の点から向かう方向、滑走路上なら滑走路方向で始める
            (double x, double y) d0 = lat > 3 ? Dir(lead[0], p) : rw;
            // The cost favours near exits: e.g. 500 m along and 20 m to the side costs 750 + 40 =
            // 790.
            s.Starts.Add(new StartConn(i, lead, d0, along * RollFactor + lat * 2,
                StartMode.Forward));
        }
    }

    /// <summary>
    /// 曲がり角のコスト。15° 以下は 0、それを超えると角度に比例（90° で 30）。
    /// </summary>
    private static double TurnCost(double deg) => deg > 15 ? deg / 90 * 30 : 0;

    // ------------------------------------------------------ route geometry

    /// <summary>
    /// 点列の角を半径 <paramref name="r"/> 相当の円弧でつなぎ、<see cref="SampleM"/> おきにサンプルする。
    /// </summary>
    private static List<Smp> SamplePath(List<(double x, double y)> raw, double r)
    {
        // Points closer than 0.3 m to the previous kept point are dropped.
        var pts = new List<(double x, double y)>();
        foreach (var p in raw) if (pts.Count == 0 || Dist(pts[^1], p) >= 0.3) pts.Add(p);
        // 間引きで落ちた終点は最後の点を置き換えて残す
        if (pts.Count > 1 && Dist(pts[^1], raw[^1]) > 1e-9) pts[^1] = raw[^1];
        var res = new List<Smp>();
        if (pts.Count == 0) return res;
        // s is arc length and cum is the signed heading change in radians, both accumulated over
        // the emitted samples.
        double s = 0, cum = 0;
        void Emit(double x, double y, double dir)
        {
            if (res.Count > 0)
            {
                var p = res[^1];
                s += Math.Sqrt(TaxiGraph.Sq(x - p.X) + TaxiGraph.Sq(y - p.Y));
                // The heading difference is wrapped into −180…180 before summing, so going from
                // 350° to 10° adds +20°, not −340°.
                cum += (((dir - p.Dir) % 360 + 540) % 360 - 180) * Math.PI / 180;
            }
            res.Add(new Smp { X = x, Y = y, Dir = Norm(dir), S = s, Cum = cum });
        }
        // The initial heading faces the second point; a single point gets 0.
        double hd = pts.Count > 1 ? HdgOf(Dir(pts[0], pts[1])) : 0;
        Emit(pts[0].x, pts[0].y, hd);
        if (pts.Count == 1) return res;
        var cur = pts[0];
        for (int i = 1; i < pts.Count; i++)
        {
            (double x, double y) d1 = Dir(pts[i - 1], pts[i]);
            double cut = 0, delta = 0, lenCut = 0;
            (double x, double y) d2 = d1;
            // Corners exist only at interior points.
            if (i < pts.Count - 1)
            {
                d2 = Dir(pts[i], pts[i + 1]);
                delta = AngleDeg(d1, d2) * Math.PI / 180;
                // Nearly straight corners (under about 0.06°) and near reversals (179° and above)
                // are left sharp.
                if (delta > 1e-3 && delta < Math.PI - Math.PI / 180)
                {
                    // 中間のセグメントは半分までしか削らない（前後の角の分を残す）
                    double la = Dist(pts[i - 1], pts[i]), lb = Dist(pts[i], pts[i + 1]);
                    // The cut is the tangent length r × tan(δ/2), limited to half of each adjacent
                    // segment, or the whole segment for the first and last ones. E.g. r = 28 m
                    // with a 90° turn between long legs gives a 28 m cut.
                    double aa = i == 1 ? la : la / 2, bb = i == pts.Count - 2 ? lb : lb / 2;
                    cut = Math.Min(r * Math.Tan(delta / 2), Math.Min(aa, bb));
                    cut = Math.Min(cut, Dist(cur, pts[i]));   // すでに端点を越えた量は切らない
                    // The arc radius is the cut divided by tan(δ/2). It equals r unless the cut
                    // was limited, in which case it is smaller.
                    lenCut = cut / Math.Tan(delta / 2);
                }
            }
            (double x, double y) end = (pts[i].x - d1.x * cut, pts[i].y - d1.y * cut);
            double dist = Dist(cur, end);
            double segHdg = HdgOf(d1);
            // The straight part is sampled about every SampleM; e.g. 10.4 m gives 11 samples.
            int n = Math.Max(1, (int)Math.Ceiling(dist / SampleM));
            if (dist > 1e-6)
                for (int k = 1; k <= n; k++)
                    Emit(cur.x + (end.x - cur.x) * k / n, cur.y + (end.y - cur.y) * k / n, segHdg);
            cur = end;
            if (cut > 1e-6 && lenCut > 1e-6)
            {
                double cross = d1.x * d2.y - d1.y * d2.x;
                // A positive cross product means a left turn (counter-clockwise in x, y). The arc
                // centre lies on that side, one arc radius from the tangent point.
                double sgn = cross > 0 ? 1 : -1;
                (double x, double y) nrm = (-d1.y * sgn, d1.x * sgn);
                (double x, double y) cen = (cur.x + nrm.x * lenCut, cur.y + nrm.y * lenCut);
                double a0 = Math.Atan2(cur.y - cen.y, cur.x - cen.x);
                // The arc gets at least two samples; e.g. a 28 m radius over 90° is 44 m of arc,
                // giving 44 samples.
                int an = Math.Max(2, (int)Math.Ceiling(lenCut * delta / SampleM));
                for (int k = 1; k <= an; k++)
                {
                    double a = a0 + sgn * delta * k / an;
                    double xK = cen.x + lenCut * Math.Cos(a);
                    double yK = cen.y + lenCut * Math.Sin(a);
                    double dK = sgn * delta * k / an;
                    // The heading at each arc sample rotates d1 by the same angle as the position.
                    double cx = d1.x * Math.Cos(dK) - d1.y * Math.Sin(dK);
                    double cy = d1.x * Math.Sin(dK) + d1.y * Math.Cos(dK);
                    Emit(xK, yK, HdgOf((cx, cy)));
                }
                // The next straight starts at the arc's last sample, which lies on the following
                // segment.
                cur = (res[^1].X, res[^1].Y);
            }
        }
        return res;
    }

    /// <summary>
    /// 各サンプルの前後 <see cref="TurnWindowM"/> の窓で旋回量を求め、<paramref name="limitFor"/> で
    /// 上限速度にする。<see cref="Smp.Cum"/> は始まりからの累積旋回量。
    /// </summary>
    private static double[] TurnLimits(List<Smp> s, Func<int, double, double> limitFor)
    {
        int n = s.Count;
        var vmax = new double[n];
        // Two indices slide forward as k advances: i is the first sample within 15 m behind k, and
        // j is the last within 15 m ahead, so the loop runs in linear time.
        for (int i = 0, j = 0, k = 0; k < n; k++)
        {
            while (s[k].S - s[i].S > TurnWindowM) i++;
            while (j < n - 1 && s[j + 1].S - s[k].S <= TurnWindowM) j++;
            // This is the net heading change over the window of up to 30 m, in degrees. An S-bend
            // that returns to its heading counts as near zero.
            double turn = Math.Abs(s[j].Cum - s[i].Cum) * 180 / Math.PI;
            vmax[k] = limitFor(k, turn);
        }
        return vmax;
    }

    /// <summary>
    /// Caps speed by the window's turn: e.g. 60° with a 20 kt straight speed gives 10 kt. Below 15°
    /// the straight speed stands, and no cap ever exceeds it.
    /// </summary>
    internal static double TurnKt(double turnDeg, double straightKt) =>
        turnDeg < 15 ? straightKt
            : turnDeg < 45 ? Math.Min(15, straightKt)
            : turnDeg < 90 ? Math.Min(10, straightKt)
            : Math.Min(5, straightKt);
    /// <summary>
    /// 台形プロファイル。stopIdx で速度 0 にして stopSec だけ待つ。reverse は機首向きを 180°（バックアップ）。
    /// 戻り値は holdShort のサンプルに着いた時刻。
    /// </summary>
    private static double? Drive(Frames f, List<Smp> s, double[] vmax, double v0,
        int stopIdx, double stopSec, double acc, double dec, bool reverse, int holdShort = -1)
    {
        int n = s.Count;
        if (n == 0) return null;
        var v = new double[n];
        for (int k = 0; k < n; k++) v[k] = vmax[k];
        // v0 is the entry speed. v[0] keeps it, because the backward pass stops at index 1.
        v[0] = v0;
        for (int k = 1; k < n; k++)
        {
            double d = s[k].S - s[k - 1].S;
            // Forward pass: after d metres the speed is at most sqrt(v² + 2ad). E.g. from rest at
            // 0.5 m/s² over 1 m gives 1 m/s.
            v[k] = Math.Min(v[k], Math.Sqrt(v[k - 1] * v[k - 1] + 2 * acc * d));
            // Forcing zero at stopIdx makes the forward pass accelerate again from rest after the
            // stop.
            if (k == stopIdx) v[k] = 0;
        }
        // Every profile ends at rest.
        v[n - 1] = 0;
        for (int k = n - 2; k >= 1; k--)
        {
            double d = s[k + 1].S - s[k].S;
            // The backward pass applies braking, so the aircraft can stop in time at stopIdx and
            // at the end.
            v[k] = Math.Min(v[k], Math.Sqrt(v[k + 1] * v[k + 1] + 2 * dec * d));
        }
        // Reverse adds 180°, so a pushed aircraft's nose points opposite its direction of travel.
        double hdg = reverse ? 180 : 0;
        double? holdShortT = null;
        f.Add(f.Now, s[0].X, s[0].Y, s[0].Dir + hdg, v[0] / MsPerKt);
        for (int k = 1; k < n; k++)
        {
            double d = s[k].S - s[k - 1].S;
            double vSum = v[k - 1] + v[k];
            // 両端速度 0 の区間は 0.05 m/s で進める
            double dt = vSum > 1e-6 ? 2 * d / vSum : d / 0.05;
            f.Add(f.Now + dt, s[k].X, s[k].Y, s[k].Dir + hdg, v[k] / MsPerKt);
            // Length accumulates only the distance driven here, not pivots or waits.
            f.Length += d;
            // The hold-short time is the arrival time at that sample, taken before the stop wait
            // is added.
            if (k == holdShort) holdShortT ??= f.Now;
            if (k == stopIdx && stopSec > 0) f.Wait(stopSec);
        }
        return holdShortT;
    }

    /// <summary>翼幅に応じた角の丸め半径 [m]。</summary>
    private static double FilletR(TaxiAircraft ac)
    {
        // With an unknown span, light aircraft get 12 m and others 28 m.
        if (ac.WingspanM is not > 0) return ac.Light ? 12 : 28;
        double span = ac.WingspanM.Value;
        // E.g. a 35 m span gives 28 m and a 60 m span gives 45 m.
        return span <= 15 ? 12 : span <= 24 ? 20 : span <= 36 ? 28 : span <= 52 ? 36 : 45;
    }

    private static List<(double x, double y)> PathPoints(Search s, Found found)
    {
        // Route geometry is the start's lead points, then every path node, then the goal's tail
        // points.
        var pts = new List<(double x, double y)>(found.Start.Lead);
        foreach (var (node, _) in found.Path) pts.Add(s.Pos(node));
        pts.AddRange(found.Goal.Tail);
        return pts;
    }

    private static TaxiRoute BuildDeparture(TaxiGraph g, Search srch, Found found,
        (double x, double y) S, (double x, double y) h, (double x, double y) T, (double x, double y) rw,
        TaxiAircraft ac, int seed, double hold, double pushWait, double? straightKt,
        double standLat, double standLon, double thrLat, double thrLon, double rwyHdg)
    {
        var f = new Frames();
        double fillet = FilletR(ac);
        // Here the straight speed is in m/s, whereas BuildArrival keeps it in knots.
        double straight = (straightKt ?? (ac.Light ? LightKt : JetKt)) * MsPerKt;
        double dps = ac.Light ? PivotLightDps : PivotJetDps;
        var pts = PathPoints(srch, found);
        var start = srch.Pos(found.Start.Node);
        // The first frame is at the stand, with the stand heading, at rest.
        f.Add(0, S.x, S.y, HdgOf(h), 0);
        var fwd = new List<(double x, double y)>();
        if (found.Start.Mode == StartMode.Push)
        {
            // 押し出し後に向く方向: 経路上で開始点から 1 m 以上離れた最初の点へ
            (double x, double y)? next = null;
            // After the push the aircraft faces the first path point at least 1 m from the start
            // node, or the reverse of the stand heading if there is none.
            foreach (var p in pts)
                if (Dist(p, start) >= 1) { next = p; break; }
            (double x, double y) ahead = next is { } nx ? Dir(start, nx) : (-h.x, -h.y);
            // An unknown span is treated as 36 m.
            double span = ac.WingspanM is > 0 ? ac.WingspanM.Value : 36;
            var via = found.Start.Via ?? new List<(double x, double y)>();
            var first = via.Count > 0 ? via[0] : start;
            double d0 = Dist(S, first);
            double along = d0;
            for (int i = 0; i < via.Count; i++)
                along += Dist(via[i], i + 1 < via.Count ? via[i + 1] : start);
            // 前進に移る前に機体分は下がりきる
            double extra = Math.Max(10, span + 15 - along);
            var back = new List<(double x, double y)> { S };
            // Lead point behind the stand: 40% of the distance to the first push point, at most 20
            // m, added only if over 3 m.
            double lead = Math.Min(d0 * 0.4, 20);
            if (lead > 3) back.Add((S.x - h.x * lead, S.y - h.y * lead));
            back.AddRange(via);
            back.Add(start);
            (double x, double y) end = (start.x - ahead.x * extra, start.y - ahead.y * extra);
            back.Add(end);
            // The push path uses a tighter rounding radius, 60% of the forward fillet.
            var bs = SamplePath(back, fillet * 0.6);
            // Sample headings give the direction of travel, so the nose points the opposite way.
            // The aircraft pivots only if that differs from the stand heading by more than 3°.
            if (bs.Count >= 1 && AngleDeg(h, Unit(bs[0].Dir + 180)) > 3)
                f.Pivot(bs[0].Dir + 180, dps);
            var vmax = new double[bs.Count];
            Array.Fill(vmax, PushKt * MsPerKt);
            // Constant push speed cap, starting and ending at rest, with reversed heading.
            Drive(f, bs, vmax, 0, -1, 0, PushAccelMs2, PushAccelMs2, true);
            f.Wait(pushWait);
            // Forward taxi begins at the point where the push ends.
            fwd.Add(end);
            fwd.AddRange(pts);
        }
        else
        {
            fwd.Add(S);
            double d = Dist(S, start);
            // A forward start far off the nose gets an extra point straight ahead (half the
            // distance, at most 15 m), so the aircraft rolls out of the stand before turning.
            if (found.Start.Mode == StartMode.Forward && d > 10 && AngleDeg(h, Dir(S, start)) > 15)
            {
                double ahead = Math.Min(d * 0.5, 15);
                fwd.Add((S.x + h.x * ahead, S.y + h.y * ahead));
            }
            fwd.AddRange(pts);
        }
        var fs = SamplePath(fwd, fillet);
        double? holdT = null;
        if (fs.Count >= 2)
        {
            // Pivots at the start if needed; after a push this turns the nose from the push
            // heading to the taxi heading.
            if (AngleDeg(Unit(f.LastHdg), Unit(fs[0].Dir)) > 3)
                f.Pivot(fs[0].Dir, dps);
            var vmax = TurnLimits(fs, (_, turn) => TurnKt(turn, straight / MsPerKt) * MsPerKt);
            int hi = HoldIndex(srch, found, fs, T, rw, ac);
            // Hold seconds: none without a hold index, the given hold if it is non-negative,
            // otherwise seed mod 31. That gives 0 to 30 s, the same value HoldPauseSec returns.
            double holdSec = hi < 0 ? 0 : hold >= 0 ? hold : (uint)seed % 31;
            holdT = Drive(f, fs, vmax, 0, holdSec > 0 ? hi : -1, holdSec, AccelMs2, DecelMs2, false, hi);
        }
        // A final pivot lines the aircraft up with the runway.
        f.Pivot(rwyHdg, dps);
        return f.ToRoute(g, (standLat, standLon), (thrLat, thrLon), holdT);
    }

    /// <summary>
    /// 滑走路手前で止まるサンプル。滑走路の帯に最初に入るサンプルと、経路上のホールドショート
    /// （または滑走路へ入るハーフの手前）に最も近いサンプルの早い方。動き出し直後や終端間際なら -1。
    /// </summary>
    private static int HoldIndex(Search srch, Found found, List<Smp> fs,
        (double x, double y) T, (double x, double y) rw, TaxiAircraft ac)
    {
        // Lateral distance from the runway line that counts as reaching the runway: 45 m for light
        // aircraft, 90 m for spans over 52 m, otherwise 75 m.
        double near = ac.Light ? 45 : ac.WingspanM is > 52 ? 90 : 75;
        double total = fs[^1].S;
        int byZone = -1;
        for (int i = 0; i < fs.Count; i++)
        {
            var (along, lat) = AlongLat(T, rw, (fs[i].X, fs[i].Y));
            // Finds the first sample near the runway, between 300 m before and 400 m past the
            // threshold.
            if (lat <= near && along >= -300 && along <= 400) { byZone = i; break; }
        }
        int byNode = -1;
        foreach (var (node, halfIn) in found.Path)
        {
            var p = srch.Pos(node);
            var (along, lat) = AlongLat(T, rw, p);
            // Path nodes of kind HoldShort near the threshold count. Failing that, a node entered
            // by a hot half counts at that half's start point.
            bool hit = lat <= AttachM && along >= -300 && along <= 400
                && srch.KindOf(node) == TaxiNodeKind.HoldShort;
            if (!hit && halfIn >= 0 && srch.Hot(halfIn))
            {
                var q = srch.Pos(srch.From(halfIn));
                var (qa, ql) = AlongLat(T, rw, q);
                if (ql <= AttachM && qa >= -300 && qa <= 400) { p = q; hit = true; }
            }
            if (!hit) continue;
            int best = -1;
            double bestD = double.MaxValue;
            for (int i = 0; i < fs.Count; i++)
            {
                double d = Dist((fs[i].X, fs[i].Y), p);
                if (d < bestD) { bestD = d; best = i; }
            }
            // Only a sample within 30 m of the point is accepted, and the first qualifying path
            // node wins.
            if (best >= 0 && bestD < 30) { byNode = best; break; }
        }
        int idx = byZone < 0 ? byNode : byNode < 0 ? byZone : Math.Min(byZone, byNode);
        if (idx < 0) return -1;
        // A hold within 10 m of either end of the forward path is dropped.
        if (fs[idx].S < 10 || total - fs[idx].S < 10) return -1;
        return idx;
    }

    private static TaxiRoute BuildArrival(TaxiGraph g, Search srch, Found found,
        (double x, double y) V, (double x, double y) rw, double vacKt,
        (double x, double y) S, (double x, double y) h, TaxiAircraft ac, double? straightKt,
        double vacLat, double vacLon, ParkingSpot stand)
    {
        var f = new Frames();
        double fillet = FilletR(ac);
        // Straight speed stays in knots here; speeds become m/s when the limits are built.
        double straight = straightKt ?? (ac.Light ? LightKt : JetKt);
        double dps = ac.Light ? PivotLightDps : PivotJetDps;
        var raw = new List<(double x, double y)> { V };
        raw.AddRange(PathPoints(srch, found));
        var fs = SamplePath(raw, fillet);
        // The first frame is at the vacate point, with runway heading and vacate speed.
        f.Add(0, V.x, V.y, HdgOf(rw), vacKt);
        if (fs.Count >= 2)
        {
            // 出口区間: 先頭から滑走路の近くに留まっているサンプル
            var zone = new bool[fs.Count];
            for (int i = 0; i < fs.Count; i++)
            {
                var (along, lat) = AlongLat(V, rw, (fs[i].X, fs[i].Y));
                // The exit zone is the leading run of samples within 60 m of the runway line and
                // no more than 50 m behind the vacate point. It ends at the first sample outside.
                if (lat > ExitZoneM || along < -50) break;
                zone[i] = true;
            }
            // Inside the exit zone the speed may stay at the rollout speed when that is higher
            // than taxi speed.
            double roll = Math.Max(vacKt, straight);
            var vmax = TurnLimits(fs, (i, turn) => (zone[i]
                ? turn < 15 ? roll : turn < 45 ? Math.Min(RapidExitKt, roll) : Math.Min(SquareExitKt, roll)
                : TurnKt(turn, straight)) * MsPerKt);
            if (AngleDeg(rw, Unit(fs[0].Dir)) > 3)
                f.Pivot(fs[0].Dir, dps);
            // The entry speed is the last frame's speed: the vacate speed, or zero if a pivot was
            // added.
            Drive(f, fs, vmax, f.Kt[^1] * MsPerKt, -1, 0, AccelMs2, DecelMs2, false);
        }
        // A final pivot turns the aircraft to the stand heading.
        f.Pivot(stand.HeadingDeg, dps);
        return f.ToRoute(g, (vacLat, vacLon), (stand.Lat, stand.Lon));
    }

    /// <summary>原点 o から方向 dir に沿った距離と、横方向の距離（絶対値）。</summary>
    private static (double along, double lat) AlongLat((double x, double y) o, (double x, double y) dir,
        (double x, double y) p)
    {
        double dx = p.x - o.x, dy = p.y - o.y;
        // Example: origin (0,0), dir (0,1) and point (5,100) give along 100 and lat 5.
        return (dx * dir.x + dy * dir.y, Math.Abs(dir.x * dy - dir.y * dx));
    }

    private static (double x, double y) Unit(double hdgDeg)
    {
        double a = hdgDeg * Math.PI / 180;
        // Headings are measured clockwise from +y: 0° gives (0,1) and 90° gives (1,0).
        return (Math.Sin(a), Math.Cos(a));
    }

    /// <summary>
    /// Inverse of Unit, normalised to 0–360.
    /// </summary>
    private static double HdgOf((double x, double y) d) => Norm(Math.Atan2(d.x, d.y) * 180 / Math.PI);

    private static (double x, double y) Dir((double x, double y) a, (double x, double y) b)
    {
        double dx = b.x - a.x, dy = b.y - a.y, l = Math.Sqrt(dx * dx + dy * dy);
        // Coincident points get the default direction (0,1), i.e. heading 0.
        return l > 1e-12 ? (dx / l, dy / l) : (0, 1);
    }

    private static double Dist((double x, double y) a, (double x, double y) b) =>
        Math.Sqrt(TaxiGraph.Sq(b.x - a.x) + TaxiGraph.Sq(b.y - a.y));

    private static double AngleDeg((double x, double y) a, (double x, double y) b)
    {
        double d = a.x * b.x + a.y * b.y;
        // Unsigned angle from 0 to 180° between unit vectors; the clamp keeps rounding from going
        // past ±1.
        return Math.Acos(Math.Clamp(d, -1, 1)) * 180 / Math.PI;
    }

    /// <summary>
    /// Maps any angle into [0, 360): e.g. −10 gives 350.
    /// </summary>
    private static double Norm(double v) => (v % 360 + 360) % 360;

    private static bool Finite(params double[] v) => v.All(double.IsFinite);

    /// <summary>スポットと閾値から決まる 0〜30 秒のホールド時間。</summary>
    internal static double HoldPauseSec(string standName, double thrLat, double thrLon)
    {
        // The same value BuildDeparture uses for its first-stage hold.
        return (uint)Seed(standName, thrLat, thrLon) % 31;
    }

    private static int Seed(string name, double lat, double lon)
    {
        uint hash = 2166136261;
        // Coordinates are formatted to five decimals before hashing, so the seed depends on their
        // string form.
        string s = $"{name}|{lat:F5}|{lon:F5}";
        foreach (char c in s)
        {
            // An FNV-1a style 32-bit hash over the characters; the final mask keeps the result
            // non-negative.
            hash ^= c;
            hash *= 16777619;
        }

        return (int)hash & int.MaxValue;
    }

    /// <summary>生成中のフレーム列（平面座標）。</summary>
    private sealed class Frames
    {
        /// <summary>
        /// Parallel lists with one entry per frame: time in seconds, x, y, heading in degrees, and
        /// speed in knots.
        /// </summary>
        public readonly List<double> T = [];
        public readonly List<double> X = [];
        public readonly List<double> Y = [];
        public readonly List<double> H = [];
        public readonly List<double> Kt = [];
        public double Length;

        public double Now => T.Count > 0 ? T[^1] : 0;
        public double LastHdg => H[^1];
        public (double x, double y) Last => (X[^1], Y[^1]);

        public void Add(double t, double x, double y, double hdg, double kt)
        {
            // Times must increase. A frame at or before the last time either overwrites the last
            // frame when it is at the same spot, or is moved to 1 ms after it.
            if (T.Count > 0 && t <= T[^1])
            {
                // 同じ時刻・同じ位置なら最後のフレームを上書きする
                if (Math.Abs(x - X[^1]) < 1e-6 && Math.Abs(y - Y[^1]) < 1e-6)
                {
                    H[^1] = hdg;
                    Kt[^1] = kt;
                    return;
                }
                t = T[^1] + 0.001;
            }
            T.Add(t);
            X.Add(x);
            Y.Add(y);
            H.Add(Norm(hdg));
            Kt.Add(kt);
        }

        public void Wait(double sec)
        {
            if (sec <= 0 || T.Count == 0) return;
            // A wait is one frame at the same place, sec later, at speed 0.
            Add(Now + sec, X[^1], Y[^1], H[^1], 0);
        }

        /// <summary>その場で toHdg へ向き直す（10° 刻み、dps [°/s]）。</summary>
        public void Pivot(double toHdg, double dps)
        {
            if (T.Count == 0) return;
            double from = H[^1];
            // Shortest signed turn, in −180…180.
            double delta = ((toHdg - from) % 360 + 540) % 360 - 180;
            if (Math.Abs(delta) < 0.05)
            {
                H[^1] = Norm(toHdg);
                return;
            }
            // Example: 90° at 6°/s takes 9 steps of 10°, each 1.67 s, for 15 s in all.
            int steps = (int)Math.Ceiling(Math.Abs(delta) / 10);
            double dt = Math.Abs(delta) / steps / dps;
            var (x, y) = Last;
            for (int i = 1; i <= steps; i++)
                Add(Now + dt, x, y, from + delta * i / steps, 0);
        }

        public TaxiRoute ToRoute(TaxiGraph g, (double lat, double lon) first, (double lat, double lon) last,
            double? holdShortSec = null)
        {
            int n = T.Count;
            var lat = new double[n];
            var lon = new double[n];
            for (int i = 0; i < n; i++)
                (lat[i], lon[i]) = g.ToLatLon(X[i], Y[i]);
            if (n > 0)
            {
                // The first frame is pinned to the given start coordinates. Trailing frames at the
                // final x, y (for example a closing pivot) get the given end coordinates, so
                // conversion error does not shift them.
                lat[0] = first.lat;
                lon[0] = first.lon;
                // 終点に留まっているフレームは終点の座標に揃える
                for (int i = n - 1; i > 0 && Math.Abs(X[i] - X[n - 1]) < 1e-6 && Math.Abs(Y[i] - Y[n - 1]) < 1e-6; i--)
                {
                    lat[i] = last.lat;
                    lon[i] = last.lon;
                }
                lat[n - 1] = last.lat;
                lon[n - 1] = last.lon;
            }
            return new TaxiRoute(T.ToArray(), lat, lon, H.ToArray(), Kt.ToArray(), Length, g.ElevationFt, holdShortSec);
        }
    }

    /// <summary>
    /// One path sample: plane position, travel heading in degrees, arc length from the first sample
    /// in metres, and cumulative signed heading change in radians.
    /// </summary>
    private struct Smp
    {
        public double X;
        public double Y;
        public double Dir;
        public double S;
        public double Cum;
    }
}
