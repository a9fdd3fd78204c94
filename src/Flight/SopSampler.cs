namespace ValdaTec.Flight;

using ValdaTec.Sim;

/// <summary>Per-flight SOP sampling state: the 1 Hz rows, the pause dedup, the
/// cap, and the buffer that Drain hands on.</summary>
public sealed class SopSampler
{
    /// <summary>50,000 rows (~13.8 h of 1 Hz) — the cap. Past it nothing is
    /// saved.</summary>
    public const int Cap = 50000;

    /// <summary>Rows taken, including the count the sampler started with.</summary>
    public int TotalSaved => _total;
    int _total;

    public SopSampler(int savedCount = 0)
    {
        _total = Math.Max(0, savedCount);
    }

    /// <summary>Called once per new row.</summary>
    public Action<double?[]>? Saved { get; set; }

    double _lastT = double.NegativeInfinity;
    bool _paused;
    readonly List<double?[]> _pending = new();

    /// <summary>After a gap, lets the next frame save a row at once.</summary>
    internal void BreakForRecoveryGap()
    {
        // Negative infinity makes the next time pass the t <= _lastT and 0.9 s checks whatever its
        // value.
        _lastT = double.NegativeInfinity;
        _paused = false;
    }

    /// <summary>Consider a frame for a 1 Hz row. Returns the saved sample, or
    /// null when nothing was.</summary>
    public double?[] Feed(double t, Phase phase, SimFrame f,
                          double? arrivalElevationFt)
    {
        // Rows are refused once the cap is reached, for non-finite or negative times, past 48 h
        // (172800 s), and for any time not strictly after the last saved one, so a repeated or
        // backward timestamp saves nothing.
        if (_total >= Cap || !double.IsFinite(t) || t < 0 || t > 172800 || t <= _lastT)
            return null;

        // Slew / pause: save ONE empty row when it starts, then nothing until
        // it ends.
        bool held = f.Paused || f.Slew;
        if (held && _paused) return null;
        // 0.9 s (not 1.0): the SimConnect timer is not phase-locked to our
        // clock, and a 1.0 s gate skipped alternate seconds on that drift.
        if (!held && !_paused && t - _lastT < 0.9) return null;
        // Resuming after a hold saves at once, since _paused was true on the previous row and the
        // 0.9 s gate is skipped.
        _paused = held;
        _lastT = t;

        // A held row carries only time and phase; the other 14 slots stay null, so readers must
        // not treat it as flight data.
        double?[] sample = held ? new double?[16] : Sample(f, arrivalElevationFt);
        sample[0] = Math.Round(t, 3);
        sample[1] = (int)phase;

        // Each row goes to both the pending buffer and the Saved callback; _total counts rows, not
        // flushes, so a requeue does not recount.
        _pending.Add(sample);
        _total++;
        Saved?.Invoke(sample);
        return sample;
    }

