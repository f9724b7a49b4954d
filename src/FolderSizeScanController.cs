/*
 * Computes folder sizes on background threads while a folder tree is browsed. Each folder maps to
 * one shared FolderScanNode keyed by its normalized path, so one thread claims a folder and the
 * others wait for its totals. A scan runs either on its own thread or from a focus queue or
 * background queue served by worker threads. The focus is the most recently expanded folder that
 * is not yet complete. At each checkpoint a scan checks for cancellation, waits while paused, and
 * parks if it lies outside the focus or a foreground load is open. An active-scan count drives the
 * start and stop notifications.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;

namespace FSFreeSize;

public sealed class FolderSizeScanController
{
    /// <summary>
    /// Skipping reparse points keeps links and junctions from being followed or counted twice.
    /// Inaccessible entries are skipped instead of throwing. Recursion is done by hand so that each
    /// child folder gets its own node.
    /// </summary>
    private static readonly EnumerationOptions ScanEnumerationOptions = new()
    {
        AttributesToSkip = FileAttributes.ReparsePoint,
        IgnoreInaccessible = true,
        RecurseSubdirectories = false,
        ReturnSpecialDirectories = false
    };

    /// <summary>
    /// QueueWorkerCount bounds the number of unparked workers. MaxWorkerThreads caps all worker
    /// threads, parked ones included, because parking a worker can start a replacement.
    /// </summary>
    private const int QueueWorkerCount = 4;
    private const int MaxWorkerThreads = 32;
    private const int ParkedRecheckMilliseconds = 250;
    private const long ProgressIntervalMilliseconds = 1000;
    private const long DirectoryCountReportIntervalMilliseconds = 1000;

    /// <summary>
    /// True only on threads running RunQueueWorker, so Park knows whether to count itself among the
    /// parked workers. Dedicated scan threads leave it false.
    /// </summary>
    [ThreadStatic]
    private static bool t_isQueueWorker;

    private readonly CancellationTokenSource _cancellationTokenSource = new();
    private readonly ManualResetEventSlim _pauseGate = new(initialState: true);
    /// <summary>
    /// Normalized path to node, shared by every scanning thread. It is how a folder reached by two
    /// scans resolves to a single node.
    /// </summary>
    private readonly ConcurrentDictionary<string, FolderScanNode> _discoveredDirectories = new(StringComparer.OrdinalIgnoreCase);
    private readonly Action<long>? _directoryCountChanged;
    private readonly Action<bool>? _activeScanStateChanged;
    private readonly object _scheduleLock = new();
    private readonly object _parkLock = new();
    /// <summary>
    /// Stack of expanded folders in expansion order; its last entry that is not complete becomes
    /// the focus.
    /// </summary>
    private readonly List<FolderScanNode> _expandedFolders = [];
    private long _queueSequence;
    private int _workerThreads;
    private int _parkedWorkers;
    private List<QueuedScan> _focusQueue = [];
    private List<QueuedScan> _backgroundQueue = [];
    /// <summary>
    /// Volatile because MustPark and OnNodeFinished read it without taking the schedule lock.
    /// </summary>
    private volatile FolderScanNode? _focus;
    private volatile int _foregroundLoads;
    private long _directoryCount;
    private long _lastReportedDirectoryCount;
    private long _lastDirectoryCountReportTicks;
    private int _activeScanCount;
    private volatile bool _notificationsEnabled = true;

    public FolderSizeScanController(
        Action<long>? directoryCountChanged = null,
        Action<bool>? activeScanStateChanged = null)
    {
        _directoryCountChanged = directoryCountChanged;
        _activeScanStateChanged = activeScanStateChanged;
    }

    public bool IsPaused { get; private set; }
    public bool HasActiveScans => Volatile.Read(ref _activeScanCount) > 0;

    public FolderScanNode GetOrAddDirectory(string directoryPath, string? displayName = null)
    {
        // The fast path returns an existing node. In a TryAdd race the losing thread returns the
        // winner's node, and only a real add raises the directory count.
        string normalizedPath = NormalizeDirectoryPath(directoryPath);
        if (_discoveredDirectories.TryGetValue(normalizedPath, out FolderScanNode? existing))
        {
            return existing;
        }

        string absolutePath = directoryPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var created = new FolderScanNode(
            absolutePath,
            string.IsNullOrWhiteSpace(displayName) ? Path.GetFileName(absolutePath) : displayName);
        if (!_discoveredDirectories.TryAdd(normalizedPath, created))
        {
            return _discoveredDirectories[normalizedPath];
        }

        Interlocked.Increment(ref _directoryCount);
        ReportDirectoryCount();
        return created;
    }

    public void ForgetDirectoryTree(string directoryPath)
    {
        string root = NormalizeDirectoryPath(directoryPath);
        // The keys are copied with ToList before any removal. The folder and all its descendants
        // go, but a sibling such as C:\Database under root C:\Data stays, since IsWithin needs a
        // separator after the prefix.
        foreach (string key in _discoveredDirectories.Keys
            .Where(path => IsWithin(path, root))
            .ToList())
        {
            if (_discoveredDirectories.TryRemove(key, out _)) Interlocked.Decrement(ref _directoryCount);
        }
    }

    public void StartScanThread(FolderScanNode node)
    {
        // BeginScan runs before the thread starts, and EndScan in finally balances it even on
        // cancellation. If another thread has already claimed the node, RunScan returns at once.
        if (node.IsScanStarted) return;
        BeginScan();
        Thread thread = new(() =>
        {
            try { RunScan(node); }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
            finally { EndScan(); }
        })
        {
            IsBackground = true,
            Name = "FolderSize " + node.Name
        };
        thread.Start();
    }

    public void QueueScan(FolderScanNode node)
    {
        if (node.IsScanStarted) return;
        BeginScan();
        lock (_scheduleLock)
        {
            // The sequence number rises with each queued scan, and RepartitionQueuesLocked uses it
            // to keep submission order.
            var item = new QueuedScan(++_queueSequence, node);
            FolderScanNode? focus = _focus;
            if (focus is not null && IsWithin(node.FullPath, focus.FullPath))
                _focusQueue.Add(item);
            else
                _backgroundQueue.Add(item);
            EnsureWorkersLocked();
            // Wakes one waiting worker for the new item.
            Monitor.Pulse(_scheduleLock);
        }
    }

    public void FocusExpandedFolder(FolderScanNode node)
    {
        lock (_scheduleLock)
        {
            // Removing and then adding moves a re-expanded folder to the top of the stack.
            _expandedFolders.Remove(node);
            _expandedFolders.Add(node);
            UpdateFocusLocked();
        }
    }

    public IDisposable BeginForegroundLoad()
    {
        lock (_scheduleLock)
        {
            // While this count is above zero, workers take no items and running scans park at
            // their next checkpoint.
            _foregroundLoads++;
        }
        return new ForegroundLoadScope(this);
    }

    private void EndForegroundLoad()
    {
        lock (_scheduleLock)
        {
            // When the last load ends, workers are started and woken, and parked scans recheck
            // whether they may go on.
            _foregroundLoads--;
            EnsureWorkersLocked();
            Monitor.PulseAll(_scheduleLock);
        }
        PulseParkedScans();
    }

    private void RunQueueWorker()
    {
        t_isQueueWorker = true;
        try
        {
            while (true)
            {
                FolderScanNode? node;
                lock (_scheduleLock)
                {
                    while (true)
                    {
                        ThrowIfCancellationRequested();
                        // A worker retires once more than four unparked workers exist, which
                        // happens after parked workers resume.
                        if (_workerThreads - _parkedWorkers > QueueWorkerCount)
                        {
                            _workerThreads--;
                            return;
                        }
                        // The timed wait rechecks cancellation and retirement every 250 ms even
                        // when no pulse arrives.
                        if (_foregroundLoads == 0 && TryDequeueLocked(out node)) break;
                        Monitor.Wait(_scheduleLock, ParkedRecheckMilliseconds);
                    }
                }
                // EndScan balances the BeginScan from QueueScan whether the scan ran, was skipped
                // or threw.
                try { WaitIfPaused(); RunScan(node!); }
                finally { EndScan(); }
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
    }

    private bool TryDequeueLocked(out FolderScanNode? node)
    {
        // The focus queue goes first. The background queue is used only when there is no focus, so
        // while a focus exists and its queue is empty, workers wait. Items come from the end,
        // newest first.
        List<QueuedScan>? queue = _focusQueue.Count > 0
            ? _focusQueue
            : (_focus is null ? _backgroundQueue : null);
        if (queue is null || queue.Count == 0)
        {
            node = null;
            return false;
        }
        node = queue[^1].Node;
        queue.RemoveAt(queue.Count - 1);
        return true;
    }

    private void EnsureWorkersLocked()
    {
        // No workers are started while a foreground load is open.
        if (_foregroundLoads > 0) return;
        bool needsWorker = _focusQueue.Count > 0 || (_focus is null && _backgroundQueue.Count > 0);

        // For example, with 4 threads of which 1 is parked, one thread is added; this repeats
        // until 4 are unparked or 32 exist.
        while (needsWorker && _workerThreads - _parkedWorkers < QueueWorkerCount && _workerThreads < MaxWorkerThreads)
        {
            _workerThreads++;
            Thread thread = new(RunQueueWorker)
            {
                IsBackground = true,
                Name = "FolderSize worker"
            };
            thread.Start();
        }
    }

    private void UpdateFocusLocked()
    {
        // Completed folders are popped from the top, so the focus falls back to the most recently
        // expanded folder still scanning, or to none.
        while (_expandedFolders.Count > 0 && _expandedFolders[^1].IsComplete)
        {
            _expandedFolders.RemoveAt(_expandedFolders.Count - 1);
        }

        FolderScanNode? newFocus = _expandedFolders.Count > 0 ? _expandedFolders[^1] : null;
        if (ReferenceEquals(newFocus, _focus)) return;

        _focus = newFocus;
        // After queued items move to match the new focus, workers are started and woken and parked
        // scans recheck MustPark.
        RepartitionQueuesLocked(newFocus);
        EnsureWorkersLocked();
        Monitor.PulseAll(_scheduleLock);
        PulseParkedScans();
    }

    private void RepartitionQueuesLocked(FolderScanNode? focus)
    {
        var focusQueue = new List<QueuedScan>();
        var backgroundQueue = new List<QueuedScan>();

        // Merging in sequence order keeps each queue in submission order. Items already started by
        // another thread are dropped, with EndScan balancing their BeginScan.
        foreach (QueuedScan item in _focusQueue
            .Concat(_backgroundQueue)
            .OrderBy(item => item.Sequence))
        {
            if (item.Node.IsScanStarted)
            {
                EndScan();
                continue;
            }
            if (focus is not null && IsWithin(item.Node.FullPath, focus.FullPath))
                focusQueue.Add(item);
            else
                backgroundQueue.Add(item);
        }
        _focusQueue = focusQueue;
        _backgroundQueue = backgroundQueue;
    }

    private void PulseParkedScans()
    {
        lock (_parkLock)
        {
            Monitor.PulseAll(_parkLock);
        }
    }

    private void Checkpoint(string currentPath)
    {
        ThrowIfCancellationRequested();
        WaitIfPaused();
        // Cancellation is checked first, then the pause gate, then parking.
        if (MustPark(currentPath)) Park(currentPath);
    }

    private bool MustPark(string currentPath)
    {
        // During a foreground load every scan parks; otherwise only a scan whose current path lies
        // outside the focus parks.
        if (_foregroundLoads > 0) return true;
        FolderScanNode? focus = _focus;
        return focus is not null && !IsWithin(currentPath, focus.FullPath);
    }

    private void Park(string currentPath)
    {
        bool isQueueWorker = t_isQueueWorker;
        if (isQueueWorker)
        {
            lock (_scheduleLock)
            {
                // At the thread cap the worker does not park and keeps scanning, since no
                // replacement could be started.
                if (_workerThreads >= MaxWorkerThreads) return;
                // Counting itself parked lets EnsureWorkersLocked start a replacement worker, so
                // work inside the focus continues.
                _parkedWorkers++;
                EnsureWorkersLocked();
            }
        }
        try
        {
            lock (_parkLock)
            {
                while (MustPark(currentPath))
                {
                    // The timed wait rechecks every 250 ms even without a pulse, and cancellation
                    // leaves the loop by throwing.
                    Monitor.Wait(_parkLock, ParkedRecheckMilliseconds);
                    ThrowIfCancellationRequested();
                }
            }
        }
        finally
        {
            if (isQueueWorker)
            {
                lock (_scheduleLock)
                {
                    // Running in finally restores the parked count even when cancellation throws
                    // out of the wait.
                    _parkedWorkers--;
                }
            }
        }
    }

    private void RunScan(FolderScanNode node)
    {
        // TryBeginScan claims the node; if another thread already holds it, there is nothing to do
        // here.
        if (!node.TryBeginScan()) return;
        try
        {
            ScanTotals totals = ScanDirectory(node.FullPath, node, null);
            ThrowIfCancellationRequested();
            CompleteNode(node, totals);
        }
        catch (OperationCanceledException)
        {
            // Cancellation and disposal propagate to the thread loop. Any other failure is logged,
            // marks the node failed and still lets the focus move on.
            throw;
        }
        catch (ObjectDisposedException)
        {
            throw;
        }
        catch (Exception exception)
        {
            CrashLogger.WriteException(exception, "Calculating folder size failed: " + node.FullPath);
            node.SetFailed();
            OnNodeFinished(node);
        }
    }

    private void CompleteNode(FolderScanNode node, ScanTotals totals)
    {
        node.SetComplete(totals);
        OnNodeFinished(node);
    }

    private void OnNodeFinished(FolderScanNode node)
    {
        // Only the focus finishing can change the focus, because UpdateFocusLocked pops completed
        // folders only from the top.
        if (!ReferenceEquals(node, _focus)) return;
        lock (_scheduleLock)
        {
            UpdateFocusLocked();
        }
    }

    private ScanTotals ScanDirectory(
        string directoryPath,
        FolderScanNode node,
        Action<ScanTotals>? reportToParent)
    {
        Checkpoint(directoryPath);
        ScanTotals totals = ScanTotals.Empty;
        long lastReportTicks = Environment.TickCount64;
        // Progress is sent at most once per second per directory level. It flows up through
        // reportToParent, and each level adds its own totals before passing it on.
        void report(ScanTotals current)
        {
            long now = Environment.TickCount64;
            if (now - lastReportTicks < ProgressIntervalMilliseconds) return;
            lastReportTicks = now;
            node.SetProgress(current);
            reportToParent?.Invoke(current);
        }

        try
        {
            var directory = new DirectoryInfo(directoryPath);
            foreach (FileInfo file in directory.EnumerateFiles("*", ScanEnumerationOptions))
            {
                Checkpoint(directoryPath);
                totals = totals.AddFile(file.Length, file.LastWriteTime);
                report(totals);
            }

            foreach (DirectoryInfo childDirectory in directory.EnumerateDirectories("*", ScanEnumerationOptions))
            {
                Checkpoint(directoryPath);
                FolderScanNode childNode = GetOrAddDirectory(childDirectory.FullName, childDirectory.Name);
                ScanTotals totalsBeforeChild = totals;
                ScanTotals childTotals;
                // A claimed child is scanned on this thread; otherwise another thread owns it and
                // this one waits for its totals. Partial child totals are added to the totals
                // gathered before the child. For example, 10 MB of files here plus 3 MB scanned so
                // far in the child reports 13 MB.
                if (childNode.TryBeginScan())
                {
                    childTotals = ScanDirectory(
                        childDirectory.FullName,
                        childNode,
                        partial => report(totalsBeforeChild.AddFolder(partial)));
                    CompleteNode(childNode, childTotals);
                }
                else
                {
                    // Waiting on the cancellation token lets Cancel end this wait.
                    childNode.WaitForCompletion(_cancellationTokenSource.Token);
                    childTotals = childNode.GetTotals();
                }
                totals = totals.AddFolder(childTotals);
                report(totals);
            }
        }
        catch (UnauthorizedAccessException) { }
        catch (IOException) { }
        catch (OperationCanceledException) { throw; }
        catch (ObjectDisposedException) { throw; }
        catch (Exception exception)
        {
            CrashLogger.WriteException(exception, "Recursive size enumeration failed: " + directoryPath);
        }

        return totals;
    }

    private void ReportDirectoryCount()
    {
        long now = Environment.TickCount64;
        long previous = Interlocked.Read(ref _lastDirectoryCountReportTicks);
        // Reports at most once per second. CompareExchange lets only one of several racing threads
        // take the slot; the others skip.
        if (now - previous < DirectoryCountReportIntervalMilliseconds
            || Interlocked.CompareExchange(
                ref _lastDirectoryCountReportTicks,
                now,
                previous) != previous)
        {
            return;
        }

        long count = Interlocked.Read(ref _directoryCount);
        // Recording the count lets ReportFinalDirectoryCount skip a repeat notification.
        Interlocked.Exchange(ref _lastReportedDirectoryCount, count);
        NotifyDirectoryCountChanged(count);
    }

    public void ReportFinalDirectoryCount()
    {
        long count = Interlocked.Read(ref _directoryCount);
        // Exchange returns the last reported count, and if it equals the current count nothing is
        // sent.
        if (Interlocked.Exchange(ref _lastReportedDirectoryCount, count) == count) return;
        NotifyDirectoryCountChanged(count);
    }

    public void Pause()
    {
        IsPaused = true;
        // Closing the gate blocks each scan in WaitIfPaused at its next checkpoint.
        _pauseGate.Reset();
    }

    public void Resume()
    {
        IsPaused = false;
        _pauseGate.Set();
    }

    public void Cancel()
    {
        _cancellationTokenSource.Cancel();
        // Opening the gate wakes paused scans so that they observe the cancellation.
        _pauseGate.Set();
        lock (_scheduleLock)
        {
            // Queued scans will never run, so EndScan balances the BeginScan made for each.
            foreach (QueuedScan item in _focusQueue.Concat(_backgroundQueue)) EndScan();
            _focusQueue.Clear();
            _backgroundQueue.Clear();
            Monitor.PulseAll(_scheduleLock);
        }
        PulseParkedScans();
    }

    public void SuppressNotifications()
    {
        _notificationsEnabled = false;
    }

    public void BeginScan()
    {
        // Notifies only on the change from zero to one active scan.
        if (Interlocked.Increment(ref _activeScanCount) == 1)
        {
            NotifyActiveScanStateChanged(true);
        }
    }

    public void EndScan()
    {
        // On reaching zero or below, the count is clamped to zero so that the next BeginScan sees
        // the change from zero to one. The final count is sent before the inactive notice.
        if (Interlocked.Decrement(ref _activeScanCount) <= 0)
        {
            Interlocked.Exchange(ref _activeScanCount, 0);
            ReportFinalDirectoryCount();
            NotifyActiveScanStateChanged(false);
        }
    }

    public void ThrowIfCancellationRequested() => _cancellationTokenSource.Token.ThrowIfCancellationRequested();
    public void WaitIfPaused() => _pauseGate.Wait(_cancellationTokenSource.Token);

    private void NotifyDirectoryCountChanged(long count)
    {
        if (!_notificationsEnabled) return;
        _directoryCountChanged?.Invoke(count);
    }

    private void NotifyActiveScanStateChanged(bool hasActiveScans)
    {
        if (!_notificationsEnabled) return;
        _activeScanStateChanged?.Invoke(hasActiveScans);
    }

    private static bool IsWithin(string path, string folder)
    {
        // For example, C:\Data\Logs is within C:\Data, while C:\Database is not.
        return path.StartsWith(folder, StringComparison.OrdinalIgnoreCase)
            && (path.Length == folder.Length
                || path[folder.Length] == Path.DirectorySeparatorChar
                || path[folder.Length] == Path.AltDirectorySeparatorChar);
    }

    private static string NormalizeDirectoryPath(string directoryPath)
    {
        try
        {
            // GetFullPath resolves relative parts and trailing separators are trimmed, so C:\Data\
            // and C:\data give one key under the case-insensitive comparer. If GetFullPath throws,
            // the trimmed input is used instead.
            return Path.GetFullPath(directoryPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch
        {
            return directoryPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }

    private readonly record struct QueuedScan(long Sequence, FolderScanNode Node);

    private sealed class ForegroundLoadScope : IDisposable
    {
        private readonly FolderSizeScanController _owner;
        private int _disposed;

        public ForegroundLoadScope(FolderSizeScanController controller)
        {
            _owner = controller;
        }

        public void Dispose()
        {
            // The Exchange makes Dispose idempotent, so the load count drops only once.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _owner.EndForegroundLoad();
            }
        }
    }
}
