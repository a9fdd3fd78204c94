/*
 * Declares the capture status, source simulator and node kind used with airport taxi graphs, along
 * with a try-pattern source that returns a graph by ICAO code.
 */
namespace ValdaTec.Sim.Traffic.Taxi;

/// <summary>机场滑行图的抓取状态。</summary>
internal enum AirportGraphCaptureStatus
{
    /// <summary>
    /// Loading is 0, so a default status reads as Loading.
    /// </summary>
    Loading = 0,
    Unavailable = 1,
    Ready = 2,
}

/// <summary>机场滑行图来自哪个模拟器。</summary>
internal enum AirportGraphSimulator
{
    Msfs = 0,
    XPlane = 1,
}

/// <summary>按 ICAO 取机场滑行图。</summary>
public interface ITaxiSource
{
    bool TryGet(string icao, out TaxiGraph graph);
}

/// <summary>滑行图节点的种类。</summary>
public enum TaxiNodeKind
{
    Normal = 0,
    HoldShort = 1,
    Parking = 2,
}
