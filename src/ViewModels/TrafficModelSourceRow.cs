/*
 * Immutable row record; HasProblem flags any non-null Problem, including an empty string.
 */
namespace ValdaTec.ViewModels;
public sealed record TrafficModelSourceRow(
    string Name,
    string Detail,
    string Path,
    bool CanRemove,
    bool IsVmr,
    string? Problem)
{
    public bool HasProblem => Problem is not null;
}
