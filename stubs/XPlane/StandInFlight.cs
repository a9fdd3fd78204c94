// Stand-in for X-Plane (a host program that can't be had here): the flight the stand-in flies by
// itself — a scripted, kinematic flight between two airports, not a flight model. Its values are
// served under X-Plane's dataref names by XPlaneStandIn.
namespace XPlaneStub;

/// <summary>An airport of the stand-in: a few known ones, or "ICAO=lat,lon,elevFt".</summary>
public sealed record Airport(string Icao, double Lat, double Lon, double ElevFt)
{
    private static readonly Airport[] Known =
    [
        new("UUEE", 55.9726, 37.4146, 622), new("ULLI", 59.8003, 30.2625, 78),
        new("UUDD", 55.4088, 37.9063, 588), new("UUWW", 55.5915, 37.2615, 686),
        new("URSS", 43.4499, 39.9566, 89), new("USSS", 56.7431, 60.8027, 764),
    ];

    public static Airport Parse(string text)
    {
        var parts = text.Split('=', 2);
        if (parts.Length == 2)
        {
            var n = parts[1].Split(',').Select(s => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            return new(parts[0].ToUpperInvariant(), n[0], n[1], n.Length > 2 ? n[2] : 0);
        }
        return Known.FirstOrDefault(a => a.Icao.Equals(text, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"unknown airport {text}: give it as ICAO=lat,lon,elevFt");
    }
}

public enum FlightPhase { Parked, TaxiOut, TakeoffRoll, Climb, Cruise, Descent, Approach, Flare, Rollout, TaxiIn, Shutdown, Done }

/// <summary>
/// Taxi, take-off, climb, cruise, descent, a 3° approach, flare, touchdown, rollout and taxi-in
/// along the great circle from one airport to the other, stepped in simulated seconds.
/// </summary>
public sealed class StandInFlight
{
    public const double StepSec = 0.02;
    private const double EarthNm = 3440.065, FtPerNm = 6076.12, GlideFtPerNm = 318.4, TdShortNm = 1.5;

    public Airport From { get; }
    public Airport To { get; }
    public double DistanceNm { get; }
    public double CruiseFt { get; }

    public FlightPhase Phase { get; private set; }
    public double T { get; private set; }
    public double AlongNm { get; private set; }
    /// <summary>Distance right of the great circle, nm: the taxi-in turns off the runway.</summary>
    public double CrossNm { get; private set; }
    public double AltFt { get; private set; }
    public double GsKt { get; private set; }
    public double IasKt { get; private set; }
    public double VsFpm { get; private set; }
    public double PitchDeg { get; private set; }
    public double G { get; private set; } = 1;
    public double AccelG { get; private set; }
    public bool OnGround { get; private set; } = true;
    public double GearRatio { get; private set; } = 1;
    public bool GearHandleDown { get; private set; } = true;
    public double Flaps { get; private set; }
    public double Speedbrake { get; private set; }
    public double FuelKg { get; private set; }
    public bool EnginesOn { get; private set; }
    public double N1 { get; private set; }
    public double Throttle { get; private set; }
    public double Reverser { get; private set; }
    public double Brakes { get; private set; }
    public bool ParkBrake { get; private set; } = true;
    public bool Nav { get; private set; } = true;
    public bool Beacon { get; private set; }
    public bool Taxi { get; private set; }
    public bool Landing { get; private set; }
    public bool Strobe { get; private set; }
    public int XpdrMode { get; private set; } = 1;
    public bool Autopilot { get; private set; }
    /// <summary>Vertical speed at the touchdown, fpm (negative); null before it.</summary>
    public double? TouchdownFpm { get; private set; }
    public double? TouchdownT { get; private set; }

    public const double EmptyKg = 42000, PayloadKg = 12000;
    private readonly double _bearing0;
    private double _phaseT, _tdG, _turnDeg;

    public StandInFlight(Airport from, Airport to)
    {
        From = from; To = to;
        double p1 = Rad(from.Lat), p2 = Rad(to.Lat), dl = Rad(to.Lon - from.Lon);
        var a = Math.Pow(Math.Sin((p2 - p1) / 2), 2) + Math.Cos(p1) * Math.Cos(p2) * Math.Pow(Math.Sin(dl / 2), 2);
        DistanceNm = 2 * EarthNm * Math.Asin(Math.Sqrt(a));
        _bearing0 = Math.Atan2(Math.Sin(dl) * Math.Cos(p2), Math.Cos(p1) * Math.Sin(p2) - Math.Sin(p1) * Math.Cos(p2) * Math.Cos(dl));
        CruiseFt = Math.Clamp(Math.Floor(DistanceNm / 10) * 1000, 6000, 35000) + Math.Max(from.ElevFt, to.ElevFt);
        AltFt = from.ElevFt;
        FuelKg = 3000 + DistanceNm * 6;
    }

    private static double Rad(double d) => d * Math.PI / 180;
    private static double Deg(double r) => r * 180 / Math.PI;
    private static double Toward(double v, double target, double maxStep) => v + Math.Clamp(target - v, -maxStep, maxStep);

    /// <summary>
    /// Ground height is a straight line between the two airports' elevations, taken by the distance
    /// flown, so AglFt and y_agl ignore the terrain that X-Plane takes from its scenery.
    /// </summary>
    public double GroundFt => From.ElevFt + (To.ElevFt - From.ElevFt) * Math.Clamp(AlongNm / DistanceNm, 0, 1);
    public double AglFt => OnGround ? 0 : AltFt - GroundFt;
    private double ToTouchdownNm => DistanceNm - TdShortNm - AlongNm;
    /// <summary>
    /// True airspeed is indicated airspeed plus 2% per 1,000 ft, so 250 kt at 10,000 ft gives 300
    /// kt. X-Plane derives true airspeed from its modelled air density instead.
    /// </summary>
    public double TasKt => IasKt * (1 + 0.02 * Math.Max(0, AltFt) / 1000);
    public double Mach => TasKt / (661.47 * Math.Sqrt(Math.Max(0.7519, 1 - 6.8756e-6 * AltFt)));

    /// <summary>The point on the great circle, then <see cref="CrossNm"/> to its right.</summary>
    public (double Lat, double Lon) Position
    {
        get
        {
            var (lat, lon) = OnTrack;
            var right = Rad(Course + 90);
            return (lat + CrossNm * Math.Cos(right) / 60, lon + CrossNm * Math.Sin(right) / 60 / Math.Cos(Rad(lat)));
        }
    }

    private (double Lat, double Lon) OnTrack
    {
        get
        {
            double d = AlongNm / EarthNm, p1 = Rad(From.Lat), l1 = Rad(From.Lon);
            var p2 = Math.Asin(Math.Sin(p1) * Math.Cos(d) + Math.Cos(p1) * Math.Sin(d) * Math.Cos(_bearing0));
            var l2 = l1 + Math.Atan2(Math.Sin(_bearing0) * Math.Sin(d) * Math.Cos(p1), Math.Cos(d) - Math.Sin(p1) * Math.Sin(p2));
            return (Deg(p2), Deg(l2));
        }
    }

    /// <summary>True heading: the course, turned off it on the taxi-in.</summary>
    public double HeadingTrue => (Course + _turnDeg) % 360;

    /// <summary>True course along the great circle at the current point.</summary>
    private double Course
    {
        get
        {
            var (lat, lon) = OnTrack;
            double p1 = Rad(lat), p2 = Rad(To.Lat), dl = Rad(To.Lon - lon);
            var b = Math.Atan2(Math.Sin(dl) * Math.Cos(p2), Math.Cos(p1) * Math.Sin(p2) - Math.Sin(p1) * Math.Cos(p2) * Math.Cos(dl));
            return (Deg(DistanceNm - AlongNm > 0.05 ? b : _bearing0) + 360) % 360;
        }
    }

    public void Advance(double simSec)
    {
        for (; simSec > 1e-9; simSec -= StepSec) Step(Math.Min(StepSec, simSec));
    }

    /// <summary>Flies on until <paramref name="phase"/> begins (tests and --start skip ahead this way).</summary>
    public void RunTo(FlightPhase phase)
    {
        while (Phase < phase) Step(StepSec);
    }

    private void Go(FlightPhase p) { Phase = p; _phaseT = 0; }

    private void Step(double dt)
    {
        T += dt; _phaseT += dt;
        double gs0 = GsKt, vs0 = VsFpm, agl = AglFt;
        switch (Phase)
        {
            case FlightPhase.Parked:
                Beacon = T >= 5; EnginesOn = T >= 10;
                N1 = Toward(N1, EnginesOn ? 20 : 0, 5 * dt);
                if (T >= 20) { Go(FlightPhase.TaxiOut); ParkBrake = false; Taxi = true; Flaps = 0.25; }
                break;
            case FlightPhase.TaxiOut:
                GsKt = Toward(GsKt, 15, 2 * dt); Throttle = 0.15; N1 = Toward(N1, 25, 5 * dt);
                if (_phaseT >= 120) { Go(FlightPhase.TakeoffRoll); Taxi = false; Landing = Strobe = true; XpdrMode = 3; }
                break;
            case FlightPhase.TakeoffRoll:
                Throttle = 1; N1 = Toward(N1, 95, 10 * dt); GsKt += 4 * dt;
                if (GsKt >= 145) PitchDeg = Toward(PitchDeg, 8, 3 * dt);
                if (GsKt >= 155) { Go(FlightPhase.Climb); OnGround = false; AltFt = GroundFt; Autopilot = true; }
                break;
            case FlightPhase.Climb:
                Throttle = 0.9; N1 = Toward(N1, 90, 5 * dt);
                VsFpm = Toward(VsFpm, AltFt < 10000 ? 2500 : 1800, 150 * dt);
                IasKt = Toward(IasKt, agl < 3000 ? 180 : AltFt < 10000 ? 250 : 290, 2 * dt);
                PitchDeg = Toward(PitchDeg, AltFt < 10000 ? 10 : 7, 1 * dt);
                if (agl > 100) GearHandleDown = false;
                if (agl > 1500) Flaps = Toward(Flaps, 0, 0.05 * dt);
                if (AltFt >= CruiseFt) { AltFt = CruiseFt; VsFpm = 0; Go(FlightPhase.Cruise); }
                if (TopOfDescent()) Go(FlightPhase.Descent);
                break;
            case FlightPhase.Cruise:
                Throttle = 0.8; N1 = Toward(N1, 82, 5 * dt);
                VsFpm = Toward(VsFpm, (CruiseFt - AltFt) * 3, 100 * dt);
                IasKt = Toward(IasKt, 450 / (1 + 0.02 * AltFt / 1000), 2 * dt);
                PitchDeg = Toward(PitchDeg, 2.5, 1 * dt);
                if (TopOfDescent()) Go(FlightPhase.Descent);
                break;
            case FlightPhase.Descent:
                Throttle = 0.1; N1 = Toward(N1, 35, 5 * dt);
                VsFpm = Toward(VsFpm, agl > 3000 ? -2000 : Math.Clamp((3000 - agl) * 3, -1000, 1000), 100 * dt);
                IasKt = Toward(IasKt, AltFt > 10000 ? 280 : agl > 4000 ? 250 : 180, 2 * dt);
                PitchDeg = Toward(PitchDeg, agl > 3000 ? -2 : 2, 1 * dt);
                Landing = AltFt < 10000;
                if (agl <= 3100 && ToTouchdownNm * GlideFtPerNm <= agl + 50)
                { Go(FlightPhase.Approach); Flaps = Math.Max(Flaps, 0.25); Speedbrake = -0.5; }
                break;
            case FlightPhase.Approach:
                Throttle = 0.5; N1 = Toward(N1, 55, 5 * dt);
                IasKt = Toward(IasKt, 140, 1 * dt);
                var path = -TasKt * FtPerNm / 60 * Math.Tan(Rad(3));
                VsFpm = Toward(VsFpm, Math.Clamp(path + (ToTouchdownNm * GlideFtPerNm - agl) * 3, -1500, 0), 100 * dt);
                PitchDeg = Toward(PitchDeg, 2.5, 1 * dt);
                if (agl < 2000) { GearHandleDown = true; Flaps = Toward(Flaps, 1, 0.05 * dt); Autopilot = agl > 1000; }
                if (agl <= 35) Go(FlightPhase.Flare);
                break;
            case FlightPhase.Flare:
                Throttle = 0; N1 = Toward(N1, 25, 10 * dt);
                VsFpm = Toward(VsFpm, -150, 250 * dt);
                IasKt = Toward(IasKt, 125, 1 * dt);
                PitchDeg = Toward(PitchDeg, 5, 1 * dt);
                if (AltFt + VsFpm * dt / 60 <= GroundFt)
                {
                    TouchdownFpm = VsFpm; TouchdownT = T; _tdG = 1 + Math.Abs(VsFpm) / 1000;
                    OnGround = true; AltFt = GroundFt; VsFpm = 0;
                    if (Speedbrake < 0) Speedbrake = 1;
                    GsKt = TasKt;
                    Go(FlightPhase.Rollout);
                }
                break;
            case FlightPhase.Rollout:
                Reverser = GsKt > 70 ? 1 : 0; N1 = Toward(N1, Reverser > 0 ? 70 : 22, 10 * dt);
                Brakes = GsKt < 110 ? 0.4 : 0;
                GsKt = Math.Max(0, GsKt - 3.5 * dt);
                PitchDeg = Toward(PitchDeg, 0, 1.5 * dt);
                if (GsKt <= 20)
                {
                    Go(FlightPhase.TaxiIn); Speedbrake = 0; Reverser = 0; Brakes = 0;
                    Landing = Strobe = false; Taxi = true;
                }
                break;
            case FlightPhase.TaxiIn:
                GsKt = Toward(GsKt, 15, 2 * dt); Throttle = 0.15; N1 = Toward(N1, 25, 5 * dt);
                Flaps = Toward(Flaps, 0, 0.1 * dt);
                // Off the runway onto a taxiway at right angles, after a few seconds' roll.
                if (_phaseT > 10) _turnDeg = Toward(_turnDeg, 90, 6 * dt);
                if (AlongNm >= DistanceNm - 0.1 || _phaseT > 150) Go(FlightPhase.Shutdown);
                break;
            case FlightPhase.Shutdown:
                GsKt = Math.Max(0, GsKt - 3 * dt); Throttle = 0;
                if (GsKt == 0) ParkBrake = true;
                if (_phaseT > 15) { EnginesOn = false; Taxi = false; XpdrMode = 1; }
                N1 = Toward(N1, EnginesOn ? 22 : 0, 5 * dt);
                if (_phaseT > 20) { Beacon = false; Go(FlightPhase.Done); }
                break;
        }

        if (OnGround) { IasKt = GsKt; AltFt = GroundFt; }
        else GsKt = TasKt;
        if (!OnGround) AltFt += VsFpm * dt / 60;
        AlongNm += GsKt * Math.Cos(Rad(_turnDeg)) * dt / 3600;
        CrossNm += GsKt * Math.Sin(Rad(_turnDeg)) * dt / 3600;
        GearRatio = Toward(GearRatio, GearHandleDown ? 1 : 0, dt / 8);
        AccelG = (GsKt - gs0) / dt * 0.514444 / 9.80665;
        // Normal load comes from the change of vertical speed per step. At touchdown it is held at
        // 1 + |fpm|/1000 for 0.3 s, so a -600 fpm landing reads 1.6 g. X-Plane takes this value
        // from the forces of its flight model.
        G = TouchdownT is { } td && T - td < 0.3 ? _tdG : 1 + (VsFpm - vs0) / dt / 60 * 0.3048 / 9.80665;
        // Fuel falls at a fixed rate in kilograms per second for each phase, such as 0.75 in
        // cruise, whatever the throttle. In X-Plane, fuel flow follows the engine model.
        if (EnginesOn) FuelKg -= dt * Phase switch
        {
            FlightPhase.TakeoffRoll or FlightPhase.Climb => 1.2,
            FlightPhase.Cruise => 0.75,
            FlightPhase.Descent => 0.3,
            FlightPhase.Approach or FlightPhase.Flare or FlightPhase.Rollout => 0.5,
            _ => 0.2,
        };
    }

    private bool TopOfDescent()
    {
        var agl = AltFt - To.ElevFt;
        var minutes = Math.Max(0, agl - 3000) / 2000;
        return ToTouchdownNm <= 15 + minutes * (TasKt + 300) / 2 / 60;
    }

    // ── values under X-Plane's dataref names ─────────────────────────────

    public const string AcfPath = "Aircraft/StandIn Twinjet/twinjet.acf", AcfUiName = "Stand-in Twinjet",
        AcfAuthor = "ValdaTec stubs", AcfDescrip = "Aircraft of the stand-in X-Plane", AcfIcao = "A320";

    /// <summary>
    /// The value X-Plane would send for <paramref name="dataref"/> ("name" or "name[i]");
    /// null for one the stand-in doesn't have.
    /// </summary>
    public double? Read(string dataref, double simSpeed = 1)
    {
        int i = 0;
        var name = dataref;
        var b = dataref.IndexOf('[');
        if (b > 0 && dataref.EndsWith(']'))
        {
            if (!int.TryParse(dataref.AsSpan(b + 1, dataref.Length - b - 2), out i)) return null;
            name = dataref[..b];
        }
        const double MPerFt = 0.3048;
        bool engine = i < 2;
        // Several values here are fixed where X-Plane reports live ones. Bank (phi), side g and
        // wind are always 0. The altimeter stays at 29.92 and the squawk at 2000. Pause, crash,
        // overspeed and stall warnings are never set, the frame period is always 1/60 s, and the
        // yoke and trim are constants. Both mag_psi and psi give the true heading, while X-Plane's
        // mag_psi is magnetic and differs from psi by the local variation. sim_speed_actual echoes
        // the simSpeed argument rather than a measured rate.
        return name switch
        {
            "sim/flightmodel/position/latitude" => Position.Lat,
            "sim/flightmodel/position/longitude" => Position.Lon,
            "sim/flightmodel/position/elevation" => AltFt * MPerFt,
            "sim/flightmodel/position/y_agl" => AglFt * MPerFt,
            "sim/flightmodel/failures/onground_any" => OnGround ? 1 : 0,
            "sim/flightmodel/position/indicated_airspeed" => IasKt,
            "sim/flightmodel/position/groundspeed" => GsKt * 0.514444,
            "sim/flightmodel/position/vh_ind_fpm" => VsFpm,
            "sim/flightmodel/position/local_vy" => VsFpm * MPerFt / 60,
            "sim/flightmodel/position/mag_psi" or "sim/flightmodel/position/psi" => HeadingTrue,
            "sim/flightmodel/position/theta" => PitchDeg,
            "sim/flightmodel/position/phi" => 0,
            "sim/flightmodel/forces/g_nrml" => G,
            "sim/flightmodel/forces/g_axil" => AccelG,
            "sim/flightmodel/forces/g_side" => 0,
            "sim/flightmodel/weight/m_fuel_total" => FuelKg,
            "sim/flightmodel/weight/m_total" => EmptyKg + PayloadKg + FuelKg,
            "sim/aircraft/weight/acf_m_empty" => EmptyKg,
            "sim/flightmodel/weight/m_fixed" => PayloadKg,
            "sim/flightmodel/misc/machno" => OnGround ? 0 : Mach,
            "sim/cockpit2/gauges/indicators/altitude_ft_pilot" => AltFt,
            "sim/cockpit2/gauges/actuators/barometer_setting_in_hg_pilot" => 29.92,
            "sim/weather/wind_direction_degt" or "sim/weather/wind_speed_kt" => 0,
            "sim/cockpit2/controls/gear_handle_down" => GearHandleDown ? 1 : 0,
            "sim/flightmodel2/gear/deploy_ratio" => GearRatio,
            "sim/aircraft/gear/acf_gear_retract" => 1,
            "sim/flightmodel2/controls/flap_handle_deploy_ratio" => Flaps,
            "sim/cockpit2/controls/speedbrake_ratio" => Speedbrake,
            "sim/cockpit/electrical/nav_lights_on" => Nav ? 1 : 0,
            "sim/cockpit/electrical/beacon_lights_on" => Beacon ? 1 : 0,
            "sim/cockpit/electrical/taxi_light_on" => Taxi ? 1 : 0,
            "sim/cockpit/electrical/landing_lights_on" => Landing ? 1 : 0,
            "sim/cockpit/electrical/strobe_lights_on" => Strobe ? 1 : 0,
            "sim/cockpit/radios/transponder_mode" => XpdrMode,
            "sim/cockpit/radios/transponder_code" => 2000,
            "sim/cockpit2/autopilot/servos_on" => Autopilot ? 1 : 0,
            "sim/cockpit2/controls/parking_brake_ratio" => ParkBrake ? 1 : 0,
            "sim/flightmodel/failures/over_vne" or "sim/flightmodel/failures/stallwarning" => 0,
            "sim/flightmodel2/misc/has_crashed" => 0,
            "sim/aircraft/engine/acf_num_engines" => 2,
            "sim/aircraft/prop/acf_en_type" => 5,
            "sim/flightmodel/engine/ENGN_running" => engine && EnginesOn ? 1 : 0,
            "sim/flightmodel/engine/ENGN_N1_" => engine ? N1 : 0,
            "sim/cockpit2/engine/actuators/throttle_ratio" => engine ? Throttle : 0,
            "sim/flightmodel2/engines/thrust_reverser_deploy_ratio" => engine ? Reverser : 0,
            "sim/cockpit2/controls/left_brake_ratio" or "sim/cockpit2/controls/right_brake_ratio" => Brakes,
            "sim/cockpit2/controls/yoke_pitch_ratio" => Phase == FlightPhase.Flare ? 0.3 : 0,
            "sim/cockpit2/controls/yoke_roll_ratio" or "sim/cockpit2/controls/yoke_heading_ratio" => 0,
            "sim/cockpit2/controls/elevator_trim" => 0.1,
            "sim/time/paused" => 0,
            "sim/time/sim_speed_actual" => simSpeed,
            "sim/time/total_running_time_sec" => T,
            "sim/operation/misc/frame_rate_period" => 1 / 60.0,
            "sim/version/xplane_internal_version" => 120100,
            "sim/aircraft/view/acf_relative_path" => Char(AcfPath, i),
            "sim/aircraft/view/acf_ui_name" => Char(AcfUiName, i),
            "sim/aircraft/view/acf_author" => Char(AcfAuthor, i),
            "sim/aircraft/view/acf_descrip" => Char(AcfDescrip, i),
            "sim/aircraft/view/acf_ICAO" => Char(AcfIcao, i),
            _ => null,
        };
    }

    private static double Char(string s, int i) => i < s.Length ? s[i] : 0;
}
