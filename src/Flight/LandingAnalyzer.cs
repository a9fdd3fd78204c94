using ValdaTec.Api;

namespace ValdaTec.Flight;

/// <summary>
/// Measures the landing from the burst of high-rate samples around it. Each rise of the sim's
/// on-ground flag after a real airborne run is a touchdown: its rate is the vertical speed of the
/// last airborne sample (or the sim's own touchdown figure when it latches a new one), its load the
/// G over the first second on the wheels. Contacts that follow within a short hop join the same
/// landing as bounces. A landing turns final once the runway's slope under the first seconds of
/// the roll is known (the rate is then taken against the sloped runway) or when the caller settles it.
/// The burst rows around each landing are kept for the server.
/// </summary>
public sealed class LandingAnalyzer
{
    private const double RingSec = 20, LoadSec = 1.0, SimFigureSec = 2.0, GroundHoldSec = 3.0, BounceAirSec = 5.0,
        RowsBeforeSec = 10, RowsAfterSec = 10, FlareAglFt = 50;
    private const int MaxRows = 4000;

    private readonly List<BurstSample> _ring = [];
    private readonly List<Group> _groups = [];
    private readonly List<double[]> _rows = [];
    private BurstSample? _prev;
    // The current airborne run: where it began, its highest AGL and its highest vertical speed.
    private double? _airSinceTm, _groundSinceTm;
    private double _airMaxAgl, _airMaxVs;
    // The landing a new contact joins as a bounce; null once the aircraft held the ground or the air.
    private Group? _open;
    private Touch? _last;
    private ContactPointWatch? _watch;
    private double _rowsUntilTm = double.NegativeInfinity, _lastRowTm = double.NegativeInfinity;

    /// <summary>X-Plane: the rate is corrected for the lag of its vertical speed (<see cref="XPlaneVsLag"/>).</summary>
    public bool CorrectXPlaneVsLag { get; set; }
    /// <summary>MSFS: a load factor counts only when two readings in a row hold it, not from a lone spike.</summary>
    public bool ValidateMsfsTouchdownLoad { get; set; }
    /// <summary>Raised with the recorder time of every accepted contact.</summary>
    public Action<double>? TouchdownCaptured { get; set; }
    /// <summary>Diagnostic lines: rejected contacts, contact points, runway slope.</summary>
    public Action<string>? Log { get; set; }

    /// <summary>Contacts seen in the burst and not taken as touchdowns.</summary>
    public int RejectedContacts { get; private set; }
    /// <summary>The main frame's landing figures may stand in: the burst rejected no contact.</summary>
    public bool FallbackAllowed => RejectedContacts == 0;
    /// <summary>A touchdown is measured but not final yet.</summary>
    public bool Settling => All().Any(t => !t.Done);
    /// <summary>The runway slope of a landing is still being measured from the regular frames.</summary>
    public bool NeedsRecoveryFrame => _groups.Any(g => !g.Slope.Resolved);

    public List<TouchdownDto> Touchdowns => All().Select(Dto).ToList();
    public TouchdownDto? Worst => All().MaxBy(t => Math.Abs(t.Fpm)) is { } w ? Dto(w) : null;
    public TouchdownDto? WorstFinal => All().Where(t => t.Done).MaxBy(t => Math.Abs(t.Fpm)) is { } w ? Dto(w) : null;
    /// <summary>Rows around each landing: t, AGL ft, VS fpm, G, pitch, bank, IAS kt, on ground (1/0).</summary>
    public List<double[]> Burst => _rows;

    public LandingGroup? LastLanding
    {
        get
        {
            if (_groups.Count == 0) return null;
            var g = _groups[^1];
            var first = g.Touches[0];
            var loads = g.Touches.Select(Load).OfType<double>().ToList();
            return new LandingGroup((int)first.T, (int)Math.Round(g.Touches.Max(t => Math.Abs(t.Fpm))),
                loads.Count > 0 ? Math.Round(loads.Max(), 2) : null, g.Touches.Count,
                (int)Math.Round(first.Ias), Math.Round(first.Pitch, 1), Math.Round(first.Bank, 1), g.BounceExcess);
        }
    }

    /// <summary>The flare of the last landing: rate at 50 ft against the touchdown rate.</summary>
    public FlareDto? Flare
    {
        get
        {
            if (_groups.Count == 0 || _groups[^1].At50 is not { } a) return null;
            var td = _groups[^1].Touches[0];
            return new FlareDto
            {
                VsAt50ft = (int)Math.Round(a.VsFpm),
                VsTouchdown = (int)Math.Round(td.Fpm),
                ReductionPct = a.VsFpm < 0 ? (int)Math.Round(100 * (1 - td.Fpm / a.VsFpm)) : 0,
                PitchDeltaDeg = Math.Round(td.Pitch - a.PitchDeg, 1),
            };
        }
    }

