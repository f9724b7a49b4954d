/*
 * Runs FolderSizeScanController on real folders from TempFolder: whole-tree totals and its two
 * callbacks, holding scans outside a focused folder, pause and resume, cancelling a running scan,
 * and dropping cached nodes by path prefix. Background scans are awaited through events,
 * WaitForCompletion or SpinUntil, each bounded by Timeout. The last two tests check ScanTotals and
 * FolderScanNode subtraction without touching the disk.
 */
using System.Collections.Concurrent;

namespace FSFreeSize.Tests;

public sealed class FolderSizeScanControllerTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    [Fact]
    public void RootFolderScanAddsUpTheWholeTreeAndReportsItsFolders()
    {
        using var temp = new TempFolder();
        // The files get different write times, with the newest on b.bin, so the totals must keep
        // the latest time across the whole tree.
        var latest = new DateTime(2024, 5, 6, 7, 8, 9);
        temp.WriteFile("root/a.bin", 100, latest.AddDays(-1));
        temp.WriteFile("root/sub1/b.bin", 200, latest);
        temp.WriteFile("root/sub2/deep/c.bin", 300, latest.AddDays(-2));
        // Callbacks come from scan threads, hence the concurrent queues; finished is set when the
        // active state turns false.
        var activeStates = new ConcurrentQueue<bool>();
        var directoryCounts = new ConcurrentQueue<long>();
        using var finished = new ManualResetEventSlim();
        var controller = new FolderSizeScanController(
            directoryCounts.Enqueue,
            hasActiveScans =>
            {
                activeStates.Enqueue(hasActiveScans);
                if (!hasActiveScans) finished.Set();
            });

        // As the window opens a drive: a view model for each root folder, each on its own thread.
        var folder = FolderViewModel.FromDirectory(new DirectoryInfo(Path.Combine(temp.Path, "root")), 10_000, controller);
        folder.StartSizeCalculation(ownThread: true);

        Assert.True(finished.Wait(Timeout));
        Assert.True(folder.IsCalculationComplete);
        // 600 is 100 + 200 + 300 bytes, and the two 3s match the three files and the three folders
        // below root: sub1, sub2 and sub2/deep.
        Assert.Equal(new ScanTotals(600, 3, 3, latest), folder.CurrentTotals);
        Assert.Equal([true, false], activeStates);
        // The root and the three folders found below it.
        Assert.Equal(4, directoryCounts.Last());
        Assert.False(controller.HasActiveScans);
    }

    [Fact]
    public void ScanOutsideTheFocusedFolderWaitsUntilTheFocusIsDone()
    {
        using var temp = new TempFolder();
        temp.WriteFile("focus/a.bin", 10, DateTime.Now);
        temp.WriteFile("other/b.bin", 20, DateTime.Now);
        var controller = new FolderSizeScanController();
        var focus = controller.GetOrAddDirectory(Path.Combine(temp.Path, "focus"));
        var other = controller.GetOrAddDirectory(Path.Combine(temp.Path, "other"));
        try
        {
            controller.FocusExpandedFolder(focus);
            // The sleep gives a worker time to start other, yet it must stay unstarted while the
            // focused folder is unfinished.
            controller.QueueScan(other);
            Thread.Sleep(500);
            Assert.False(other.IsScanStarted);

            controller.QueueScan(focus);
            // Queuing the focused folder lets it run and then releases other; once other is done,
            // focus is expected to be complete too.
            other.WaitForCompletion(new CancellationTokenSource(Timeout).Token);
            Assert.True(focus.IsComplete);
            Assert.Equal(20, other.GetTotals().Bytes);
        }
        finally
        {
            // Cancel in finally stops scan threads even when an assertion throws, before the using
            // declaration deletes the folders.
            controller.Cancel();
        }
    }

    [Fact]
    public void PauseHoldsQueuedScansUntilResume()
    {
        using var temp = new TempFolder();
        temp.WriteFile("folder/a.bin", 10, DateTime.Now);
        var controller = new FolderSizeScanController();
        var node = controller.GetOrAddDirectory(Path.Combine(temp.Path, "folder"));
        try
        {
            controller.Pause();
            // Queued while paused, the node stays incomplete through the sleep; Resume alone, with
            // no second QueueScan, must then release it.
            controller.QueueScan(node);
            Thread.Sleep(500);
            Assert.False(node.IsComplete);
            Assert.True(controller.IsPaused);

            controller.Resume();
            node.WaitForCompletion(new CancellationTokenSource(Timeout).Token);
            Assert.Equal(10, node.GetTotals().Bytes);
        }
        finally
        {
            controller.Cancel();
        }
    }

    [Fact]
    public void CancelEndsARunningScanWithoutCompletingIt()
    {
        using var temp = new TempFolder();
        temp.WriteFile("folder/a.bin", 10, DateTime.Now);
        using var ended = new ManualResetEventSlim();
        var controller = new FolderSizeScanController(null, hasActiveScans =>
        {
            if (!hasActiveScans) ended.Set();
        });
        var node = controller.GetOrAddDirectory(Path.Combine(temp.Path, "folder"));
        controller.Pause();
        // The scan is paused and then started directly, and the test waits only for it to start,
        // so Cancel meets a scan that has begun but must not count as finished.
        controller.StartScanThread(node);
        Assert.True(SpinWait.SpinUntil(() => node.IsScanStarted, Timeout));

        controller.Cancel();

        Assert.True(ended.Wait(Timeout));
        Assert.False(node.IsComplete);
    }

    [Fact]
    public void ForgetDirectoryTreeDropsTheSubtreeButNotASiblingWithTheSamePrefix()
    {
        using var temp = new TempFolder();
        var controller = new FolderSizeScanController();
        string folder = Path.Combine(temp.Path, "data");
        var folderNode = controller.GetOrAddDirectory(folder);
        var childNode = controller.GetOrAddDirectory(Path.Combine(folder, "child"));
        var siblingNode = controller.GetOrAddDirectory(folder + "2");

        // The prefix ends with a separator: the folder and its child are dropped, while data2,
        // which only shares the start of the name, stays.
        controller.ForgetDirectoryTree(folder + Path.DirectorySeparatorChar);

        // A forgotten path gets a fresh node and a kept one the same node, so NotSame and Same
        // show which entries survived.
        Assert.NotSame(folderNode, controller.GetOrAddDirectory(folder));
        Assert.NotSame(childNode, controller.GetOrAddDirectory(Path.Combine(folder, "child")));
        Assert.Same(siblingNode, controller.GetOrAddDirectory(folder + "2"));
    }

    [Fact]
    public void SubtractingNeverGoesBelowZeroAndKeepsTheLatestWriteTime()
    {
        var time = new DateTime(2024, 1, 2);
        var totals = new ScanTotals(100, 2, 1, time);

        // Each count floors at zero on its own (100 - 150, 2 - 3 and 1 - 4 all give 0), and a null
        // write time leaves the original time in place.
        Assert.Equal(new ScanTotals(0, 0, 0, time), totals.Subtract(new ScanTotals(150, 3, 4, null)));
        // Partial subtraction: 100 - 40 = 60, 2 - 1 = 1, 1 - 0 = 1.
        Assert.Equal(new ScanTotals(60, 1, 1, time), totals.Subtract(new ScanTotals(40, 1, 0, null)));
    }

    [Fact]
    public void NodeRefusesSubtractionUntilCompleteAndAfterFailure()
    {
        var node = new FolderScanNode("/data", "data");
        node.SetProgress(new ScanTotals(100, 2, 0, null));
        // Progress is not final, so the subtraction is refused and the 100 bytes stay; after
        // SetComplete the same call gives 100 - 10 = 90.
        Assert.False(node.TrySubtract(new ScanTotals(10, 1, 0, null)));
        Assert.Equal(100, node.GetTotals().Bytes);

        node.SetComplete(new ScanTotals(100, 2, 0, null));
        Assert.True(node.TrySubtract(new ScanTotals(10, 1, 0, null)));
        Assert.Equal(90, node.GetTotals().Bytes);

        var failed = new FolderScanNode("/other", "other");
        failed.SetFailed();
        Assert.False(failed.TrySubtract(new ScanTotals(10, 1, 0, null)));
    }
}
