using System;

namespace ValdaTec.Flight;

/// <summary>
/// Records how a session was closed: the closure kind, the message the
/// server sent with it, and the UTC time of the closure.
/// </summary>
public sealed record SessionClosure(
    ClosureKind Kind,
    string ServerMessage,
    DateTime AtUtc);
