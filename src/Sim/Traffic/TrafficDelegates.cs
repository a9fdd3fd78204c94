/*
 * Defines async callbacks that fetch traffic around a position. Each later variant adds context to
 * the request: first the count already shown on the ground, then the simulator's wind. The file
 * also has a callback that submits a report, and an enum for the local aircraft's phases after
 * landing.
 */
using System.Threading;
using System.Threading.Tasks;
using ValdaTec.Api;

namespace ValdaTec.Sim.Traffic;

/// <summary>按位置取周边交通。</summary>
public delegate Task<TrafficAnswerDto> TrafficFetch(double lat, double lon, int radiusNm, int max, int shown,
    CancellationToken ct);

/// <summary>按位置取周边交通,另带地面上已显示的数量。</summary>
public delegate Task<TrafficAnswerDto> TrafficFetchGround(double lat, double lon, int radiusNm, int max, int shown,
    int shownGround, CancellationToken ct);

/// <summary>按位置取周边交通,另带地面已显示数量与模拟器里的风。</summary>
internal delegate Task<TrafficAnswerDto> TrafficFetchWind(double lat, double lon, int radiusNm, int max, int shown,
    int shownGround, TrafficSimWind? simWind, CancellationToken ct);

/// <summary>上报一份交通报告。</summary>
public delegate Task TrafficReport(TrafficReportReq req, CancellationToken ct);

/// <summary>本机落地后的阶段。</summary>
internal enum TrafficLocalLandingPhase
{
    /// <summary>
    /// The values run 0 to 3 from flare to stand, so Flare is the default.
    /// </summary>
    Flare = 0,
    Rollout = 1,
    Taxi = 2,
    Stand = 3,
}
