using ValdaTec.Api;
using ValdaTec.Flight;

namespace ValdaTec.Tests;

/// <summary>The crash-safe journal, its landing input files, anchors and the track upload,
/// against a temporary folder and the backend stand-in.</summary>
public class RecoveryTests
{
    const string MoscowToPulkovo = "6f1c2a10-3b4d-4e5f-8a9b-0c1d2e3f4a51";

    static async Task<(ApiClient Api, SessionStateDto State)> StartFlightAsync(StandIn server)
    {
        var api = new ApiClient();
        api.Configure(server.BaseUrl, server.NewKey());
        var session = await api.StartSessionAsync(new StartBookedReq { BookingId = MoscowToPulkovo });
        return (api, await api.GetSessionStateAsync(session.Id));
    }

    [Fact]
    public async Task TornJournalIsReadBackAndRecoveryDeliversTheTailAndFilesTheReport()
    {
        await using var server = await StandIn.StartAsync();
        var (api, state) = await StartFlightAsync(server);
        var owner = (await api.GetMeAsync()).UserId;
        var started = state.StartedAt!.Value;
        var dir = Directory.CreateTempSubdirectory("recovery-").FullName;
        var path = Path.Combine(dir, RecoveryJournal.FileName(state.Id, started));
        using (var journal = RecoveryJournal.Open(path, state.Id, api.BaseUrl, false, 0, owner))
        {
            // Five points with time i and a latitude that steps by 0.01.
            for (var i = 0; i < 5; i++) journal.Point([i, 55.97 + i / 100.0, 37.41, 630]);
            // The first three pending points are prepared as batch 0 but not sent before the
            // journal is closed.
            journal.Prepare(new TrackBatchDto { Seq = 0, Points = journal.Pending().Points.Take(3).ToList() });
        }
        File.AppendAllText(path, "{\"record\":{\"p\":[5,55.");   // the process died mid-line

        using (var journal = RecoveryJournal.Open(path, state.Id, api.BaseUrl, false, 0, owner))
        {
            Assert.True(journal.RecoveredPartialTail);
            // Reopening keeps the prepared batch 0 of three points and all five pending points;
            // the torn sixth point is not among them.
            Assert.Equal((0, 3, 5), (journal.Prepared!.Seq, journal.Prepared.Points.Count, journal.Pending().Points.Count));
            var landing = LandingInputSegments.Open(path, state.Id, started, "xplane");
            Assert.True(landing.Writer.TryAppend(new { settle = true }));
            var commit = await landing.Writer.CommitAsync();
            await landing.CloseAsync();
            // The report names the landing segment with its committed count and checksum and
            // carries the journal's gap proof.
            journal.Submit(new CompleteDto { FlightTimeMin = 70, LandingRateFpm = -150, LandingGforce = 1.2, Simulator = "xplane" },
                new RecoveryJournal.EvidenceCommit(landing.SegmentName, commit.Count, commit.Checksum,
                    GapAcknowledged: true, JournalGapProof: journal.JournalGapProof));
        }

        // One recovery pass over the folder delivers the journal's five points as batches 0 and 1,
        // completes the session and deletes the journal file.
        await RecoveryService.RunOnceAsync(api, dir);
        var after = await api.GetSessionStateAsync(state.Id);
        Assert.Equal(("COMPLETED", 2, 5), (after.Status, after.NextSeq, after.PointsCount));
        Assert.False(File.Exists(path));
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task UploaderSendsBatchesInSeqOrderHalvesOn413AndRequeuesOnATransientError()
    {
        await using var server = await StandIn.StartAsync();
        var (api, state) = await StartFlightAsync(server);
        var queue = Enumerable.Range(0, 1200).Select(i => new double[] { i, 55.97, 37.41 }).ToList();
        var sent = new List<int>();
        var down = true;
        using var uploader = new TrackUploader(async (id, batch, ct) =>
            {
                if (down) { down = false; throw new HttpRequestException("network down"); }
                var ack = await api.SendTrackAsync(id, batch, ct);
                sent.Add(batch.Seq);
                return ack;
            },
            () => { var p = queue; queue = []; return (p, new List<TrackEventDto>()); },
            (p, _) => queue.InsertRange(0, p));
        uploader.Start(state.Id);
        // Stopped right after starting, so the test drives delivery only through FlushAsync.
        uploader.Stop();

        await uploader.FlushAsync(final: true);
        // The network error leaves the points undelivered and puts all 1200 back in the queue.
        Assert.True(uploader.Undelivered);
        Assert.Equal(1200, queue.Count);

        await uploader.FlushAsync(final: true);   // 1200 and 900 points are refused with 413, 450 pass
        // Only accepted batches reach sent, and their Seq values run 0, 1, 2 without gaps.
        Assert.Equal([0, 1, 2], sent);
        Assert.Empty(queue);
        var after = await api.GetSessionStateAsync(state.Id);
        Assert.Equal((3, 1200), (after.NextSeq, after.PointsCount));
    }

    [Fact]
    public void AnchorWithAWrongMacReadsUntrusted()
    {
        var dir = Directory.CreateTempSubdirectory("anchors-").FullName;
        var store = new RecoveryAnchorStore(dir);
        // Two different 32-byte keys: the bytes 1 to 32 and the same bytes reversed.
        byte[] key = [.. Enumerable.Range(1, 32).Select(i => (byte)i)], otherKey = [.. key.Reverse()];
        var anchor = new RecoveryAnchorStore.Anchor(1, "http://127.0.0.1:5080/api/v1", Guid.NewGuid().ToString("D"),
            Guid.NewGuid().ToString("D"), DateTime.UtcNow, null, true, "xplane");
        var file = store.Save(anchor, key);

        // The same key, server URL and owner read Valid; a different key reads Untrusted; a
        // different server URL reads WrongContext.
        Assert.Equal(RecoveryAnchorStore.ReadStatus.Valid, store.Read(file, anchor.ServerUrl, key, anchor.OwnerId).Status);
        Assert.Equal(RecoveryAnchorStore.ReadStatus.Untrusted, store.Read(file, anchor.ServerUrl, otherKey, anchor.OwnerId).Status);
        Assert.Equal(RecoveryAnchorStore.ReadStatus.WrongContext,
            store.Read(file, "http://127.0.0.1:5081/api/v1", key, anchor.OwnerId).Status);
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task LandingInputReadKeepsCommittedInputsAndFlagsATornTailOrABrokenChain()
    {
        var dir = Directory.CreateTempSubdirectory("landing-").FullName;
        var path = Path.Combine(dir, "input.jsonl");
        var writer = new LandingInputWriter(path);
        writer.TryAppend(new { a = 1 });
        writer.TryAppend(new { a = 2 });
        var first = await writer.CommitAsync();
        writer.TryAppend(new { a = 3 });
        await writer.DisposeAsync();
        File.AppendAllText(path, "{\"record\":{\"writ");   // torn after the closing commit

        var seen = new List<int>();
        var read = LandingInputWriter.VisitCommitted(path, input => seen.Add(input.GetProperty("a").GetInt32()));
        // All three inputs count as committed, the torn tail makes the read ambiguous but not
        // corrupt, and the file is still read entirely.
        Assert.Equal((3L, true, false, true), (read.Committed, read.Ambiguous, read.Corrupt, read.Entirely));
        Assert.Equal([1, 2, 3], seen);
        // The identity returned by the first commit is among those read back.
        Assert.Contains(first, read.Identities);

        var text = File.ReadAllText(path);
        // Finds the first character of the first checksum value; 12 is the length of the searched
        // text.
        var checksumAt = text.IndexOf("\"checksum\":\"", StringComparison.Ordinal) + 12;
        // Swaps that one character between 0 and 1, breaking the first commit's checksum.
        File.WriteAllText(path, text[..checksumAt] + (text[checksumAt] == '0' ? '1' : '0') + text[(checksumAt + 1)..]);
        read = LandingInputWriter.VisitCommitted(path, _ => Assert.Fail("nothing is committed before a broken line"));
        // A broken first commit leaves nothing committed, marks the file corrupt and the read as
        // not entire.
        Assert.Equal((0L, true, false), (read.Committed, read.Corrupt, read.Entirely));
        Directory.Delete(dir, true);
    }
}
