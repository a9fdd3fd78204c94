/*
 * Removes stale or finished recovery journals from a recovery directory, along with their landing,
 * gap and truncated companions and the chains of unconfirmed capture files they reference. It also
 * removes old anchor store files and, when the directory exceeds a byte budget, the oldest whole
 * sets. SweepAsync runs the passes in order: journals first, each under its session lock; then
 * companions whose journal is gone; then unconfirmed files no surviving journal reaches; then
 * anchors; then EnforceBudgetAsync. DeleteJournal locks a whole set before removing any of it and
 * deletes the journal file last, so a half-deleted set still has its root for the next sweep. Busy
 * or vanished files are treated as retryable rather than fatal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ValdaTec.Flight;

internal static class RecoveryCleanup
{
    /// <summary>
    /// 768 &lt;&lt; 20 bytes, i.e. 768 MiB; it counts only journals, their companions and
    /// unconfirmed files, not anchor files.
    /// </summary>
    internal const long BudgetBytes = 768L << 20;

    private const string JournalPrefix = "recovery-";
    private const string JournalSuffix = ".jsonl";
    private const string UnconfirmedPrefix = "unconfirmed-";
    private const int UnconfirmedIdLength = 32;
    /// <summary>
    /// OwnerJournalOf cuts this many characters off a companion name to find its journal.
    /// </summary>
    private const int JournalNameLength = 79;

    // Лимит цепочки: чужая битая цепочка не делает уборку вечной.
    private const int MaxChain = 4096;

    /// <summary>
    /// When set and returning true for a path, DeleteJournal counts that companion as undeletable
    /// without trying it, so the partial-failure path can be exercised.
    /// </summary>
    internal static System.Func<string, bool>? DeleteFailsForTest;

    /// <summary>
    /// Files newer than this by write time are never removed by age; a journal whose identity
    /// started within it is also kept.
    /// </summary>
    internal static readonly TimeSpan OrphanAge = TimeSpan.FromDays(7);

    /// <summary>
    /// Sets touched within twice the resume window are never removed for budget, even if the
    /// directory stays over it.
    /// </summary>
    internal static readonly TimeSpan BudgetProtects = RecoveryAnchorResolver.ResumeWindow * 2;

    /// <summary>
    /// Accepts only exact suffixes after the journal name: ".landing." plus 8 digits plus ".jsonl"
    /// (14 characters after the marker), or ".gap-"/".truncated-" plus exactly 32 lowercase hex
    /// characters. For example, a ".gap-" suffix with 31 hex characters is rejected. Anything else
    /// sharing the prefix is not a companion and is never deleted with the journal.
    /// </summary>
    internal static bool IsCompanionOf(string journalName, string name)
    {
        if (!name.StartsWith(journalName, StringComparison.Ordinal))
            return false;
        var rest = name.AsSpan(journalName.Length);
        if (rest.StartsWith(".landing.".AsSpan(), StringComparison.Ordinal))
        {
            var digits = rest[".landing.".Length..];
            return digits.Length == 14
                && digits.EndsWith(JournalSuffix, StringComparison.Ordinal)
                && digits[..8].IndexOfAnyExcept("0123456789".AsSpan()) < 0;
        }
        foreach (var marker in new[] { ".gap-", ".truncated-" })
            if (rest.StartsWith(marker.AsSpan(), StringComparison.Ordinal))
            {
                var fingerprint = rest[marker.Length..];
                return fingerprint.Length == 32
                    && fingerprint.IndexOfAnyExcept("0123456789abcdef".AsSpan()) < 0;
            }
        return false;
    }

    /// <summary>
    /// Exactly "unconfirmed-" plus 32 lowercase hex plus ".jsonl", 50 characters in all; upper-case
    /// hex or any extra text fails, so cleanup never touches such files.
    /// </summary>
    internal static bool IsUnconfirmedFile(string name)
        => name.Length == UnconfirmedPrefix.Length + UnconfirmedIdLength + JournalSuffix.Length
            && name.StartsWith(UnconfirmedPrefix, StringComparison.Ordinal)
            && name.EndsWith(JournalSuffix, StringComparison.Ordinal)
            && name.AsSpan(UnconfirmedPrefix.Length, UnconfirmedIdLength)
                .IndexOfAnyExcept("0123456789abcdef".AsSpan()) < 0;

    /// <summary>
    /// Takes the first JournalNameLength characters and requires both that this prefix is a journal
    /// name and that the rest is a valid companion suffix. The journal itself, being no longer than
    /// the prefix, yields null.
    /// </summary>
    private static string? OwnerJournalOf(string name)
    {
        if (name.Length <= JournalNameLength
            || !RecoveryJournal.IsJournalFile(name[..JournalNameLength]))
            return null;
        if (!IsCompanionOf(name[..JournalNameLength], name))
            return null;
        return name[..JournalNameLength];
    }

    /// <summary>
    /// Deletes by opening with FileShare.None and DeleteOnClose, so a file another process holds
    /// open fails the open and stays. Directories and reparse points are refused, so a link is
    /// never followed. Read-only is cleared first because the open needs write access. Returns true
    /// only if the file is gone afterwards.
    /// </summary>
    internal static bool TryDelete(string path)
    {
        try
        {
            var attributes = File.GetAttributes(path);
            if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                return false;
            if ((attributes & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
            using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite,
                FileShare.None, 1, FileOptions.DeleteOnClose))
            {
            }
            return !File.Exists(path);
        }
        // Файл мог уйти до открытия — это успех.
        catch (FileNotFoundException) { return true; }
        catch (DirectoryNotFoundException) { return true; }
        // Файл занят — оставить, следующий проход догонит.
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Collects every file the pending captures and pending import still point at, keeping only
    /// well-formed unconfirmed names without duplicates; these are the heads of the chains that
    /// ChainOf follows.
    /// </summary>
    internal static IReadOnlyList<string> UnconfirmedReferences(RecoveryJournal journal)
    {
        var files = new List<string>();
        foreach (var capture in journal.PendingCaptures)
        {
            files.Add(capture.Root);
            if (capture.Tail is { } tail) files.Add(tail);
        }
        if (journal.PendingImportDescriptor is { } descriptor)
        {
            files.AddRange(descriptor.Sources.Select(source => source.File));
            files.Add(descriptor.LiveTail);
        }
        return files.Where(IsUnconfirmedFile).Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Deletes the journal and its companions, plus, when unconfirmed is given, every chain
    /// reachable from those names. Returns false without deleting anything if the directory is a
    /// link, the name is not a journal, or any file in the set cannot be opened exclusively.
    /// </summary>
    internal static bool DeleteJournal(string journalPath,
        IReadOnlyCollection<string>? unconfirmed = null)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(journalPath));
        var name = Path.GetFileName(journalPath);
        if (directory is null || !RecoveryJournal.IsJournalFile(name) || IsLink(directory))
            return false;
        var root = Path.Combine(directory, name);
        var held = new List<(string Path, FileStream Lock)>();
        try
        {
            // The root goes first, so after the loop held[0] is always the journal. A missing root
            // makes its open throw, and the method returns before that index is used.
            var names = new List<string> { root };
            names.AddRange(Directory.EnumerateFiles(directory, name + ".*")
                .Where(file => IsCompanionOf(name, Path.GetFileName(file))));
            if (unconfirmed is not null)
                names.AddRange(ChainOf(directory, unconfirmed)
                    .Select(file => Path.Combine(directory, file)));
            foreach (var file in names.Distinct(StringComparer.Ordinal))
                if (file == root || File.Exists(file))
                {
                    if ((File.GetAttributes(file) & (FileAttributes.Directory
                        | FileAttributes.ReparsePoint)) != 0)
                        throw new IOException("Recovery cleanup refuses links");
                    // Every file is held exclusively before any deletion starts, so nothing can
                    // write to the set in between.
                    held.Add((file, new FileStream(file, FileMode.Open,
                        FileAccess.Read, FileShare.None)));
                }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Набор занят — уйдёт по сроку или бюджету.
            foreach (var (_, handle) in held) handle.Dispose();
            return false;
        }
        var complete = true;
        var journalLock = held[0].Lock;
        try
        {
            // Each companion's handle is released just before its delete, because TryDelete needs
            // its own exclusive open. The journal's handle stays held until all companions are
            // done.
            foreach (var (file, handle) in held.Skip(1))
            {
                handle.Dispose();
                complete &= DeleteFailsForTest?.Invoke(file) != true && TryDelete(file);
            }
        }
        finally
        {
            journalLock.Dispose();
        }
        // The journal is removed only if every other file went; otherwise it stays, so a later
        // sweep finds the set again and retries.
        return complete && TryDelete(root);
    }

    /// <summary>
    /// Ignores names that are not unconfirmed files; a busy file is logged and left for age or
    /// budget cleanup.
    /// </summary>
    internal static void DeleteForgottenCapture(string path)
    {
        if (!IsUnconfirmedFile(Path.GetFileName(path))) return;
        if (!TryDelete(path))
            CrashLog.Note("уборка: пустой захват занят, уйдёт по сроку или бюджету");
    }

    /// <summary>
    /// The clock is read once, so every age check in one sweep uses the same now. Cancellation
    /// surfaces as OperationCanceledException between journals and inside budget enforcement.
    /// </summary>
    internal static async Task SweepAsync(string directory, CancellationToken ct = default,
        long budgetBytes = BudgetBytes)
    {
        if (!Directory.Exists(directory)) return;
        directory = Path.GetFullPath(directory);
        if (IsLink(directory)) return;
        var now = DateTime.UtcNow;
        var referenced = new HashSet<string>(StringComparer.Ordinal);
        var survivors = new List<Survivor>();
        var unknownReferences = false;
        var deleted = 0;
        foreach (var path in Directory.EnumerateFiles(directory, JournalPrefix + "*" + JournalSuffix)
            .Where(RecoveryJournal.IsJournalFile).ToArray())
        {
            ct.ThrowIfCancellationRequested();
            var name = Path.GetFileName(path);
            try
            {
                var (probedSession, probedUrl, probedFree, probedSeq, probedOwner)
                    = RecoveryJournal.ReadHeader(path);
                // Held across reading and deleting, so the session cannot append to this journal
                // meanwhile.
                using var sessionLock = await RecoveryService.LockSessionAsync(
                    probedUrl, probedSession, ct);
                // Stale means the journal and every companion are older than OrphanAge by write
                // time; an identity start within OrphanAge overrides this below.
                var stale = Stale(directory, name, file =>
                    now - File.GetLastWriteTimeUtc(file) > OrphanAge);
                IReadOnlyList<string> references = Array.Empty<string>();
                var finished = false;
                using (var journal = RecoveryJournal.Open(path, probedSession, probedUrl,
                    probedFree, probedSeq, probedOwner))
                {
                    references = UnconfirmedReferences(journal);
                    finished = journal.Terminal && !journal.Discarded;
                    if (journal.Identity is { } identity
                        && now - identity.StartedAtUtc <= OrphanAge)
                        stale = false;
                }
                // Only a finished, non-discarded journal takes its unconfirmed chain with it. A
                // merely stale one is deleted without it, and because its references are not added
                // to referenced, the unconfirmed pass can still remove those files once they are
                // old.
                if ((finished || stale)
                    && DeleteJournal(path, finished ? references : null))
                    deleted++;
                else
                {
                    // A surviving journal's references protect their whole chains from the
                    // unconfirmed pass and join its set in budget enforcement.
                    referenced.UnionWith(references);
                    survivors.Add(new Survivor(name, probedUrl, probedSession, references));
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception)
            {
                // An unreadable journal is deleted only by age; SafeOld turns an I/O failure
                // during the age check into not old.
                if (SafeOld(path, file => Stale(directory, name, other =>
                    now - File.GetLastWriteTimeUtc(other) > OrphanAge))
                    && DeleteJournal(path))
                    deleted++;
                else
                {
                    // Its references are unknown, so the unconfirmed pass is skipped and
                    // unconfirmed files are left out of the budget sets.
                    unknownReferences = true;
                    survivors.Add(new Survivor(name));
                }
            }
        }
        foreach (var path in Directory.EnumerateFiles(directory, JournalPrefix + "*")
            .ToArray())
        {
            var owner = OwnerJournalOf(Path.GetFileName(path));
            if (owner is not null && !File.Exists(Path.Combine(directory, owner))
                && SafeOld(path, file =>
                    now - File.GetLastWriteTimeUtc(file) > OrphanAge) && TryDelete(path))
                deleted++;
        }
        if (!unknownReferences)
        {
            // Names reachable through previous links from any surviving journal's references.
            var reachable = ChainOf(directory, referenced);
            foreach (var path in Directory.EnumerateFiles(directory,
                UnconfirmedPrefix + "*" + JournalSuffix).ToArray())
            {
                var file = Path.GetFileName(path);
                if (IsUnconfirmedFile(file) && !reachable.Contains(file)
                    && SafeOld(path, candidate =>
                        now - File.GetLastWriteTimeUtc(candidate) > OrphanAge)
                    && TryDelete(path))
                    deleted++;
            }
        }
        var anchors = Path.Combine(directory, "anchors");
        if (Directory.Exists(anchors) && !IsLink(anchors))
            foreach (var path in Directory.EnumerateFiles(anchors).ToArray())
                if (RecoveryAnchorStore.IsStoreFile(Path.GetFileName(path))
                    && SafeOld(path, candidate =>
                        now - File.GetLastWriteTimeUtc(candidate) > OrphanAge)
                    && TryDelete(path))
                    deleted++;
        deleted += await EnforceBudgetAsync(directory, survivors, unknownReferences, now,
            budgetBytes, ct);
        if (deleted > 0)
            CrashLog.Note($"уборка каталога восстановления: удалено файлов {deleted}");
    }

    private static bool Counted(string name)
        => RecoveryJournal.IsJournalFile(name)
            || OwnerJournalOf(name) is not null || IsUnconfirmedFile(name);

    private static long SizeOf(string path)
    {
        try { return new FileInfo(path).Length; }
        // Файл ушёл между перечислением и проверкой — считать нулём.
        catch (IOException) { return 0; }
        catch (UnauthorizedAccessException) { return 0; }
    }

    /// <summary>
    /// The newest write time in a set decides its order. An unreadable time or an empty set gives
    /// DateTime.MaxValue, which makes the set look newest and keeps it inside BudgetProtects.
    /// </summary>
    private static DateTime TouchedOf(IEnumerable<string> files)
        => files.Select(file =>
        {
            try { return File.GetLastWriteTimeUtc(file); }
            catch (IOException) { return DateTime.MaxValue; }
            catch (UnauthorizedAccessException) { return DateTime.MaxValue; }
        }).DefaultIfEmpty(DateTime.MaxValue).Max();

    /// <summary>
    /// A journal left after the first pass; only Name is set when its header could not be read.
    /// </summary>
    private sealed record Survivor(string Name, string? BaseUrl = null,
        string? SessionId = null, IReadOnlyList<string>? References = null);

    /// <summary>
    /// Files deleted together for budget, with Touched as their newest write time; Journal is null
    /// for groups of loose files.
    /// </summary>
    private sealed record BudgetSet(DateTime Touched, Survivor? Journal, string[] Files);

    /// <summary>
    /// Deletes whole sets, oldest first, until the counted size is at or under budget. A survivor's
    /// set is its journal, companions and chain; other counted files are grouped by owning journal
    /// name, or by their own name when they have none. Returns how many files existed before a
    /// set's deletion and were gone after it.
    /// </summary>
    private static async Task<int> EnforceBudgetAsync(string directory,
        IReadOnlyList<Survivor> survivors, bool unknownReferences, DateTime now, long budget,
        CancellationToken ct)
    {
        var files = Directory.EnumerateFiles(directory)
            .Where(file => Counted(Path.GetFileName(file))).ToArray();
        var total = files.Sum(SizeOf);
        if (total <= budget) return 0;
        var sets = new List<BudgetSet>();
        var claimed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var survivor in survivors)
        {
            var related = Directory.EnumerateFiles(directory, survivor.Name + ".*")
                .Where(file => IsCompanionOf(survivor.Name, Path.GetFileName(file)))
                .Append(Path.Combine(directory, survivor.Name));
            var links = survivor.References is null
                ? Array.Empty<string>()
                : ChainOf(directory, survivor.References).Select(name =>
                    Path.Combine(directory, name));
            var setFiles = related.Concat(links).Where(File.Exists).ToArray();
            claimed.UnionWith(setFiles.Select(file => Path.GetFileName(file)));
            sets.Add(new BudgetSet(TouchedOf(setFiles), survivor, setFiles));
        }
        foreach (var group in files.Where(file => !claimed.Contains(Path.GetFileName(file)))
            .GroupBy(file => OwnerJournalOf(Path.GetFileName(file)) ?? Path.GetFileName(file)))
            if (!unknownReferences || !IsUnconfirmedFile(group.Key))
                sets.Add(new BudgetSet(TouchedOf(group), null, group.ToArray()));
        var deleted = 0;
        // Sets are sorted oldest first, so the first set inside BudgetProtects ends the loop:
        // every later set is newer. For example, if BudgetProtects were two hours, a set touched
        // 90 minutes ago would stop the loop.
        foreach (var set in sets.OrderBy(set => set.Touched))
        {
            ct.ThrowIfCancellationRequested();
            if (total <= budget || now - set.Touched < BudgetProtects)
                break;
            var before = set.Files.Where(File.Exists).ToArray();
            if (set.Journal is { } owned)
            {
                var journalPath = Path.Combine(directory, owned.Name);
                string? baseUrl = owned.BaseUrl;
                string? session = owned.SessionId;
                // A survivor built from an unreadable header has no URL or session; reading the
                // header again may now succeed, which lets the session lock be taken.
                if (baseUrl is null || session is null)
                    try
                    {
                        var (probedSession, probedUrl, _, _, _) = RecoveryJournal.ReadHeader(journalPath);
                        baseUrl = probedUrl;
                        session = probedSession;
                    }
                    catch (Exception probed) when (probed is not OperationCanceledException) { }
                // Without a session, the journal is deleted unlocked and without its chain.
                if (baseUrl is not null && session is not null)
                {
                    using var sessionLock = await RecoveryService.LockSessionAsync(
                        baseUrl, session, ct);
                    DeleteJournal(journalPath, owned.References);
                }
                else
                    DeleteJournal(journalPath);
            }
            else
                foreach (var file in set.Files) TryDelete(file);
            deleted += before.Count(file => !File.Exists(file));
            // Recomputed from disk rather than subtracted, since a set may be only partly deleted.
            total = Directory.EnumerateFiles(directory)
                .Where(file => Counted(Path.GetFileName(file))).Sum(SizeOf);
        }
        if (total > budget)
            CrashLog.Note($"уборка: каталог восстановления {total / 1048576L} МиБ сверх бюджета — остальное пишется сейчас или в окне продолжения");
        return deleted;
    }

    /// <summary>
    /// True only when the journal and every one of its companions satisfy old.
    /// </summary>
    private static bool Stale(string directory, string name, Func<string, bool> old)
        => Directory.EnumerateFiles(directory, name + ".*")
            .Where(file => IsCompanionOf(name, Path.GetFileName(file)))
            .Append(Path.Combine(directory, name)).All(old);

    /// <summary>
    /// An I/O or access failure during the age check counts as not old, so files that cannot be
    /// checked are kept.
    /// </summary>
    private static bool SafeOld(string path, Func<string, bool> old)
    {
        try { return old(path); }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Walks breadth-first from the given unconfirmed names back through each file's previous link
    /// and returns file names, not paths. Revisited names are skipped, so a cycle ends: if A's
    /// first record names B and B names A, the result is {A, B}. The walk also stops once MaxChain
    /// names are found.
    /// </summary>
    internal static HashSet<string> ChainOf(string directory, IEnumerable<string> names)
    {
        var found = new HashSet<string>(StringComparer.Ordinal);
        var queue = new Queue<string>(names.Where(IsUnconfirmedFile));
        while (queue.Count > 0 && found.Count < MaxChain)
        {
            var file = queue.Dequeue();
            if (!found.Add(file)) continue;
            var previous = PreviousOf(Path.Combine(directory, file));
            if (previous is not null && IsUnconfirmedFile(previous))
                queue.Enqueue(previous);
        }
        return found;
    }

    /// <summary>
    /// Takes the string at unconfirmed.previous in the first committed record. A missing file,
    /// unreadable data or a non-string value gives null, which ends the chain there.
    /// </summary>
    private static string? PreviousOf(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            string? previous = null;
            var first = true;
            LandingInputWriter.VisitCommitted(path, item =>
            {
                // Ссылка на предыдущий файл — только в первой записи.
                if (!first) return;
                first = false;
                if (item.TryGetProperty("unconfirmed", out var unconfirmed)
                    && unconfirmed.TryGetProperty("previous", out var value)
                    && value.ValueKind == JsonValueKind.String)
                    previous = value.GetString();
            });
            return previous;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException
            or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A failed attribute read counts as a link, so callers refuse to work in that directory.
    /// </summary>
    private static bool IsLink(string directory)
    {
        try { return (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0; }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return true; }
    }
}
