/*
 * Keeps signed recovery anchors as small JSON files in one directory, each named after the SHA-256
 * of its normalized anchor JSON and wrapped in an envelope holding that JSON in Base64 and its
 * HMAC-SHA256 under a caller-supplied credential key. Save normalizes and signs an anchor, then
 * writes it through a temp file that is moved or replaced into place. Read checks a file's
 * envelope, MAC, name and context in turn, and ReadAll applies Read to each matching file up to a
 * cap. Save and Forget serialize on one per-instance lock; Read and ReadAll do not take it.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValdaTec.Flight;

internal sealed partial class RecoveryAnchorStore
{
    internal const int Version = 1;
    /// <summary>
    /// 16 KiB, enforced on write and on read, so Save never stores a file Read would reject for
    /// size.
    /// </summary>
    internal const int MaxFileBytes = 16 * 1024;
    private const string Prefix = "anchor-";
    private const string Suffix = ".json";
    private readonly string _directory;
    private readonly object _gate = new();
    /// <summary>
    /// Web defaults give camelCase names, and an unknown property in either record makes
    /// deserialization throw, which Read reports as Invalid.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    internal RecoveryAnchorStore(string directory)
    {
        if (!Path.IsPathFullyQualified(directory))
            throw new ArgumentException("An absolute directory is required", nameof(directory));
        // Stored as a full path with no trailing separator, because CheckDirectory and every
        // Path.Combine build on it.
        _directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
    }

    internal string Save(Anchor anchor, ReadOnlySpan<byte> credentialKey)
    {
        // Inputs are validated before the lock is taken, so a bad key, a bad anchor or an oversize
        // file throws without touching disk.
        Check(credentialKey);
        Anchor checkedAnchor = Normalize(anchor);
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(checkedAnchor, Json);
        // The name comes from the normalized payload, so two anchors that differ only in GUID case
        // or a trailing slash on the server map to one file.
        string file = NameOf(payload);
        byte[] mac = HMACSHA256.HashData(credentialKey, payload);
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(new Envelope(Version,
            Convert.ToBase64String(payload), Convert.ToHexString(mac)), Json);
        if (bytes.Length > MaxFileBytes)
            throw new InvalidDataException("Recovery anchor is too large");
        lock (_gate)
        {
            // The check runs before and after CreateDirectory, so a link that appears at the
            // directory during creation is still caught.
            CheckDirectory();
            Directory.CreateDirectory(_directory);
            CheckDirectory();
            string path = Path.Combine(_directory, file);
            CheckRegularFile(path);
            // An existing file that already reads as Valid under this key holds these exact bytes,
            // so writing is skipped; a same-named file with another key's MAC is overwritten.
            if (Read(file, checkedAnchor.ServerUrl, credentialKey, checkedAnchor.OwnerId).Status == ReadStatus.Valid)
                return file;
            string temp = Path.Combine(_directory, $".anchor-{Guid.NewGuid():N}.tmp");
            // CreateNew with a fresh GUID name never reuses a file, and Flush(true) pushes the
            // bytes to disk before the commit makes them visible.
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                output.Write(bytes);
                output.Flush(true);
            }
            BeforeCommitForTest?.Invoke();
            // The checks repeat after the hook, so a directory or link placed at the target while
            // the temp file was written stops the commit.
            CheckDirectory();
            CheckRegularFile(path);
            if (File.Exists(path))
                File.Replace(temp, path, Path.Combine(_directory, $"{file}.{Guid.NewGuid():N}.bak"));
            else
                File.Move(temp, path);
            return file;
        }
    }

    internal void Forget(Anchor anchor, ReadOnlySpan<byte> credentialKey)
    {
        Check(credentialKey);
        // The file name depends only on the normalized anchor, so the same anchor given to Save
        // and Forget targets the same file.
        string file = NameOf(JsonSerializer.SerializeToUtf8Bytes(Normalize(anchor), Json));
        lock (_gate)
        {
            CheckDirectory();
            string path = Path.Combine(_directory, file);
            CheckRegularFile(path);
            // A missing file is not an error here, because File.Delete does nothing when the path
            // is absent.
            File.Delete(path);
        }
    }

    internal IReadOnlyList<ReadResult> ReadAll(string serverUrl, ReadOnlySpan<byte> credentialKey,
        string? expectedOwnerId = null)
    {
        Check(credentialKey);
        // Called for validation only: an invalid server URL throws even when the directory does
        // not exist.
        NormalizeServer(serverUrl);
        if (!Directory.Exists(_directory))
            return Array.Empty<ReadResult>();
        CheckDirectory();
        var results = new List<ReadResult>();
        // The pattern can match names that ValidName rejects; those come back as Invalid results
        // and still count toward the cap.
        foreach (string path in Directory.EnumerateFiles(_directory, Prefix + "*" + Suffix))
        {
            // Enumeration order is not specified, so which files make up the first MaxAnchors is
            // not fixed.
            if (results.Count >= MaxAnchors)
            {
                // пишем в лог только один раз за процесс
                if (Interlocked.Exchange(ref _tooManyNoted, 1) == 0)
                    CrashLog.Note($"якорей кэш-старта больше {MaxAnchors} — читаю первые, " +
                                  "остальные уберёт уборка");
                break;
            }
            results.Add(Read(Path.GetFileName(path), serverUrl, credentialKey, expectedOwnerId));
        }
        return results;
    }

    /// <summary>
    /// Reads one anchor file: the envelope Save writes, its MAC under the credential key, the
    /// anchor's own name (the hash of its payload), then its server and, when given, its owner.
    /// </summary>
    internal ReadResult Read(string fileName, string serverUrl, ReadOnlySpan<byte> credentialKey,
        string? expectedOwnerId)
    {
        Check(credentialKey);
        // Checking the name first keeps fileName from reaching outside the directory, since only
        // 76-character anchor names pass.
        if (!ValidName(fileName)) return new(fileName, ReadStatus.Invalid);
        string path = Path.Combine(_directory, fileName);
        if (!File.Exists(path)) return new(fileName, ReadStatus.Missing);
        byte[] bytes;
        using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            // The length is checked before allocating, so an oversized file is never read into
            // memory.
            if (input.Length > MaxFileBytes) return new(fileName, ReadStatus.Invalid);
            bytes = new byte[input.Length];
            input.ReadExactly(bytes);
        }
        Envelope envelope;
        byte[] payload, mac;
        try
        {
            envelope = JsonSerializer.Deserialize<Envelope>(bytes, Json) ?? throw new JsonException();
            if (envelope.Version != Version) return new(fileName, ReadStatus.UnsupportedVersion);
            payload = Convert.FromBase64String(envelope.Payload);
            mac = Convert.FromHexString(envelope.Mac);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or ArgumentNullException)
        {
            return new(fileName, ReadStatus.Invalid);
        }
        // FixedTimeEquals returns false on a length mismatch too, so a truncated MAC is Untrusted
        // rather than an exception.
        if (!CryptographicOperations.FixedTimeEquals(mac, HMACSHA256.HashData(credentialKey, payload)))
            return new(fileName, ReadStatus.Untrusted);
        Anchor anchor;
        try
        {
            anchor = JsonSerializer.Deserialize<Anchor>(payload, Json) ?? throw new JsonException();
            // A stored anchor is always in normal form and named after its own payload.
            if (Normalize(anchor) != anchor || NameOf(payload) != fileName)
                return new(fileName, ReadStatus.Invalid);
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        {
            return new(fileName, ReadStatus.Invalid);
        }
        // These normalizations can throw ArgumentException for a bad serverUrl or expectedOwnerId,
        // since they sit outside the try blocks; WrongContext still returns the anchor.
        if (anchor.ServerUrl != NormalizeServer(serverUrl)
            || expectedOwnerId is not null && anchor.OwnerId != NormalizeId(expectedOwnerId))
            return new(fileName, ReadStatus.WrongContext, anchor);
        return new(fileName, ReadStatus.Valid, anchor);
    }

    // несколько за одну жизнь и один-два процесса — 1024 с запасом, но не бесконечно
    internal const int MaxAnchors = 1024;
    /// <summary>
    /// Static, so the overflow note is written at most once across every instance in the process.
    /// </summary>
    private static int _tooManyNoted;

    /// <summary>
    /// Recognizes three name shapes: an anchor name (76 characters), a temp name ".anchor-" plus 32
    /// hex plus ".tmp" (44 characters), and a backup name, an anchor name plus "." plus 32 hex plus
    /// ".bak" (113 characters).
    /// </summary>
    internal static bool IsStoreFile(string name)
    {
        if (ValidName(name))
            return true;
        const string prefix = ".anchor-";
        const string temp = ".tmp";
        if (name.StartsWith(prefix, StringComparison.Ordinal)
            && name.EndsWith(temp, StringComparison.Ordinal))
            return Hex(name.AsSpan(prefix.Length, name.Length - prefix.Length - temp.Length), 32);
        // replace leaves a backup sibling with an unpredictable name
        return name.Length == Prefix.Length + 64 + Suffix.Length + 1 + 32 + ".bak".Length
            && ValidName(name[..(Prefix.Length + 64 + Suffix.Length)])
            && name[Prefix.Length + 64 + Suffix.Length] == '.'
            && name.EndsWith(".bak", StringComparison.Ordinal)
            && Hex(name.AsSpan(Prefix.Length + 64 + Suffix.Length + 1, 32), 32);
    }

    /// <summary>
    /// ToHexString yields uppercase, so the hash is lowered to match Hex, which accepts only
    /// lowercase.
    /// </summary>
    private static string NameOf(byte[] payload) => Prefix +
        Convert.ToHexString(SHA256.HashData(payload)).ToLowerInvariant() + Suffix;

    private static bool ValidName(string? name) =>
        name is not null && name.Length == Prefix.Length + 64 + Suffix.Length
            && name.StartsWith(Prefix, StringComparison.Ordinal)
            && name.EndsWith(Suffix, StringComparison.Ordinal)
            && Hex(name.AsSpan(Prefix.Length, 64), 64);

    private static void Check(ReadOnlySpan<byte> key)
    {
        // Keys from 16 to 4096 bytes inclusive pass; for example, a 15-byte key throws.
        if (key.Length is < 16 or > 4096)
            throw new ArgumentException("Invalid recovery credential key length");
    }

    /// <summary>
    /// Only the directory itself and its immediate parent are checked, and each only when it
    /// exists.
    /// </summary>
    private void CheckDirectory()
    {
        var current = new DirectoryInfo(_directory);
        foreach (DirectoryInfo? item in new[] { current, current.Parent })
        {
            if (item is not null && item.Exists
                && (item.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Recovery directory cannot be a link");
        }
    }

    private static void CheckRegularFile(string path)
    {
        // Nothing at the path passes; an existing directory or reparse point there throws.
        if ((File.Exists(path) || Directory.Exists(path))
            && (File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            throw new IOException("Recovery anchor must be a regular file");
    }

    private static string NormalizeId(string value)
    {
        // The "D" format needs the hyphenated 36-character form; an uppercase GUID is returned in
        // lowercase, and the all-zero GUID is rejected.
        if (!Guid.TryParseExact(value, "D", out Guid id) || id == Guid.Empty)
            throw new ArgumentException("Invalid recovery identity");
        return id.ToString("D");
    }

    private static string NormalizeServer(string value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > 2048
            || !Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
            || uri.Scheme is not ("https" or "http")
            || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0)
            throw new ArgumentException("Invalid recovery server URL");
        // The trailing slash is trimmed, so a bare host root with or without a slash yields the
        // same string.
        return uri.AbsoluteUri.TrimEnd('/');
    }

    private static Anchor Normalize(Anchor value)
    {
        if (value.Version != Version || value.StartedAtUtc.Kind != DateTimeKind.Utc
            || value.StartedAtUtc.Year < 2000
            || value.IsFree != (value.BookingId is null)
            || string.IsNullOrEmpty(value.Simulator) || value.Simulator.Length > 32
            || value.Simulator.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_'))
            throw new ArgumentException("Invalid recovery anchor");
        return value with
        {
            ServerUrl = NormalizeServer(value.ServerUrl), OwnerId = NormalizeId(value.OwnerId),
            SessionId = NormalizeId(value.SessionId),
            BookingId = value.BookingId is null ? null : NormalizeId(value.BookingId)
        };
    }

    internal static bool Hex(ReadOnlySpan<char> s, int length)
    {
        if (s.Length != length)
            return false;
        foreach (char c in s)
        {
            if (c is not ((>= 'a' and <= 'f') or (>= '0' and <= '9')))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Invoked after the temp file is written and before the repeated checks and commit; when null,
    /// nothing runs.
    /// </summary>
    internal Action? BeforeCommitForTest { get; set; }

    internal enum ReadStatus
    {
        Valid,
        Missing,
        Invalid,
        UnsupportedVersion,
        Untrusted,
        WrongContext
    }

    internal sealed record Anchor(int Version, string ServerUrl, string OwnerId,
        string SessionId, DateTime StartedAtUtc, string? BookingId, bool IsFree, string Simulator);

    private sealed record Envelope(int Version, string Payload, string Mac);

    /// <summary>
    /// Value is set only for Valid and WrongContext results.
    /// </summary>
    internal sealed record ReadResult(string FileName, ReadStatus Status, Anchor? Value = null);
}
