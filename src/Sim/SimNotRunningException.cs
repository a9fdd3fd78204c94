namespace ValdaTec.Sim;

/// <summary>The target sim went away between connect and read.</summary>
public sealed class SimNotRunningException(string sim, Exception inner) : Exception($"{sim}: not running", inner)
{
    /// <summary>
    /// The same name also leads the message, as in "&lt;sim&gt;: not running".
    /// </summary>
    public string Sim { get; } = sim;
}
