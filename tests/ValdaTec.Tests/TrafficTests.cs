using ValdaTec.Api;
using ValdaTec.Config;
using ValdaTec.Sim.Traffic;
using ValdaTec.Sim.Traffic.Taxi;

namespace ValdaTec.Tests;

/// <summary>AI traffic: taxi networks from apt.dat, the local go-around and landing, model choice.</summary>
public class TrafficTests
{
    [Fact]
    public async Task AptDatTaxiNetworkIsReadAndRoutesFromTheRunwayToTheStand()
    {
        var root = Directory.CreateTempSubdirectory("xp-").FullName;
        var dir = Directory.CreateDirectory(Path.Combine(root, "Global Scenery", "Global Airports", "Earth nav data")).FullName;
        // A runway along 55°N, a parallel taxiway with two links to it, and one gate off the taxiway.
        File.WriteAllLines(Path.Combine(dir, "apt.dat"), [
            "I", "1100 Version", "",
            "1 500 0 0 ZZTS Test Field",
            "1201 55.0000 37.0000 both 0 r0", "1201 55.0000 37.0100 both 1 r1",
            "1201 55.0000 37.0200 both 2 r2", "1201 55.0000 37.0300 both 3 r3",
            "1201 55.0010 37.0100 both 4 t4", "1201 55.0010 37.0150 both 5 t5",
            "1201 55.0010 37.0200 both 6 t6", "1201 55.0015 37.0150 both 7 g7",
            "1202 0 1 twoway runway 09/27", "1202 1 2 twoway runway 09/27", "1202 2 3 twoway runway 09/27",
            "1202 1 4 twoway taxiway_C A", "1204 arrival 09", "1202 2 6 twoway taxiway_C B",
            "1202 4 5 twoway taxiway_C T", "1202 5 6 twoway taxiway_C T", "1202 5 7 twoway taxiway_C G",
            "1202 7 99 twoway taxiway_C X",
            "1300 55.0017 37.0150 180 gate jets|turboprops A1", "1301 C airline",
            "99"]);
        try
        {
            var source = new AptDatParking(() => [root]);
            ITaxiSource taxi = source;
            TaxiGraph? graph = null;
            IReadOnlyList<ParkingSpot> stands = [];
            for (int i = 0; i < 250 && !(taxi.TryGet("ZZTS", out graph!) && source.TryGet("ZZTS", out stands)); i++)
                await Task.Delay(20);
            Assert.NotNull(graph);
            Assert.Equal((8, 8, 500.0), (graph.NodeCount, graph.EdgeCount, graph.ElevationFt));   // the edge to node 99 is left out
            var stand = Assert.Single(stands);

            var route = TaxiRouter.Arrival(graph, 55.0, 37.0195, 90, 20, stand, new TaxiAircraft(34, false), 3600);
            Assert.NotNull(route);
            var end = route.PoseAt(route.DurationSec);
            Assert.True(StandAssigner.DistanceM(end.Lat, end.Lon, stand.Lat, stand.Lon) < 5, $"ends {end}");
            Assert.True(route.DurationSec > 60);
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void NpcGoesAroundForThePilotOnFinalThenFliesTheCircuitLandsAndParksOffTheRunway()
    {
        var strip = new TrafficRunwayStrip(55.0, 37.0, 55.0, 37.03, 45);
        // 3 nm out at 950 ft over a 500 ft field; the pilot 5 nm out at 1500 ft, too close behind.
        var npc = new TrafficItemDto
        {
            Id = "npc1", Npc = true, TypeCode = "A320", Lat = 55.0, Lon = 36.913, AltFt = 1450, AglFt = 950,
            GsKt = 140, VsFpm = -700, TrackDeg = 90, RunwayStrip = strip, AirportIcao = "ZZTS",
        };
        var planner = new TrafficPlanner();
        var t0 = new DateTime(2025, 6, 1, 12, 0, 0, DateTimeKind.Utc);
        (TrafficItemDto Item, TrafficPose Pose) Step(DateTime at, PlayerAir? player)
        {
            planner.Update([npc], at);
            return Assert.Single(planner.Tick(at, 55.0, 37.015, ["npc1"], 10, true, poseAt: at, playerAir: player).Move);
        }

        var start = Step(t0, new PlayerAir(55.0, 36.855, 1500));
        Assert.Equal(1, planner.PlayerGoAroundsOf("npc1"));
        long ordinal = planner.EvidenceOf("npc1").MissedOrdinal;
        Assert.True(ordinal > 0);
        var climbing = Step(t0.AddSeconds(30), null);
        Assert.True(climbing.Pose.AltFt > start.Pose.AltFt + 200 && !climbing.Pose.OnGround, $"{climbing.Pose}");

        bool rolledOut = false;
        var last = climbing;
        for (int s = 35; s <= 900; s += 5)
        {
            last = Step(t0.AddSeconds(s), null);
            rolledOut |= last.Pose.OnGround && last.Pose.GsKt > 60 && last.Item.OnRunway;
        }
        Assert.True(rolledOut);
        Assert.True(last.Item.OnStand && last.Pose.GsKt == 0, $"{last.Pose}");
        var (along, cross) = (StandAssigner.DistanceM(55.0, 37.0, 55.0, last.Pose.Lon), StandAssigner.DistanceM(55.0, last.Pose.Lon, last.Pose.Lat, last.Pose.Lon));
        Assert.True(along < 1900 - 100 && cross > 45 / 2.0, $"along {along}, cross {cross}");
        Assert.Equal((1, ordinal), (planner.PlayerGoAroundsOf("npc1"), planner.EvidenceOf("npc1").MissedOrdinal));
    }

    [Fact]
    public void ModelLibraryReadsFoldersAndRulesAndThePickerChoosesTypeAirlineFamilyAndFallbacks()
    {
        var root = Directory.CreateTempSubdirectory("models-").FullName;
        void Cfg(string pack, string model, string text)
        {
            var d = Directory.CreateDirectory(Path.Combine(root, "Community", pack, "SimObjects", "Airplanes", model)).FullName;
            File.WriteAllText(Path.Combine(d, "aircraft.cfg"), text);
        }
        Cfg("fsltl-traffic-base", "FSLTL_A320", "[GENERAL]\nicao_type_designator = \"A320\"\n[FLTSIM.0]\ntitle = \"FSLTL A320 Aeroflot\"\nicao_airline = \"AFL\"\n[FLTSIM.1]\ntitle = \"FSLTL A320 S7\"\nicao_airline = \"SBI\"\n");
        // A livery package names no type: it takes its base container's.
        Cfg("fsltl-liveries", "FSLTL_A320_UTA", "[VARIATION]\nbase_container = \"..\\FSLTL_A320\"\n[FLTSIM.0]\ntitle = \"FSLTL A320 UTair\"\nicao_airline = \"UTA\"\n");
        var vmr = Path.Combine(root, "rules.vmr");
        File.WriteAllText(vmr, "<ModelMatchRuleSet><ModelMatchRule CallsignPrefix=\"AFL\" TypeCode=\"B738\" ModelName=\"AI B738 Aeroflot\" /></ModelMatchRuleSet>");
        try
        {
            var config = new AppConfig { SimTrafficModelFolders = [Path.Combine(root, "Community")], SimTrafficVmrFiles = [vmr, vmr + ".gone"] };
            var library = new ModelLibrary(config);
            var catalog = library.Scan([]);
            Assert.Equal((4, 3), (catalog.Count, catalog.Airlines));
            Assert.Equal([3, 1, 0], library.Sources.Select(s => s.Models));
            Assert.NotNull(library.Sources[2].Error);
            Assert.Equal(["FSLTL"], catalog.PacksWith("UTA"));

            var picker = new TrafficModelPicker { Catalog = catalog };
            Assert.Equal("FSLTL A320 UTair", picker.Pick("A321", null, "Own", null, "UTA", "a", out var m));
            Assert.Equal(new ModelMatch(false, true, false), m);
            Assert.Equal("AI B738 Aeroflot", picker.Pick("B738", "narrowbody", "Own", null, "AFL", "b", out m));
            Assert.Equal(ModelMatch.Own, m);
            Assert.Equal("FSLTL A320 S7", picker.Pick("B738", null, "Own", "FSLTL A320 S7", "SBI", "c", out _));
            picker.MarkMissing("AI B738 Aeroflot");
            Assert.Equal("FSLTL A320 Aeroflot", picker.Pick("B738", "narrowbody", "Own", null, "AFL", "b", out m));
            Assert.False(m.TypeOk);
            Assert.Equal("Own", picker.Pick("C172", "ga-single", "Own", null, null, "d", out m));
            Assert.True(m.Stock);
            Assert.Null(picker.Pick("C172", null, null, null, null, "d", out _));
        }
        finally { Directory.Delete(root, true); }
    }
}
