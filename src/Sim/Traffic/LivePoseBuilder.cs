using ValdaTec.Api;

namespace ValdaTec.Sim.Traffic;

/// <summary>
/// Поза живого борта из кадра SimConnect: курс, крен, тангаж, высота над землёй,
/// шасси, закрылки, интерцепторы, огни и двигатели. Числа скруглены.
/// </summary>
public sealed class LivePoseBuilder
{
    /// <summary>Высота шасси над землёй калибруется на земле только медленнее этого, узлы.</summary>
    private const double CalibrateMaxGsKt = 40;

    private const double Smooth = 0.2;

    /// <summary>AGL на земле выше этого — не высота шасси, в калибровку не идёт, ft.</summary>
    private const double MaxGearHeightFt = 40;

    private double? _groundAgl;

    /// <summary>Поза из кадра; null — координаты негодные.</summary>
    public LivePoseDto? Build(SimFrame f)
    {
        if (!double.IsFinite(f.Lat) || !double.IsFinite(f.Lon)) return null;
        var alt = f.AltitudeAglFt;
        // Only slow ground frames with a plausible AGL feed calibration; a jump above 40 ft on the
        // ground is ignored.
        if (f.OnGround && f.GroundSpeedKt < CalibrateMaxGsKt && double.IsFinite(alt) && alt is >= 0 and <= MaxGearHeightFt)
            _groundAgl = _groundAgl is { } s ? s + (alt - s) * Smooth : alt;
        // На земле AGL — ноль; в воздухе — за вычетом высоты шасси, откалиброванной на земле.
        double? agl = f.OnGround ? 0
            : double.IsFinite(alt) ? Math.Max(0, Math.Round(alt - _groundAgl.GetValueOrDefault()))
            : null;
        // Light bits: nav 1, beacon 2, strobe 4, landing 8, taxi 16; e.g. nav with beacon gives 3.
        int lights = (f.NavLight ? TrafficConfig.LightNav : 0) | (f.BeaconLight ? TrafficConfig.LightBeacon : 0) | (f.StrobeLight ? TrafficConfig.LightStrobe : 0)
            | (f.LandingLight ? TrafficConfig.LightLanding : 0) | (f.TaxiLight ? TrafficConfig.LightTaxi : 0);
        // A non-retractable gear counts as always down; an unknown value (null) does not.
        bool gear = f.GearDown || f.GearRetractable == false;
        return new LivePoseDto {
            HdgTrue = Fin(f.HeadingTrueDeg, 1), Bank = Fin(f.BankSignedDeg, 1), Pitch = Fin(f.PitchDeg, 1),
            OnGround = f.OnGround, AglFt = agl, Gear = gear ? 1 : 0, Flaps = Fin(f.FlapsPercent, 0),
            Spoilers = Fin(f.SpoilersPercent, 0),
            Lights = lights, Engines = f.EngineRunning };
    }

    /// <summary>
    /// NaN, infinity or a missing value becomes null instead of a number.
    /// </summary>
    private static double? Fin(double? v, int digits) => v is { } x && double.IsFinite(x) ? Math.Round(x, digits) : null;
}
