using System.Text;

namespace ValdaTec.Flight;

internal sealed class BoundedLineReader : IDisposable
{
    // The longest a recovery record is expected to be; exceeding this means the file is not
    // one this code wrote.
    private const int MaxLineChars = 16 * 1024 * 1024;

    private readonly StreamReader _reader;
    private readonly char[] _buffer = new char[4096];
    private int _position;
    private int _count;

    internal BoundedLineReader(Stream stream)
        => _reader = new StreamReader(stream, Encoding.UTF8, false, 4096, leaveOpen: true);

    /// <summary>Reads up to and consumes the next "\n". The newline itself is never part of
    /// the returned string, so "\n" and "\r\n" records both arrive as their content. A final
    /// unterminated record is still returned; null means end of file.</summary>
    internal string? ReadLine()
    {
        var line = new StringBuilder();
        int newline;
        do
        {
            if (_position == _count)
            {
                _count = _reader.Read(_buffer, 0, _buffer.Length);
                _position = 0;
                if (_count == 0)
                    return line.Length == 0 ? null : line.ToString();
            }

            // Only the unread part of the buffer is searched; _count - _position is the number of
            // chars left.
            newline = Array.IndexOf(_buffer, '\n', _position, _count - _position);
            var length = (newline < 0 ? _count : newline) - _position;
            // Checked before appending, so the builder never grows beyond the limit.
            if (line.Length + length > MaxLineChars)
                throw new InvalidDataException("Recovery record is too large");
            line.Append(_buffer, _position, length);
            _position += length;
        } while (newline < 0);

        // Skips the newline found by the loop; the loop only exits with newline at _position.
        _position++;
        // Only one trailing carriage return is dropped, so a lone "\r" inside a record is kept.
        if (line.Length > 0 && line[^1] == '\r')
            line.Length--;
        return line.ToString();
    }

    public void Dispose() => _reader.Dispose();
}
