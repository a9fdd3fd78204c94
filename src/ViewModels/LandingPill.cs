using ValdaTec.Localization;

namespace ValdaTec.ViewModels;

/// <summary>
/// The Home pill shown after touchdown: where and when (UTC) the aircraft landed. A booked flight
/// that landed somewhere other than its arrival says so, and the pill is then a notice.
/// </summary>
internal static class LandingPill
{
    internal static (string Text, bool Notice) Make(
        string hhmm, bool free, bool diverted, string? arrIcao, string? actualIcao)
    {
        string? planned = free || string.IsNullOrWhiteSpace(arrIcao) ? null : arrIcao.Trim();
        string? actual = string.IsNullOrWhiteSpace(actualIcao) ? null : actualIcao.Trim();
        if (diverted && planned != null)
            return actual != null && !string.Equals(actual, planned, StringComparison.OrdinalIgnoreCase)
                ? (Loc.T("home.landedDivertedAt", ("icao", actual), ("planned", planned), ("time", hhmm)), true)
                : (Loc.T("home.landedAway", ("planned", planned), ("time", hhmm)), true);
        return (actual ?? planned) is { } icao
            ? (Loc.T("home.landedAtIcao", ("icao", icao), ("time", hhmm)), false)
            : (Loc.T("home.landedAt", ("time", hhmm)), false);
    }
}