    /// <summary>Build one row: AGL is not normalized; MSL is normalized
    /// against the arrival field elevation here, at save time; corrupt floats
    /// are boundary-nulled.</summary>
    public static double?[] Sample(SimFrame f, double? arrivalElevationFt)
    {
        var profile = AircraftProfiles.Match(f.AircraftTitle, f.AircraftIcaoType);
        int lights = 0, known = 0;
        NormLight(Feature.NavLight, SopSignals.NavLight, 1);
        NormLight(Feature.BeaconLight, SopSignals.BeaconLight, 2);
        NormLight(Feature.LandingLight, SopSignals.LandingLight, 4);
        NormLight(Feature.TaxiLight, SopSignals.TaxiLight, 8);
        NormLight(Feature.StrobeLight, SopSignals.StrobeLight, 16);

        double? mslPort = Port(SopSignals.Msl, f.AltitudeMslFt);
        // Example: MSL 1,450 ft over a 450 ft field stores 1,000 ft; with no finite arrival
        // elevation the slot stays null.
        double? normalized = mslPort is { } mslValue && arrivalElevationFt is { } elevation
            && double.IsFinite(elevation) ? mslValue - elevation : null;

        bool? spoilersArmed = NormBool(Feature.SpoilersArmed,
            SopSignals.Spoilers, bit: 0);
        return new double?[]
        {
            null,
            null,
            Port(SopSignals.Agl, f.AltitudeAglFt),
            normalized is >= -2000 and <= 60000 ? normalized : null,
            f.AltitudeIndicatedFt is { } indicated && double.IsFinite(indicated)
            && f.SopSignals.HasFlag(SopSignals.Baro) && indicated is >= -2000 and <= 60000 ? indicated : null,
            Port(SopSignals.GroundSpeed, f.GroundSpeedKt),
            Port(SopSignals.Ias, f.IasKt),
            Port(SopSignals.Pitch, f.PitchDeg),
            Port(SopSignals.Bank, Math.Abs(f.BankDeg)),
            Port(SopSignals.VerticalSpeed, f.VerticalSpeedFpm),
            PortFlag(SopSignals.OnGround, f.OnGround),
            PortFlag(SopSignals.Gear, f.GearDown),
            Port(SopSignals.Flaps, f.FlapsPercent),
            spoilersArmed is null ? null : spoilersArmed.Value ? 1.0 : 0.0,
            lights,
            known,
        };

        // Values outside the channel's range, non-finite, or on a channel the frame does not flag
        // become null; speeds fall to the 0–1500 default.
        double? Port(SopSignals channel, double value) => channel switch
        {
            SopSignals.Agl or SopSignals.Msl => (-2000, 60000),
            SopSignals.Pitch => (-90, 90),
            SopSignals.Bank => (0, 180),
            SopSignals.VerticalSpeed => (-30000, 30000),
            SopSignals.Flaps => (0, 100),
            _ => (0, 1500),
        } is var (lo, hi) && f.SopSignals.HasFlag(channel)
            && double.IsFinite(value) && value >= lo && value <= hi ? value : null;

        double? PortFlag(SopSignals channel, bool value) =>
            f.SopSignals.HasFlag(channel) ? value ? 1 : 0 : null;

        bool? NormBool(Feature feature, SopSignals channel, int bit = 0)
        {
            // A light already known on in the frame's mask wins without consulting the profile; a
            // known-off bit still falls through to the profile source.
            if (bit != 0 && (f.SopLightMaskKnownBits & bit) != 0
                && (f.LightMask & bit) != 0)
                return true;

            var source = AircraftProfiles.Resolve(profile, feature, f.LvarBridgeReady == true);
            if (source is null) return null;

            var values = new double[source.Vars.Length];
            for (int i = 0; i < values.Length; i++)
            {
                string name = source.Vars[i];
                // An "A:" variable is only trusted when the frame reports its channel valid; one
                // unusable variable makes the whole reading unknown.
                if (name.StartsWith("A:", StringComparison.Ordinal)
                    && !f.SopSignals.HasFlag(channel))
                    return null;
                double? read = AircraftProfiles.ReadVar(name, f);
                if (read is null || !double.IsFinite(read.Value)) return null;
                values[i] = read.Value;
            }
            return source.Normalize(values);
        }

        void NormLight(Feature feature, SopSignals channel, int bit)
        {
            var state = NormBool(feature, channel, bit);
            if (state is null) return;
            known |= bit;
            if (state.Value) lights |= bit;
        }
    }

    /// <summary>Takes the pending rows and empties the buffer.</summary>
    public List<double?[]> Drain()
    {
        // The caller owns the returned list; Requeue puts it back at the head if saving fails.
        var copy = new List<double?[]>(_pending);
        _pending.Clear();
        return copy;
    }

    /// <summary>If a flush fails, the rows go back to the head, in order.</summary>
    public void Requeue(List<double?[]> samples)
        => _pending.InsertRange(0, samples);
}
