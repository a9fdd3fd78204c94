namespace ValdaTec.Flight;

/// <summary>A submission held in the journal is still waiting to be delivered, so the
/// recording does not continue next to it.</summary>
public sealed class SubmissionPendingException(string? why)
    : Exception("The flight's submission is waiting to be delivered" + (why is null ? "" : ": " + why))
{
    public string? Why { get; } = why;
}
