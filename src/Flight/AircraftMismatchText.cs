using ValdaTec.Api;
using ValdaTec.Localization;

namespace ValdaTec.Flight;

/// The pilot's line about an aircraft other than the booked one (server's mismatch answer).
public static class AircraftMismatchText
{
    /// <summary>The line in <paramref name="language"/>: with the flown cabin's limits when the
    /// flown aircraft is smaller, with the booked seats when it is bigger, else the sure or the
    /// unsure wording. Null when either type is unnamed.</summary>
    public static string? Line(AircraftMismatchDto m, string language,
        Func<string, (string Name, object? Value)[], string> t)
    {
        if (string.IsNullOrEmpty(m.Detected) || string.IsNullOrEmpty(m.Expected)) return null;
        var named = language == Loc.En ? m.ExpectedNameEn ?? m.ExpectedName : m.ExpectedName;
        var booked = string.IsNullOrWhiteSpace(named) ? m.Expected : named;
        var flown = m.Detected;
        if (m.Cabin is { } cabin)
        {
            var limits = new List<string>();
            if (cabin.Seats is { } seats) limits.Add(t("rec.cabinSeats", [("seats", seats)]));
            if (cabin.CargoKg is { } cargo) limits.Add(t("rec.cabinCargo", [("cargo", cargo)]));
            if (limits.Count > 0)
                return t("rec.aircraftMismatchCabin", [("booked", booked), ("flown", flown), ("limits", string.Join(", ", limits))]);
        }
        if (m.ExpectedSeats is { } bookedSeats)
            return t("rec.aircraftMismatchBigger", [("booked", booked), ("flown", flown), ("seats", bookedSeats)]);
        return t(m.Confident ? "rec.aircraftMismatchSure" : "rec.aircraftMismatch", [("booked", booked), ("flown", flown)]);
    }
}
