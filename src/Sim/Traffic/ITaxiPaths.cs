/*
 * Declares the taxi route lookup contract: one call finds a departure path from a stand to a
 * runway threshold, and one finds an arrival path from a vacate point to a stand. Each call
 * returns a TaxiLookup status and gives the path through an out parameter.
 */
namespace ValdaTec.Sim.Traffic;

/// <summary>滑行路径查询的结果状态。</summary>
public enum TaxiLookup
{
    /// <summary>
    /// Loading is 0, so a default TaxiLookup value reads as Loading.
    /// </summary>
    Loading = 0,
    NoGraph = 1,
    NoRoute = 2,
    Route = 3,
}

/// <summary>
/// 起飞侧滑出 / 到达侧滑入两条滑行路径的查询接口。
/// </summary>
public interface ITaxiPaths
{
    /// <summary>
    /// 起飞侧滑出路径:从机位到跑道入口。
    /// </summary>
    TaxiLookup Departure(string icao, ParkingSpot stand, double thrLat, double thrLon, double rwyHdgDeg,
        double? wingspanM, bool light, double maxSec, out IGroundPath? path);

    /// <summary>
    /// 到达侧滑入路径:从脱离点(<paramref name="vacLat"/>/<paramref name="vacLon"/>)到机位。
    /// </summary>
    TaxiLookup Arrival(string icao, double vacLat, double vacLon, double rwyHdgDeg, double vacKt,
        ParkingSpot stand, double? wingspanM, bool light, double maxSec, out IGroundPath? path);
}
