using ValdaTec.Api;
using ValdaTec.Sim.Traffic.Taxi;

namespace ValdaTec.Sim.Traffic;

/// <summary>Adapters from the taxi graph router — <see cref="ITaxiSource"/> and <see cref="TaxiRoute"/> —
/// to <see cref="ITaxiPaths"/> and <see cref="IGroundPath"/>. Nothing is pre-filtered: reachability and
/// time refusals are the router's.</summary>
public static class TaxiPaths
{
    /// <summary>The taxi paths for a sink's taxi source, or null when it has none.</summary>
    public static ITaxiPaths? Of(ITrafficSink sink)
        => sink.Taxi is { } taxi ? new RouterTaxiPaths(taxi) : null;

    private sealed class RouterTaxiPaths : ITaxiPaths
    {
        private readonly ITaxiSource source;

        public RouterTaxiPaths(ITaxiSource source) => this.source = source;

        public TaxiLookup Departure(string icao, ParkingSpot stand, double thrLat, double thrLon,
            double rwyHdgDeg, double? wingspanM, bool light, double maxSec, out IGroundPath? path)
        {
            path = null;
            // False from the source means the graph is still loading, while a null graph means the
            // airport has none; callers treat the two differently.
            if (!source.TryGet(icao, out var graph)) return TaxiLookup.Loading;
            if (graph == null) return TaxiLookup.NoGraph;
            // Any refusal by the router, unreachable or over maxSec, comes back as NoRoute, never
            // as a fault.
            if (TaxiRouter.Departure(graph, stand, thrLat, thrLon, rwyHdgDeg, new TaxiAircraft(wingspanM, light), maxSec)
                is not { } route)
                return TaxiLookup.NoRoute;
            path = new RoutePath(route);
            return TaxiLookup.Route;
        }

        /// <summary>
        /// Same three-way split as the departure lookup; the path stays null on every result but
        /// Route.
        /// </summary>
        public TaxiLookup Arrival(string icao, double vacLat, double vacLon, double rwyHdgDeg, double vacKt,
            ParkingSpot stand, double? wingspanM, bool light, double maxSec, out IGroundPath? path)
        {
            path = null;
            if (!source.TryGet(icao, out var graph)) return TaxiLookup.Loading;
            if (graph == null) return TaxiLookup.NoGraph;
            if (TaxiRouter.Arrival(graph, vacLat, vacLon, rwyHdgDeg, vacKt, stand, new TaxiAircraft(wingspanM, light),
                    maxSec) is not { } route)
                return TaxiLookup.NoRoute;
            path = new RoutePath(route);
            return TaxiLookup.Route;
        }
    }

    private sealed class RoutePath(TaxiRoute route) : IGroundPath
    {
        public double DurationSec => route.DurationSec;

        public double? HoldShortSec => route.HoldShortSec;

        public TrafficPose PoseAt(double sec) => route.PoseAt(sec);
    }

    /// <summary>The light side of the small/heavy split: the declared GA, single, twin and piston icon
    /// classes, or a span above 0 and under 20 m.</summary>
    public static bool IsLight(double? wingspanM, string? iconClass)
        => iconClass is "ga-single" or "ga-twin" or "biplane" or "floatplane" or "turboprop-single"
            or "turboprop-twin-small" or "piston-classic-twin" or "piston-quad"
           || wingspanM is > 0 and < 20;
}
