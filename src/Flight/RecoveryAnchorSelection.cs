/*
 * Picks at most one recovery pairing between stored anchors and durable WAL descriptors. Both
 * sides must pass the same identity checks and agree on server, owner, session, start time, free
 * flag, booking and simulator. Select compares every usable anchor with every usable WAL: a second
 * agreeing pair makes the result Ambiguous, and no pair makes it None. ValidIdentity must succeed
 * on both records before Matches runs, because SameId parses ids with no fallback.
 */
#nullable enable
using System;
using System.Collections.Generic;

namespace ValdaTec.Flight;

/// <summary>
/// Unattended startup recovery discovery: choose the app-owned checkpoint row
/// ONLY through one complete immutable batch tuple and its durable WAL.
/// </summary>
internal static class RecoveryAnchorSelection
{
    /// <summary>
    /// Ambiguous carries no anchor or WAL, so callers receive a pair only with Unique.
    /// </summary>
    internal enum SelectionStatus { None, Unique, Ambiguous }

    /// <summary>
    /// Durable in-progress WAL facts needed by the pure selector.
    /// </summary>
    internal sealed record DurableWalDescriptor(
        string ServerUrl,
        string OwnerId,
        string SessionId,
        DateTime StartedAtUtc,
        string? BookingId,
        bool IsFree,
        string Simulator,
        bool Terminal,
        bool Valid);

    /// <summary>Outcome of the selection: the status and, when unique, the matched pair.</summary>
    internal sealed record Selection(
        SelectionStatus Status,
        RecoveryAnchorStore.Anchor? Anchor = null,
        DurableWalDescriptor? Wal = null);

    /// <summary>Select the ONLY complete anchor–WAL tuple (all 7 immutable components).</summary>
    internal static Selection Select(
        IReadOnlyList<RecoveryAnchorStore.Anchor> anchors,
        IReadOnlyList<DurableWalDescriptor> wals)
    {
        ArgumentNullException.ThrowIfNull(anchors);
        ArgumentNullException.ThrowIfNull(wals);

        RecoveryAnchorStore.Anchor? matchedAnchor = null;
        DurableWalDescriptor? matchedWal = null;

        foreach (var anchor in anchors)
        {
            // Null anchors or ones with malformed identity are skipped rather than failing the
            // call, so one bad row does not block the others.
            if (anchor is null || !ValidIdentity(
                anchor.ServerUrl,
                anchor.OwnerId,
                anchor.SessionId,
                anchor.StartedAtUtc,
                anchor.BookingId,
                anchor.IsFree,
                anchor.Simulator))
            {
                continue;
            }
            foreach (var wal in wals)
            {
                // Invalid or terminal WAL entries never count as matches, even when every identity
                // field agrees.
                if (wal is null || !wal.Valid || wal.Terminal) continue;
                if (!ValidIdentity(
                    wal.ServerUrl,
                    wal.OwnerId,
                    wal.SessionId,
                    wal.StartedAtUtc,
                    wal.BookingId,
                    wal.IsFree,
                    wal.Simulator)
                    || !Matches(anchor, wal))
                {
                    continue;
                }
                // A second hit returns at once, whether it is another WAL for the same anchor or
                // the same WAL for another anchor.
                if (matchedWal is not null)
                    return new Selection(SelectionStatus.Ambiguous);
                matchedAnchor = anchor;
                matchedWal = wal;
            }
        }

        return matchedWal is null
            ? new Selection(SelectionStatus.None)
            : new Selection(SelectionStatus.Unique, matchedAnchor, matchedWal);
    }

    private static bool ValidIdentity(
        string? serverUrl,
        string? ownerId,
        string? sessionId,
        DateTime startedAtUtc,
        string? bookingId,
        bool isFree,
        string? simulator)
    {
        // isFree must be true exactly when there is no booking id, so a free session with a
        // booking, or a booked one without, is rejected.
        return !string.IsNullOrWhiteSpace(serverUrl)
            && !string.IsNullOrWhiteSpace(simulator)
            && startedAtUtc.Kind == DateTimeKind.Utc
            && isFree == (bookingId is null)
            && ValidId(ownerId)
            && ValidId(sessionId)
            && (bookingId is null || ValidId(bookingId));
    }

    private static bool ValidId(string? value)
    {
        // "D" requires the hyphenated 8-4-4-4-12 form, so braces, missing hyphens and the all-zero
        // GUID all fail.
        return Guid.TryParseExact(value, "D", out var parsed) && parsed != Guid.Empty;
    }

    private static bool SameId(string a, string b)
    {
        // Ids compare as parsed GUIDs, so upper- and lowercase spellings of the same hex are
        // equal. ParseExact throws on bad input, which ValidIdentity rules out beforehand.
        return Guid.ParseExact(a, "D") == Guid.ParseExact(b, "D");
    }

    private static bool Matches(
        RecoveryAnchorStore.Anchor anchor,
        DurableWalDescriptor wal)
    {
        // Server URL and simulator compare ordinally, so case matters. Start times compare by
        // ticks, and both are already UTC-kind.
        return string.Equals(anchor.ServerUrl, wal.ServerUrl, StringComparison.Ordinal)
            && SameId(anchor.OwnerId, wal.OwnerId)
            && SameId(anchor.SessionId, wal.SessionId)
            && anchor.StartedAtUtc.Ticks == wal.StartedAtUtc.Ticks
            && anchor.IsFree == wal.IsFree
            && (anchor.BookingId is null
                ? wal.BookingId is null
                : wal.BookingId is not null && SameId(anchor.BookingId, wal.BookingId))
            && string.Equals(anchor.Simulator, wal.Simulator, StringComparison.Ordinal);
    }
}
