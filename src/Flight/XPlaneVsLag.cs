using System;
using System.Collections.Generic;
using System.Linq;

namespace ValdaTec.Flight;

/// <summary>
/// X-Plane: vertical speed corrected for gear leg delay.
/// At touchdown local gear leaves the ground before X-Plane's touchdown
/// physics: gear_force goes non-zero earlier (X-Plane has run the
/// integration without local gear). From those early samples the real
/// descent rate is taken instead of lib's one.
/// </summary>
public static class XPlaneVsLag
{
    public const double TauSec = 1.0;

    /// <summary>Lib's VS source gear leg offset (sec).</summary>
    private const double PreContactSec = 0.25;
    private const int MinSamples = 3;

    /// <summary>Max |CocoTime-ctrStart| gap of the nearest touchdown (sec).</summary>
    private const double MatchSec = 1.5;

    /// <summary>Lag magnitude sanity cap (fpm) — above it the correction does not apply.</summary>
    private const double MaxLagFpm = 500.0;

    /// <summary>GSE frames for profile fit before touchdown (sec).</summary>
    private const double GeometrySec = 0.5;
    private const int MinGeometrySamples = 10;

    public static bool Applies(string src) => string.IsNullOrEmpty(src) || src == "frames" || src == "inst";

    /// <summary>
    /// fpm = |lib cocoVS| min any pre-contact valid X-Plane frame.
    /// rows = GSE frames of the flight: time (x+0), rawLocVert (x+1),
    /// vertical speed (x+2), contact flag (x+7, 1 = on ground).
    /// </summary>
    public static int Corrected(int fpm, double tdT, IReadOnlyList<double[]> rows)
    {
        // Rows that are too short or have a non-finite time or vertical speed are dropped, so a
        // bad frame never reaches the fit. A non-finite displacement is kept here and skipped only
        // in the geometry fit.
        var f = new List<(double t, double vs, bool contact, double loc)>(rows.Count);
        foreach (var r in rows)
        {
            if (r.Length < 8 || !double.IsFinite(r[0]) || !double.IsFinite(r[2])) continue;
            f.Add((r[0], r[2], r[7] == 1, r[1]));
        }
        // Both scans below walk backwards from the contact flip, which relies on frames being in
        // time order.
        f.Sort((a, b) => a.t.CompareTo(b.t));

        // 1. TD = contact false->true flip closest to CocoTime.
        int td = -1;
        double best = double.PositiveInfinity;
        for (int i = 1; i < f.Count; i++)
            if (f[i].contact && !f[i - 1].contact)
            {
                double gap = Math.Abs(f[i].t - tdT);
                if (gap < best) { best = gap; td = i; }
            }
        // With no ground-contact flip within 1.5 s of the lib touchdown time, the lib value is
        // returned unchanged.
        if (td < 0 || best > MatchSec) return fpm;

        // The contact moment is the midpoint between the last airborne frame and the first ground
        // frame. For frames at 10.00 s and 10.02 s it is 10.01 s.
        double tdX = (f[td - 1].t + f[td].t) / 2.0;
        var pre = new List<(double t, double vs)>();
        for (int i = td - 1; i >= 0; i--)
        {
            var x = f[i];
            // Only the contiguous airborne run in the last 0.25 s before contact is used. The scan
            // stops at the first grounded or older frame, so an earlier bounce is never mixed in.
            if (x.contact || x.t < tdX - PreContactSec) break;
            pre.Add((x.t, x.vs));
        }
        if (pre.Count < MinSamples) return fpm;

        // 2. Lag = pre-contact regression slope times tau.
        double at = pre.Average(p => p.t), av = pre.Average(p => p.vs);
        double num = 0, den = 0;
        foreach (var p in pre) { num += (p.t - at) * (p.vs - av); den += (p.t - at) * (p.t - at); }
        // A zero denominator means every sample has the same time, so no slope exists.
        if (den <= 0) return fpm;
        // Slope in fpm per second times a 1 s tau gives a shift in fpm. For example, VS going from
        // -300 to -360 over 0.2 s gives a slope of -300 fpm/s and a lag of -300.
        double lag = TauSec * (num / den);
        if (!double.IsFinite(lag) || Math.Abs(lag) > MaxLagFpm) return fpm;
        // Floor(x + 0.5) rounds halves up. For example, -149.5 becomes -149.
        int lagged = (int)Math.Floor(fpm + lag + 0.5);
        // A negative lagged value is returned directly. Only a zero or positive result falls
        // through to the geometry check.
        if (lagged < 0) return lagged;

        // 3. Lagged cocoVS is not negative: also fit the profile (1, t, t^2) of the
        //    displacement before contact: a(0)*60.
        if (GeometryAt(f, td, tdX) is not { } geo) return fpm;
        // The geometry value is clamped to at most 0 and can only lower fpm, never raise it. If no
        // fit is possible, fpm is returned unchanged.
        return Math.Min(fpm, (int)Math.Min(0.0, Math.Floor(geo + 0.5)));
    }

    /// <summary>fpm from the local-gear displacement profile before the TD. Speed in frames is proportional to it.</summary>
    private static double? GeometryAt(List<(double t, double vs, bool contact, double loc)> frames,
                                      int contact, double contactT)
    {
        var s = new double[5];   // sum dt^k, k=0..4
        var b = new double[3];   // sum dt^k*loc
        int n = 0;
        // Time is measured relative to the contact moment, so dt is at most 0 and the fitted
        // coefficients describe the profile at contact.
        for (int i = contact - 1; i >= 0; i--)
        {
            var x = frames[i];
            if (x.contact || x.t < contactT - GeometrySec) break;
            if (!double.IsFinite(x.loc)) continue;
            double dt = x.t - contactT;
            double w = 1.0;
            for (int k = 0; k < 5; k++)
            {
                s[k] += w;
                if (k < 3) b[k] += w * x.loc;
                w *= dt;
            }
            n++;
        }
        // At least 10 frames in the last 0.5 s are required. Fewer frames make the quadratic fit
        // unreliable.
        if (n < MinGeometrySamples) return null;
        // The matrix holds the normal equations for fitting loc ≈ a0 + a1·dt + a2·dt²; the sums of
        // dt^k are its moments.
        double den = Det3(new double[,] { { s[0], s[1], s[2] }, { s[1], s[2], s[3] }, { s[2], s[3], s[4] } });
        if (!double.IsFinite(den) || Math.Abs(den) < 1e-12) return null;
        // Cramer's rule replaces the middle column with b, so this solves for the linear
        // coefficient (slope at dt = 0), not the constant term.
        double rateFtPerSec = Det3(new double[,] { { s[0], b[0], s[2] }, { s[1], b[1], s[3] }, { s[2], b[2], s[4] } }) / den;
        // This converts a per-second rate to a per-minute one.
        double geo = rateFtPerSec * 60.0;
        return double.IsFinite(geo) ? geo : null;
    }

    private static double Det3(double[,] m) =>
        m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1])
      - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0])
      + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);
}
