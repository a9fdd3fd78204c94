namespace ValdaTec.ViewModels;

using ValdaTec.Localization;

/// <summary>
/// One earlier scenery report. The error is kept as an identifier rather than text,
/// so the localised words are produced here.
/// </summary>
public sealed class SceneryHistoryItem
{
    public SceneryHistoryItem(string what, string error) { What = what; Error = error; }
    public string What { get; }
    public string Error { get; }
    public bool Ok => Error is null;
    /// <summary>
    /// A null error means success; otherwise the identifier picks the localised reason, so an
    /// unknown identifier yields whatever the lookup returns for a missing key.
    /// </summary>
    public string StatusText => Error is null
        ? Loc.T("scenery.done.ok")
        : Loc.T("scenery.done.fail", ("reason", Loc.T("scenery.err." + Error)));
}