    public void Feed(BurstSample s)
    {
        if (s.Suspended) return;
        // Intervals inside the burst run on the sim's clock; a connector that sends none falls
        // back to the recorder's.
        double tm = s.Tm != 0 ? s.Tm : s.SimT != 0 ? s.SimT : s.T;
        if (tm != s.Tm) s = s with { Tm = tm };
        if (_prev is { } p && (s.Segment != p.Segment || s.Tm < p.Tm))
            BreakSegment(s.Segment != p.Segment ? s.SegmentReason ?? "новый сегмент потока" : "время сима пошло назад", p.T);

        _ring.Add(s);
        int cut = 0;
        while (cut < _ring.Count && _ring[cut].Tm < s.Tm - RingSec) cut++;
        if (cut > 0) _ring.RemoveRange(0, cut);
        if (s.Tm <= _rowsUntilTm) AddRow(s);

        // A new contact closes the touchdown before it, so its reading is not counted there.
        if (_last is { Open: true } td && !(s.OnGround && _prev is { OnGround: false })) Follow(td, s);
        if (_watch != null)
        {
            if (_watch.Expired(s)) { Log?.Invoke(_watch.Describe()); _watch = null; }
            else _watch.Observe(s);
        }

        var prev = _prev;
        _prev = s;
        if (!s.OnGround)
        {
            if (_airSinceTm is null || prev is { OnGround: true }) { _airSinceTm = s.Tm; _airMaxAgl = s.AglFt; _airMaxVs = s.VsFpm; }
            _airMaxAgl = Math.Max(_airMaxAgl, s.AglFt);
            _airMaxVs = Math.Max(_airMaxVs, s.VsFpm);
            _groundSinceTm = null;
            if (_open != null && s.Tm - _airSinceTm >= BounceAirSec) _open = null;
            return;
        }
        if (prev is { OnGround: false }) Contact(s, prev);
        _groundSinceTm ??= s.Tm;
        _airSinceTm = null;
        if (_open != null && s.Tm - _groundSinceTm >= GroundHoldSec) _open = null;
    }

    public void FeedFrame(RollSample f)
    {
        foreach (var g in _groups)
        {
            if (g.Slope.Resolved) continue;
            g.Slope.Feed(f);
            if (g.Slope.Resolved) Finish(g);
        }
    }

    /// <summary>The burst stream broke (restart gap, aircraft moved): open landings are settled and
    /// nothing from before the break joins a contact after it.</summary>
    public void BreakSegment(string reason, double t)
    {
        Log?.Invoke($"разрыв потока касаний на {t:F1} с: {reason}");
        Settle();
        _ring.Clear();
        _prev = null;
        _open = null;
        _airSinceTm = _groundSinceTm = null;
        _rowsUntilTm = double.NegativeInfinity;
    }

    /// <summary>Makes every measured touchdown final now, with the slope measured so far.</summary>
    public void Settle()
    {
        if (_watch != null) { Log?.Invoke(_watch.Describe()); _watch = null; }
        foreach (var g in _groups)
        {
            foreach (var t in g.Touches) t.Open = false;
            Finish(g);
        }
    }

    public List<TouchdownDto> Complete()
    {
        Settle();
        return Touchdowns;
    }

    private void Contact(BurstSample s, BurstSample prev)
    {
        string? why = s.ExternalPose || prev.ExternalPose ? "поза задана извне"
            : s.Slew || prev.Slew ? "борт двигают слоем"
            : (s.FreezeMask ?? 0) != 0 ? $"заморожены значения (маска {s.FreezeMask})"
            : _open is null && _airMaxAgl <= AirborneGate.MinAglFt ? $"отрыв не выше {AirborneGate.MinAglFt} фт — дребезг признака земли"
            : null;
        if (why != null)
        {
            RejectedContacts++;
            Log?.Invoke($"контакт на {s.T:F1} с не принят за касание: {why}");
            return;
        }

        if (_last is { Open: true } before) Close(before);
        var g = _open;
        if (g is null)
        {
            g = new Group(new RunwaySlopeMeter(s.T))
            {
                // The flare reads from the last sample at or above 50 ft of this airborne run.
                At50 = _ring.LastOrDefault(r => r.Tm >= _airSinceTm && r.Tm < s.Tm && r.AglFt >= FlareAglFt),
            };
            _groups.Add(g);
            _open = g;
        }
        else g.BounceExcess = Math.Max(g.BounceExcess, (int)Math.Round(Math.Max(0, _airMaxVs)));

        var td = new Touch(g, s.T, s.Tm, prev.VsFpm, s.IasKt, s.PitchDeg, s.BankDeg, prev.TdFpmAuth);
        td.G.Add(s.G);
        g.Touches.Add(td);
        _last = td;

        if (_watch != null) Log?.Invoke(_watch.Describe());
        _watch = ContactPointWatch.Open(_ring, s, _airSinceTm ?? s.Tm);
        foreach (var r in _ring)
            if (r.Tm >= s.Tm - RowsBeforeSec) AddRow(r);
        _rowsUntilTm = s.Tm + RowsAfterSec;
        TouchdownCaptured?.Invoke(s.T);
    }

