// Stand-in for X-Plane (a host program that can't be had here): starts XPlaneStandIn from the
// command line. See README, "Stand-ins (stubs/)".
//   dotnet run --project stubs/XPlane -- [FROM TO] [--port 49000] [--scale 1] [--start PHASE]
//       [--beacon 239.255.1.1:49707 | --no-beacon] [--traffic-port 49810]
using System.Net;
using XPlaneStub;

string from = "UUEE", to = "ULLI";
int port = 49000, positional = 0;
double scale = 1;
FlightPhase start = FlightPhase.Parked;
IPEndPoint? beacon = IPEndPoint.Parse("239.255.1.1:49707");
int trafficPort = TrafficPluginStandIn.DefaultPort;
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[++i]); break;
        case "--scale": scale = double.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture); break;
        case "--start": start = Enum.Parse<FlightPhase>(args[++i], ignoreCase: true); break;
        case "--beacon": beacon = IPEndPoint.Parse(args[++i]); break;
        case "--no-beacon": beacon = null; break;
        case "--traffic-port": trafficPort = int.Parse(args[++i]); break;
        default:
            if (positional++ == 0) from = args[i]; else to = args[i];
            break;
    }
}

using var sim = new XPlaneStandIn(Airport.Parse(from), Airport.Parse(to)) { TimeScale = scale, BeaconTo = beacon };
sim.Log += Console.WriteLine;
sim.Flight.RunTo(start);
sim.Start(port);
using var traffic = new TrafficPluginStandIn();   // the traffic plugin's side, see TrafficPlugin.cs
traffic.Log += Console.WriteLine;
traffic.Start(trafficPort);
var done = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => done.Set();
done.Wait();
sim.Stop();
