namespace ValdaTec.Flight;

// ---------------------------------------------------------------------------
// Connection loss announced after a run of consecutive read failures,
// cleared by the next successful read.

public sealed class LinkState
{
    private readonly int _threshold;
    private int _failures;
    public LinkState(int threshold) => _threshold = threshold;
    public bool Lost { get; private set; }

    // True on the failure that announces the loss.
    public bool Fail()
    {
        _failures++;
        // After the loss has been announced, more failures keep counting but report nothing. With
        // a threshold of 3, only the third failure returns true.
        if (Lost || _failures < _threshold) return false;
        Lost = true;
        return true;
    }

    // True on the link's first success after a loss - the announcement.
    public bool Ok()
    {
        // Any single success resets the count, so failures spread between successes never add up
        // to a loss.
        _failures = 0;
        if (!Lost) return false;
        Lost = false;
        return true;
    }
}