    /// <summary>The first second on the wheels gives the load; a touchdown figure the sim latches
    /// within two seconds replaces the measured rate and attitude.</summary>
    private void Follow(Touch td, BurstSample s)
    {
        double since = s.Tm - td.Tm;
        if (since <= LoadSec) td.G.Add(s.G);
        if (since <= SimFigureSec && s.TdFpmAuth != 0 && s.TdFpmAuth != td.SimFigureBefore)
        {
            td.Fpm = -Math.Abs(s.TdFpmAuth);
            td.Pitch = s.TdPitchAuth;
            td.Bank = s.TdBankAuth;
            td.FromSim = true;
        }
        if (since > Math.Max(LoadSec, SimFigureSec)) Close(td);
    }

    private void Close(Touch td)
    {
        td.Open = false;
        if (td.Group.Final) Done(td);
    }

    private void Finish(Group g)
    {
        if (!g.Final)
        {
            g.Slope.Resolve();
            g.Final = true;
            Log?.Invoke(g.Slope.Result is { } r
                ? $"уклон полосы {r.Slope * 100:0.00} % по {r.Samples} кадрам, пробег {r.RollM:0} м: поправка {-r.TerrainFpm(g.Slope.FirstGsKt):0} fpm"
                : $"уклон полосы не измерен: {g.Slope.Reason}");
        }
        foreach (var t in g.Touches)
            if (!t.Open) Done(t);
    }

    /// <summary>A measured rate is taken against the sloped runway, and for X-Plane corrected for its lag.</summary>
    private void Done(Touch td)
    {
        if (td.Done) return;
        td.Done = true;
        if (td.FromSim) return;
        if (CorrectXPlaneVsLag) td.Fpm = XPlaneVsLag.Corrected((int)Math.Round(td.Fpm), td.T, _rows);
        if (td.Group.Slope.Result is { } slope) td.Fpm -= slope.TerrainFpm(td.Group.Slope.FirstGsKt);
    }

    private void AddRow(BurstSample s)
    {
        if (s.Tm <= _lastRowTm || _rows.Count >= MaxRows) return;
        _lastRowTm = s.Tm;
        _rows.Add([Math.Round(s.T, 3), Math.Round(s.AglFt, 2), Math.Round(s.VsFpm, 1), Math.Round(s.G, 3),
            Math.Round(s.PitchDeg, 2), Math.Round(s.BankDeg, 2), Math.Round(s.IasKt, 1), s.OnGround ? 1 : 0]);
    }

    /// <summary>The peak G; for MSFS the highest that two readings in a row hold, null with fewer.</summary>
    private double? Load(Touch td)
    {
        if (!ValidateMsfsTouchdownLoad) return td.G.Max();
        double? held = null;
        for (int i = 1; i < td.G.Count; i++) held = Math.Max(held ?? 0, Math.Min(td.G[i - 1], td.G[i]));
        return held;
    }

    private TouchdownDto Dto(Touch td) => new()
    {
        Fpm = (int)Math.Round(td.Fpm),
        G = Math.Round(td.G.Max(), 2),
        N = Load(td) is { } n ? Math.Round(n, 2) : null,
    };

    private IEnumerable<Touch> All() => _groups.SelectMany(g => g.Touches);

    private sealed class Group(RunwaySlopeMeter slope)
    {
        public readonly RunwaySlopeMeter Slope = slope;
        public readonly List<Touch> Touches = [];
        public BurstSample? At50;
        public int BounceExcess;
        public bool Final;
    }

    private sealed class Touch(Group group, double t, double tm, double fpm, double ias, double pitch, double bank, double simFigureBefore)
    {
        public readonly Group Group = group;
        public readonly double T = t, Tm = tm, Ias = ias, SimFigureBefore = simFigureBefore;
        public double Fpm = fpm, Pitch = pitch, Bank = bank;
        public readonly List<double> G = [];
        public bool FromSim, Done, Open = true;
    }
}
