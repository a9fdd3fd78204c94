namespace ValdaTec;

/// <summary>
/// Folds a message repeated back to back into a count, so a log keeps one line and "repeated N
/// times" instead of the same line over and over.
/// </summary>
public sealed class RepeatFolder
{
    private string? _last;
    private int _count;
    private DateTime _lastAt;

    /// <summary>True when <paramref name="message"/> repeats the last one written: it is only counted.</summary>
    public bool Fold(string message, DateTime now)
    {
        if (message == _last)
        {
            _count++;
            _lastAt = now;
            return true;
        }
        _last = message;
        return false;
    }

    /// <summary>The repeats counted since the last take, or null when there were none.</summary>
    public (int Count, DateTime LastAt)? Take()
    {
        if (_count == 0) return null;
        var folded = (_count, _lastAt);
        _count = 0;
        return folded;
    }

    /// <summary>Forgets the last message and its count: the next message is written whatever it is.</summary>
    public void Reset()
    {
        _last = null;
        _count = 0;
    }
}
