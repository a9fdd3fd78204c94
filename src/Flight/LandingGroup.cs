using System.Collections.Concurrent;

namespace ValdaTec.Flight;

/// <summary>
/// One touchdown event with all its measurements: the descent rate and
/// load factor plus optional airspeed, pitch and bank context, and the
/// number of touchdowns it covers.
/// </summary>
public sealed record LandingGroup(
    int T,
    int Fpm,
    double? LoadFactor,
    int Touchdowns,
    int? IasKt = null,
    double? PitchDeg = null,
    double? BankDeg = null,
    int BounceExcessFpm = 0)
{
    /// <summary>
    /// True when more than one touchdown was counted, so a clean one-touch
    /// can be told apart from a bounced landing.
    /// </summary>
    public bool Bounced
    {
        // Exactly one touchdown, and also zero or a negative count, reads as not bounced; only two
        // or more count as a bounce.
        get { return Touchdowns > 1; }
    }
}
