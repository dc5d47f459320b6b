/*
 * Tests of the durable stores behind syncing: the change inbox that records received pages before
 * they are applied, the namespace index with its rebase, transfer admission, the background retry
 * queue, and preservation of local copies. Stores are disposed and reopened on the same folder to
 * check what survives. Each test uses a fresh folder.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using Xunit;

namespace CylaVel.Tests;

public class StoreTests
{
    const string Origin = "http://127.0.0.1:5080/";
    static readonly string Sha = new('a', 64);

    /// <summary>
    /// An event with id, revision and an entry JSON holding the path and a fixed hash.
    /// </summary>
    static OrderedChange File(long id, long revision, string path) =>
        new(id, revision, "file", JsonSerializer.SerializeToElement(new { path, revision, size = 1, sha256 = Sha }));

    /// <summary>
    /// The page cursor is the last event's cursor, or Beginning for an empty page.
    /// </summary>
    static ChangePage Page(long through, bool more, params OrderedChange[] events) =>
        new(through, more, events.Length == 0 ? ChangeCursor.Beginning : events[^1].Cursor, events);

    [Fact]
    public async Task InboxKeepsPageOrderAcrossReloadAndRefusesABrokenCursor()
    {
        var folder = TestEnvironment.NewFolder();
        // Received with a limit of 1. The first page has more set, so after it Through is 3 while
        // the range is still open.
        var pages = new Queue<ChangePage>([Page(3, true, File(1, 2, "a")), Page(3, false, File(2, 3, "b"))]);
        using (var inbox = new DurableChangeInbox(folder, "device", Origin))
        {
            await inbox.ReceiveAsync((_, _, _, _) => Task.FromResult(pages.Dequeue()), 1, default);
            Assert.Equal(3L, inbox.Through);
            // The second fetch must be asked from (2, 1), the revision and id of the first page's
            // event, and must carry through 3.
            await inbox.ReceiveAsync((cursor, through, _, _) =>
            {
                Assert.Equal((new ChangeCursor(2, 1), 3L), (cursor, through!.Value));
                return Task.FromResult(pages.Dequeue());
            }, 1, default);
        }
        // After reopening, the cursor is (3, 2) from the final page and CompletedThrough is 3.
        // Through is null because the last page had more cleared.
        using (var inbox = new DurableChangeInbox(folder, "device", Origin))
        {
            Assert.Equal((new ChangeCursor(3, 2), 3L, (long?)null), (inbox.Cursor, inbox.CompletedThrough, inbox.Through));
            var applied = new List<string>();
            // Pages still pending after the reopen are applied in the order they were received, a
            // then b, and nothing stays pending.
            await inbox.ApplyPendingAsync((page, _) => { applied.Add(page.Events[0].Path); return Task.FromResult(true); }, default);
            Assert.Equal(new[] { "a", "b" }, applied);
            Assert.False(inbox.HasPending);
            // A page that does not follow the received cursor is refused and nothing is recorded.
            await Assert.ThrowsAsync<InvalidDataException>(() => inbox.ReceiveAsync((_, _, _, _) => Task.FromResult(Page(5, false, File(1, 3, "c"))), 10, default));
            Assert.Equal(new ChangeCursor(3, 2), inbox.Cursor);
        }
        // The folder is bound to the device that created it, so opening it for another device
        // fails.
        Assert.Throws<InvalidDataException>(() => new DurableChangeInbox(folder, "other-device", Origin));
    }

    [Fact]
    public void NamespaceIndexAppliesAPageAndARebaseAndReadsThemBack()
    {
        var folder = TestEnvironment.NewFolder();
        using (var index = new DurableNamespaceIndex(folder, "device", Origin))
        {
            // Live entries come back sorted by path, so keep.txt comes before old.txt. Marking the
            // pending rows as materialized clears HasPending.
            index.Apply(Page(2, false, File(1, 1, "old.txt"), File(2, 2, "keep.txt")), 10);
            Assert.Equal(new[] { "keep.txt", "old.txt" }, index.LiveEntries().Select(e => e.Path));
            index.Materialized(index.Pending());
            Assert.False(index.HasPending);

            // The rebase resumes at (5, 6). After CommitRebase the index cursor equals that resume
            // cursor and CompletedThrough is 5.
            var plan = new NamespaceRebasePlan(Guid.NewGuid().ToString("D"), 5, 1, new ChangeCursor(3, 3), new ChangeCursor(5, 6), DateTimeOffset.UtcNow.AddMinutes(5));
            Assert.Equal(0, index.PrepareRebase(plan));
            var entry = JsonSerializer.SerializeToElement(new { path = "keep.txt", revision = 2, size = 1, sha256 = Sha });
            // A staged page with one entry returns 1, and the rebase then counts as complete for
            // the plan's cursor and through values.
            Assert.Equal(1, index.StageRebasePage(new NamespaceRebasePage(plan, 1, false, [new NamespaceRebaseEntry(1, "file", entry)]), 10));
            Assert.True(index.HasCompleteRebaseFor(plan.ResumeCursor, plan.Through));
            index.CommitRebase(plan.ResumeCursor, plan.Through);
            Assert.Equal((plan.ResumeCursor, 5L), (index.Cursor, index.CompletedThrough));
        }
        using (var index = new DurableNamespaceIndex(folder, "device", Origin))
        {
            Assert.Equal(new[] { "keep.txt" }, index.LiveEntries().Select(e => e.Path));
            // The file missing from the snapshot becomes a pending tombstone; the unchanged one is not re-applied.
            Assert.Equal(new[] { ("old.txt", "tombstone") }, index.Pending().Select(e => (e.Path, e.Type)));
        }
    }

    [Fact]
    public async Task AdmissionHoldsASecondTransferOfTheSamePathAndPausesBackgroundWork()
    {
        // The first admission holds docs/a.txt. A download of "docs", a parent of that path, must
        // wait, while the unrelated pictures/b.png enters at once.
        var admission = new TransferAdmission();
        var first = await admission.EnterAsync(TransferWorkKind.SmallUpload, ["docs/a.txt"], default);
        var second = admission.EnterAsync(TransferWorkKind.Download, ["docs"], default);
        await Task.Delay(300);
        Assert.False(second.IsCompleted);
        var other = await admission.EnterAsync(TransferWorkKind.Download, ["pictures/b.png"], default);
        first.Dispose();
        (await second).Dispose();
        // Pause holds new background entries, yet an open-file read still enters and leaves.
        // IsDrained turns true only when the last admitted transfer, other, is released. Resume
        // then lets the held entry through with its kind.
        admission.Pause();
        var held = admission.EnterAsync(TransferWorkKind.SmallUpload, ["c.txt"], default);
        (await admission.EnterOpenFileReadAsync("d.txt", default)).Dispose();
        await Task.Delay(300);
        Assert.False(held.IsCompleted);
        Assert.False(admission.IsDrained);
        other.Dispose();
        Assert.True(admission.IsDrained);
        admission.Resume();
        Assert.Equal(TransferWorkKind.SmallUpload, (await held).Kind);
    }

    [Fact]
    public async Task TheRetryQueueReleasesOnlyTheAdmissionsItHoldsWhenCancelled()
    {
        using var cancel = new CancellationTokenSource();
        // The first job keeps the queue busy until finish completes, so the second job is still
        // waiting when the token is cancelled.
        var queue = new BackgroundRetryQueue(1, cancel.Token);
        var running = new TaskCompletionSource<bool>();
        var finish = new TaskCompletionSource<TimeSpan?>();
        _ = queue.Enqueue(() => { running.TrySetResult(true); return finish.Task; });
        await running.Task;
        int admitted = 0, released = 0;
        // The second job's admit and release delegates each count their calls. Cancelling while
        // the job only waits must leave both counts at 0.
        var waiting = queue.Enqueue(() => Task.FromResult<TimeSpan?>(null),
            () => { Interlocked.Increment(ref admitted); return Task.CompletedTask; }, () => Interlocked.Increment(ref released));
        cancel.Cancel();
        await queue.Completion;
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting);
        Assert.Equal((0, 0), (admitted, released));
        // Completing finish lets the first job return after the assertions.
        finish.SetResult(null);
    }

    [Fact]
    public void PreservationKeepsACopyAndRefusesARedirectedPath()
    {
        var root = TestEnvironment.NewFolder();
        var cache = Path.Combine(root, "content");
        Directory.CreateDirectory(Path.Combine(cache, "docs"));
        System.IO.File.WriteAllText(Path.Combine(cache, "docs", "a.txt"), "local edit");
        // RecoveryPath is null until a copy exists.
        using var store = new LocalPreservationStore(cache, Path.Combine(root, "preserved-local"), "device", Origin);
        Assert.Null(store.RecoveryPath);
        // Preserving moves the file out of the cache into a copy that keeps its text, relative
        // path and revision 7.
        store.Preserve("docs/a.txt", 7, "remote_delete");
        Assert.False(System.IO.File.Exists(Path.Combine(cache, "docs", "a.txt")));
        var copy = Assert.Single(store.Copies());
        Assert.Equal(("docs/a.txt", 7L, "local edit"), (copy.RelativePath, copy.Revision, System.IO.File.ReadAllText(copy.Path)));
        // The lookup ignores case, so "DOCS/A.TXT" resolves to the preserved copy.
        Assert.Equal(copy.Path, store.CachePath("DOCS/A.TXT"));
        Assert.NotNull(store.RecoveryPath);

        var elsewhere = TestEnvironment.NewFolder();
        var link = Path.Combine(cache, "linked");
        // ln -s makes a link inside the cache pointing to an outside folder. Both the direct check
        // and a preserve through that link must throw IOException.
        Assert.Equal(0, System.Diagnostics.Process.Start("ln", $"-s \"{elsewhere}\" \"{link}\"").WaitForExitAndCode());
        Assert.Throws<IOException>(() => LocalPreservationStore.CheckOwnedPath(link));
        Assert.Throws<IOException>(() => store.Preserve("linked/file.txt", 1, "remote_delete"));
    }
}

internal static class ProcessExtensions
{
    /// <summary>
    /// Blocks until the process ends and returns its exit code, so the link step can assert a zero
    /// exit.
    /// </summary>
    public static int WaitForExitAndCode(this System.Diagnostics.Process process) { process.WaitForExit(); return process.ExitCode; }
}
