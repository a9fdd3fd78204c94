using ValdaTec.Api;

namespace ValdaTec.Sim.Traffic;

/// Где стоял пилот и какой ветер снял сим.
/// <param name="At">момент, когда ветер снят: приход кадра минус возраст поля ветра</param>
internal readonly record struct TrafficWindFix(
    double Lat, double Lon, double FromDeg, double SpeedKt, DateTime At)
{
    const double MaxAgeSec = 30.0, MaxAirportDistanceNm = 5.0, MaxMotionSinceFixNm = 1.0;

    /// Кадр с правдой про ветер: не пауза, не слёт, не в воздухе выше 500 футов,
    /// координаты и ветер в допустимых пределах и ветер не старше MaxAgeSec.
    internal static TrafficWindFix? FromFrame(SimFrame frame, DateTime received)
    {
        // In the air the AGL check applies only up to 500 ft; on ground any altitude passes.
        // Out-of-range or missing wind fields reject the whole frame.
        if (frame.Paused || frame.Slew || !frame.OnGround && frame.AltitudeAglFt is not (>= 0 and <= 500)
            || frame.Lat is not (>= -90 and <= 90) || frame.Lon is not (>= -180 and <= 180)
            || frame.WindFromDeg is not (>= 0 and <= 360) || frame.WindSpeedKt is not (>= 0 and <= 180)
            || frame.WindAgeSec is not (>= 0 and <= MaxAgeSec))
            return null;
        // момент фикса сдвигаем назад на возраст поля ветра — когда ветер снят на самом деле
        var fromDeg = Math.Round(frame.WindFromDeg!.Value, 4) % 360;
        // The % 360 folds 360 to 0 so north has one form; rounding first stops 359.99996 from
        // staying just below 360.
        return new(frame.Lat, frame.Lon, fromDeg, frame.WindSpeedKt!.Value,
            received.AddSeconds(-frame.WindAgeSec!.Value));
    }

    /// Ветер для ближайшего аэропорта, у которого стоит ИИ-борт на земле;
    /// null — фикс устарел, пилот с тех пор сдвинулся или такого аэропорта рядом нет.
    internal TrafficSimWind? AtNearestAirport(
        IReadOnlyList<TrafficItemDto> nearby, double userLat, double userLon, DateTime now)
    {
        var fixAge = now - At;
        // A negative age means a clock step backward; such a fix is refused as well as one older
        // than 30 s.
        if (fixAge.TotalSeconds < 0 || fixAge.TotalSeconds > MaxAgeSec) return null;
        // The wind is only trusted for where the pilot stood when it was read, so movement over 1
        // nm drops it.
        if (TrafficPlanner.DistanceNm(Lat, Lon, userLat, userLon) > MaxMotionSinceFixNm) return null;
        var best = MaxAirportDistanceNm;
        string? icao = null;
        foreach (var t in nearby)
        {
            if (!t.Npc || t.Ground is null) continue; // нужен ИИ-борт на земле
            var airport = Taxi.AirportGraphCapture.NormalizeIcao(t.AirportIcao);
            if (airport is null) continue;
            var d = TrafficPlanner.DistanceNm(Lat, Lon, t.Lat, t.Lon);
            // best starts at 5 nm, so only airports within that distance count; <= means a later
            // aircraft at equal distance replaces the earlier.
            if (double.IsFinite(d) && d <= best) { best = d; icao = airport; }
        }
        // The age reported is the fix age, not the age of the frame.
        return icao is null ? null : new(icao, FromDeg, SpeedKt, fixAge.TotalSeconds);
    }
}
