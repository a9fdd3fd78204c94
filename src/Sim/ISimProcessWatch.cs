using System.Net;

namespace ValdaTec.Sim;

/// <summary>
/// Tells a silent simulator from a closed one: which process owns the endpoint the sim streams
/// from, and whether that process still runs. Null answers mean "can't tell".
/// </summary>
public interface ISimProcessWatch
{
    int? OwnerPid(IPEndPoint sim);
    bool? Alive(int pid);
}
