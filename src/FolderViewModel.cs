/*
 * Presents one folder as a bindable tree node whose size, counts, last-change time and percentages
 * come from a scan node obtained from the scan controller. Create builds each real node,
 * subscribes it to the scan node's Changed event and applies its current snapshot; later changes
 * are coalesced and applied on the WPF dispatcher. Children start as a single Loading... message
 * item and are replaced by real child nodes the first time the folder is expanded, after which
 * each child queues its own scan. EffectiveDrivePercent carries the largest drive share of a node
 * or any loaded descendant up the parent chain, and removals subtract totals from ancestors.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;

namespace FSFreeSize;

public sealed class FolderViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Lists only immediate subdirectories, includes hidden and system ones because no attributes
    /// are skipped, and passes over entries that cannot be accessed instead of throwing.
    /// </summary>
    private static readonly EnumerationOptions FolderEnumerationOptions = new()
    {
        AttributesToSkip = FileAttributes.None,
        IgnoreInaccessible = true,
        RecurseSubdirectories = false,
        ReturnSpecialDirectories = false
    };

    private string _name = string.Empty;
    private string _sizeText = "Calculating...";
    private string _contentsText = string.Empty;
    private string _folderCountText = string.Empty;
    private string _fileCountText = string.Empty;
    private string _lastChangeTimeText = string.Empty;
    private string _parentPercentText = string.Empty;
    private string _drivePercentText = string.Empty;
    /// <summary>
    /// Holds real child nodes, a single message item (Loading..., Access denied, an I/O message or
    /// Read error), or nothing; it is replaced as a whole when children load.
    /// </summary>
    private ObservableCollection<FolderViewModel> _children = [];
    /// <summary>
    /// Set before child loading awaits, so a second expand during the load returns early; only
    /// RefreshAsync clears it again.
    /// </summary>
    private bool _childrenLoaded;
    /// <summary>
    /// Either 0 or 1, swapped with Interlocked so that a burst of scan-node changes queues at most
    /// one dispatcher update at a time.
    /// </summary>
    private int _stateUpdateQueued;
    private long _sizeBytes;
    private double _drivePercent;
    /// <summary>
    /// Maximum of this node's DrivePercent and that of every loaded descendant, so a parent can
    /// show the largest share found anywhere below it.
    /// </summary>
    private double _effectiveDrivePercent;
    private bool _isCalculating;
    private bool _isExpanded;
    private bool _isSelected;
    private bool _isInSelection;
    private long _folderCount;
    private long _fileCount;
    private DateTime? _latestFileWriteTime;
    private DateTime? _folderWriteTime;
    private FolderViewModel? _parent;
    /// <summary>
    /// Null for message items and placeholders; IsRealFolder and every scan-driven method depend on
    /// it being set.
    /// </summary>
    private FolderScanNode? _scanNode;
    private FolderSizeScanController? _scanController;

    public string Name
    {
        get => _name;
        private set
        {
            if (_name == value)
            {
                return;
            }

            _name = value;
            OnPropertyChanged(nameof(Name));
        }
    }

    public required string FullPath { get; init; }
    public long DriveTotalBytes { get; init; }
    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<FolderViewModel> Children
    {
        get => _children;
        private set
        {
            if (ReferenceEquals(_children, value))
            {
                return;
            }

            _children = value;
            OnPropertyChanged(nameof(Children));
        }
    }

    public string ProtectionText { get; private set; } = string.Empty;
    /// <summary>
    /// Recomputed by walking the parent chain on every read, so the cost grows with nesting depth.
    /// </summary>
    public int Depth => _parent == null ? 0 : _parent.Depth + 1;
    public bool IsRealFolder => _scanNode != null;
    public FolderViewModel? Parent => _parent;
    public bool IsCalculationComplete => _scanNode?.IsComplete ?? false;
    public ScanTotals CurrentTotals => _scanNode?.GetTotals() ?? ScanTotals.Empty;

    public bool IsProtected { get; private set; }

    /// <summary>
    /// The removed amount is built from the child's current totals through AddFolder on an empty
    /// total, then subtracted from this node and its ancestors; the effective share is rebuilt
    /// because the removed child may have held the maximum.
    /// </summary>
    public void RemoveDeletedChild(FolderViewModel child)
    {
        Children.Remove(child);
        ApplyRemoval(ScanTotals.Empty.AddFolder(child.CurrentTotals));
        RecalculateEffectiveDrivePercent();
    }

    public void ApplyRemoval(ScanTotals removed)
    {
        // Stops at the root or at the first node whose scan node is missing or rejects the
        // subtraction, so ancestors above that point keep their totals.
        for (var node = this; node != null && node._scanNode?.TrySubtract(removed) == true; node = node._parent)
        {
            node.ApplyScanNodeState();
            node.RecalculateEffectiveDrivePercent();
        }
    }

    /// <summary>
    /// Rebuilds the value from scratch because RaiseEffectiveDrivePercent can only increase it.
    /// Example: own share 2 with children at 5 and 1 gives 5; after the 5 child is removed it drops
    /// back to 2.
    /// </summary>
    private void RecalculateEffectiveDrivePercent()
    {
        var value = DrivePercent;
        foreach (var child in Children)
        {
            value = Math.Max(value, child.EffectiveDrivePercent);
        }

        EffectiveDrivePercent = value;
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded == value)
            {
                return;
            }

            _isExpanded = value;
            OnPropertyChanged(nameof(IsExpanded));

            // The new value has already been announced, so for a protected folder it is reverted
            // with a second notification and a bound item that tried to open closes again.
            if (value && IsProtected)
            {
                _isExpanded = false;
                OnPropertyChanged(nameof(IsExpanded));
                return;
            }

            if (value)
            {
                // Fire-and-forget: the returned task is discarded, so an exception not handled
                // inside child loading is not observed here.
                _ = OnExpandedAsync();
            }
        }
    }

    public bool IsInSelection
    {
        get => _isInSelection;
        set
        {
            if (_isInSelection == value)
            {
                return;
            }

            _isInSelection = value;
            OnPropertyChanged(nameof(IsInSelection));
        }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value)
            {
                return;
            }

            _isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
        }
    }

    public bool IsCalculating
    {
        get => _isCalculating;
        private set
        {
            if (_isCalculating == value)
            {
                return;
            }

            _isCalculating = value;
            OnPropertyChanged(nameof(IsCalculating));
        }
    }

    public long SizeBytes
    {
        get => _sizeBytes;
        private set
        {
            if (_sizeBytes == value)
            {
                return;
            }

            _sizeBytes = value;
            OnPropertyChanged(nameof(SizeBytes));
            // A size change alters this node's share of its parent and every child's share of this
            // node, so both sides are refreshed.
            UpdateParentPercent();

            foreach (var child in Children)
            {
                child.UpdateParentPercent();
            }
        }
    }

    public string SizeText
    {
        get => _sizeText;
        private set
        {
            if (_sizeText == value)
            {
                return;
            }

            _sizeText = value;
            OnPropertyChanged(nameof(SizeText));
        }
    }

    public string ContentsText
    {
        get => _contentsText;
        private set
        {
            if (_contentsText == value)
            {
                return;
            }

            _contentsText = value;
            OnPropertyChanged(nameof(ContentsText));
        }
    }

    public long FolderCount
    {
        get => _folderCount;
        private set
        {
            if (_folderCount == value)
            {
                return;
            }

            _folderCount = value;
            OnPropertyChanged(nameof(FolderCount));
        }
    }

    public string FolderCountText
    {
        get => _folderCountText;
        private set
        {
            if (_folderCountText == value)
            {
                return;
            }

            _folderCountText = value;
            OnPropertyChanged(nameof(FolderCountText));
        }
    }

    public long FileCount
    {
        get => _fileCount;
        private set
        {
            if (_fileCount == value)
            {
                return;
            }

            _fileCount = value;
            OnPropertyChanged(nameof(FileCount));
        }
    }

    public string FileCountText
    {
        get => _fileCountText;
        private set
        {
            if (_fileCountText == value)
            {
                return;
            }

            _fileCountText = value;
            OnPropertyChanged(nameof(FileCountText));
        }
    }

    public DateTime? LatestFileWriteTime
    {
        get => _latestFileWriteTime;
        private set
        {
            if (_latestFileWriteTime == value)
            {
                return;
            }

            _latestFileWriteTime = value;
            OnPropertyChanged(nameof(LatestFileWriteTime));
            OnPropertyChanged(nameof(LastChangeTime));
        }
    }

    /// <summary>
    /// Falls back to the directory's own write time until the scan reports a latest file write
    /// time.
    /// </summary>
    public DateTime? LastChangeTime => LatestFileWriteTime ?? _folderWriteTime;

    public string LastChangeTimeText
    {
        get => _lastChangeTimeText;
        private set
        {
            if (_lastChangeTimeText == value)
            {
                return;
            }

            _lastChangeTimeText = value;
            OnPropertyChanged(nameof(LastChangeTimeText));
        }
    }

    public double DrivePercent
    {
        get => _drivePercent;
        private set
        {
            // Changes under 0.0001 percentage points are ignored; a real change is also offered to
            // EffectiveDrivePercent, which takes it only if it is larger.
            if (Math.Abs(_drivePercent - value) < 0.0001)
            {
                return;
            }

            _drivePercent = value;
            OnPropertyChanged(nameof(DrivePercent));
            RaiseEffectiveDrivePercent(value);
        }
    }

    public double ParentPercent
    {
        get
        {
            // Top-level nodes measure against the drive total instead of a parent. Example: 250 MB
            // in a 1,000 MB parent gives 25; a base of zero gives 0 instead of dividing by zero.
            var baseBytes = _parent?.SizeBytes ?? DriveTotalBytes;
            return baseBytes > 0
                ? SizeBytes * 100.0 / baseBytes
                : 0;
        }
    }

    public string ParentPercentText
    {
        get => _parentPercentText;
        private set
        {
            if (_parentPercentText == value)
            {
                return;
            }

            _parentPercentText = value;
            OnPropertyChanged(nameof(ParentPercentText));
        }
    }

    public double EffectiveDrivePercent
    {
        get => _effectiveDrivePercent;
        private set
        {
            if (Math.Abs(_effectiveDrivePercent - value) < 0.0001)
            {
                return;
            }

            _effectiveDrivePercent = value;
            OnPropertyChanged(nameof(EffectiveDrivePercent));
            // The parent adopts the value only if it is larger, so increases bubble up to the root
            // while decreases stop here.
            _parent?.RaiseEffectiveDrivePercent(value);
        }
    }

    public string DrivePercentText
    {
        get => _drivePercentText;
        private set
        {
            if (_drivePercentText == value)
            {
                return;
            }

            _drivePercentText = value;
            OnPropertyChanged(nameof(DrivePercentText));
        }
    }

    public static FolderViewModel FromDirectory(
        DirectoryInfo directory,
        long driveTotalBytes,
        FolderSizeScanController scanController)
    {
        // Protected folders get no Loading... item and so never look expandable.
        var hasSubdirectories = !ProtectedFolderClassifier.IsProtected(directory.FullName)
            && MightHaveSubdirectories(directory);

        return Create(
            directory,
            hasSubdirectories,
            driveTotalBytes,
            null,
            scanController);
    }

    private static FolderViewModel Create(
        DirectoryInfo directory,
        bool hasSubdirectories,
        long driveTotalBytes,
        FolderViewModel? parent,
        FolderSizeScanController scanController)
    {
        var protectionText = ProtectedFolderClassifier.GetProtectionText(directory.FullName);
        var model = new FolderViewModel
        {
            Name = directory.Name,
            FullPath = directory.FullName,
            DriveTotalBytes = driveTotalBytes,
            _parent = parent,
            _scanController = scanController,
            _scanNode = scanController.GetOrAddDirectory(directory.FullName, directory.Name),
            _folderWriteTime = directory.LastWriteTime,
            IsProtected = protectionText != null,
            ProtectionText = protectionText ?? string.Empty
        };

        if (hasSubdirectories && !model.IsProtected)
        {
            model.Children.Add(CreateMessageItem("Loading...", string.Empty, model));
        }

        // Subscribing before the first apply means a change raised in between still queues an
        // update instead of being missed.
        model.SubscribeToScanNode();
        model.ApplyScanNodeState();
        return model;
    }

    /// <summary>
    /// Message items have no controller or scan node, so they are not real folders, never
    /// calculate, and override the default Calculating... with an empty size.
    /// </summary>
    private static FolderViewModel CreateMessageItem(string message, string fullPath, FolderViewModel parent)
    {
        return new FolderViewModel
        {
            Name = message,
            FullPath = fullPath,
            DriveTotalBytes = parent.DriveTotalBytes,
            _folderWriteTime = null,
            SizeText = string.Empty,
            _parent = parent
        };
    }

    /// <summary>
    /// Root-level node without path, parent or scan node; it starts calculating with an effective
    /// drive share of 100, and RefreshAsync and StartSizeCalculation return at once for it.
    /// </summary>
    public static FolderViewModel CreateHiddenFoldersPlaceholder(string name)
    {
        return new FolderViewModel
        {
            Name = name,
            FullPath = string.Empty,
            DriveTotalBytes = 0,
            SizeText = "Scanning...",
            DrivePercentText = string.Empty,
            DrivePercent = 0,
            EffectiveDrivePercent = 100,
            IsCalculating = true
        };
    }

    public void UpdatePlaceholderName(string name)
    {
        Name = name;
    }

    /// <summary>
    /// Discards cached scan results for this folder's tree and rescans from zero. A folder that no
    /// longer exists is shown as Missing with its children cleared. Otherwise the old subscription
    /// is removed first so the discarded scan node can no longer update this view, a fresh node is
    /// obtained, values are reset, children fall back to a Loading... item, a scan is queued, and
    /// an expanded node reloads its children at once.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (_scanController == null || string.IsNullOrWhiteSpace(FullPath))
        {
            return;
        }

        if (!Directory.Exists(FullPath))
        {
            SizeText = "Missing";
            ContentsText = string.Empty;
            FolderCountText = string.Empty;
            FileCountText = string.Empty;
            LastChangeTimeText = string.Empty;
            ParentPercentText = string.Empty;
            DrivePercentText = string.Empty;
            Children = [];
            return;
        }

        if (_scanNode != null)
        {
            _scanNode.Changed -= OnScanNodeChanged;
        }

        _scanController.ForgetDirectoryTree(FullPath);
        _scanNode = _scanController.GetOrAddDirectory(FullPath, Name);
        SubscribeToScanNode();

        var directory = new DirectoryInfo(FullPath);
        // LastChangeTime reads this field, which has no notifying setter, so the change is
        // announced by hand.
        _folderWriteTime = directory.LastWriteTime;
        OnPropertyChanged(nameof(LastChangeTime));

        ResetCalculatedState();

        _childrenLoaded = false;
        Children = [];
        if (!IsProtected && MightHaveSubdirectories(directory))
        {
            Children.Add(CreateMessageItem("Loading...", string.Empty, this));
        }

        StartSizeCalculation(ownThread: false);

        if (IsExpanded && !IsProtected)
        {
            await EnsureChildrenLoadedAsync(_scanController);
        }
    }

    /// <summary>
    /// Zeroes displayed values before a rescan; the parent's effective share is rebuilt because
    /// this node may have been supplying its maximum.
    /// </summary>
    private void ResetCalculatedState()
    {
        IsCalculating = false;
        SizeBytes = 0;
        SizeText = "Calculating...";
        ContentsText = string.Empty;
        FolderCount = 0;
        FolderCountText = string.Empty;
        FileCount = 0;
        FileCountText = string.Empty;
        LatestFileWriteTime = null;
        // LatestFileWriteTime was just cleared, so this shows the folder's own write time.
        LastChangeTimeText = LastChangeTime?.ToString("g", CultureInfo.CurrentCulture) ?? string.Empty;
        ParentPercentText = string.Empty;
        DrivePercent = 0;
        DrivePercentText = string.Empty;
        EffectiveDrivePercent = 0;
        _parent?.RecalculateEffectiveDrivePercent();
    }

    private async Task OnExpandedAsync()
    {
        await EnsureChildrenLoadedForDetailsAsync();
    }

    public async Task EnsureChildrenLoadedForDetailsAsync()
    {
        // Skips protected folders and nodes without a controller or scan node; otherwise the scan
        // node is passed to FocusExpandedFolder before children load.
        if (IsProtected || _scanController == null || _scanNode == null)
        {
            return;
        }

        _scanController.FocusExpandedFolder(_scanNode);
        await EnsureChildrenLoadedAsync(_scanController);
    }

    private async Task EnsureChildrenLoadedAsync(FolderSizeScanController scanController)
    {
        // The flag is set before the first await, so overlapping calls return early even if this
        // load later fails.
        if (IsProtected || _childrenLoaded || string.IsNullOrWhiteSpace(FullPath))
        {
            return;
        }

        _childrenLoaded = true;
        var children = new ObservableCollection<FolderViewModel>();

        try
        {
            var path = FullPath;
            List<(DirectoryInfo Directory, bool HasSubdirectories)> directories;
            // The listing runs on a pool thread inside the scope returned by BeginForegroundLoad;
            // that scope is disposed once the listing finishes, before child nodes are built on
            // the calling thread.
            using (scanController.BeginForegroundLoad())
            {
                directories = await Task.Run(() => ReadChildDirectories(path));
            }

            foreach (var (directory, hasSubdirectories) in directories)
            {
                children.Add(Create(
                    directory,
                    hasSubdirectories,
                    DriveTotalBytes,
                    this,
                    scanController));
            }
        }
        catch (UnauthorizedAccessException)
        {
            // Each failure replaces the children with one message item; since _childrenLoaded
            // stays set, the folder is not read again until RefreshAsync.
            children.Add(CreateMessageItem("Access denied", FullPath, this));
        }
        catch (IOException ex)
        {
            children.Add(CreateMessageItem(ex.Message, FullPath, this));
        }
        catch (Exception ex)
        {
            CrashLogger.WriteException(ex, "Loading child folders failed: " + FullPath);
            children.Add(CreateMessageItem("Read error", FullPath, this));
        }

        // Swapped in whole so bound views see a single Children change instead of one notification
        // per added item.
        Children = children;
        FolderTreeSorter.ApplyTo(Children, recursive: false);

        // Each child's effective share is offered upward and its scan queued; message items return
        // at once from StartSizeCalculation because they lack a scan node.
        foreach (var child in children)
        {
            RaiseEffectiveDrivePercent(child.EffectiveDrivePercent);
            child.StartSizeCalculation(ownThread: false);
        }
    }

    /// <summary>
    /// An already complete scan node is only applied; otherwise the node is marked calculating and
    /// either gets its own scan thread or joins the controller's queue.
    /// </summary>
    public void StartSizeCalculation(bool ownThread)
    {
        if (_scanController == null || _scanNode == null)
        {
            return;
        }

        if (_scanNode.IsComplete)
        {
            ApplyScanNodeState();
            return;
        }

        IsCalculating = true;

        if (ownThread)
        {
            _scanController.StartScanThread(_scanNode);
            return;
        }

        _scanController.QueueScan(_scanNode);
    }

    private void SubscribeToScanNode()
    {
        if (_scanNode == null)
        {
            return;
        }

        _scanNode.Changed += OnScanNodeChanged;
    }

    /// <summary>
    /// Can be raised off the UI thread. The first change sets the flag and posts one
    /// Background-priority dispatcher callback; further changes return at once until that callback
    /// clears the flag and reads the latest snapshot.
    /// </summary>
    private void OnScanNodeChanged(FolderScanNode node)
    {
        if (Interlocked.Exchange(ref _stateUpdateQueued, 1) == 1)
        {
            return;
        }

        Application.Current?.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            // Cleared before reading the snapshot, so a change arriving during the apply posts a
            // new callback instead of being dropped.
            Volatile.Write(ref _stateUpdateQueued, 0);
            ApplyScanNodeState();
        });
    }

    private void ApplyScanNodeState()
    {
        if (_scanNode == null)
        {
            return;
        }

        // Works from a single snapshot so the failed, progress and complete checks agree with one
        // another.
        var snapshot = _scanNode.GetSnapshot();

        if (snapshot.IsFailed)
        {
            IsCalculating = false;
            SizeText = "Error";
            ContentsText = string.Empty;
            FolderCountText = string.Empty;
            FileCountText = string.Empty;
            LastChangeTimeText = string.Empty;
            ParentPercentText = string.Empty;
            DrivePercentText = string.Empty;
            return;
        }

        if (snapshot.HasProgress)
        {
            // Partial totals are shown with a trailing ellipsis while scanning; without progress,
            // the previous texts stay as they were.
            SetCalculatedTotals(snapshot.Totals, snapshot.IsComplete);
        }

        if (snapshot.IsComplete)
        {
            IsCalculating = false;
        }
    }

    private void SetCalculatedTotals(ScanTotals totals, bool isFinal)
    {
        var suffix = isFinal ? string.Empty : "...";

        SizeBytes = totals.Bytes;
        SizeText = FormatBytes(totals.Bytes) + suffix;
        ContentsText = FormatContents(totals) + suffix;
        FolderCount = totals.Folders;
        FolderCountText = totals.Folders.ToString("N0", CultureInfo.CurrentCulture) + suffix;
        FileCount = totals.Files;
        FileCountText = totals.Files.ToString("N0", CultureInfo.CurrentCulture) + suffix;
        LatestFileWriteTime = totals.LatestFileWriteTime;
        LastChangeTimeText = LastChangeTime == null
            ? string.Empty
            : LastChangeTime.Value.ToString("g", CultureInfo.CurrentCulture) + suffix;
        // Example: 50 GB of a 200 GB drive gives 25, shown as 25.0000 % in an English culture.
        DrivePercent = DriveTotalBytes <= 0
            ? 0
            : totals.Bytes * 100.0 / DriveTotalBytes;
        DrivePercentText = $"{DrivePercent:N4} %";

        UpdateParentPercent();
    }

    private void UpdateParentPercent()
    {
        OnPropertyChanged(nameof(ParentPercent));
        // Message items and placeholders keep an empty text because they have no scan node.
        ParentPercentText = IsRealFolder ? $"{ParentPercent:N4} %" : string.Empty;
    }

    private void RaiseEffectiveDrivePercent(double candidate)
    {
        if (candidate > EffectiveDrivePercent)
        {
            EffectiveDrivePercent = candidate;
        }
    }

    /// <summary>
    /// Runs off the UI thread; children are ordered by name, and each one's protection and
    /// subdirectory probe is done here so expandability is known before nodes are built.
    /// </summary>
    private static List<(DirectoryInfo Directory, bool HasSubdirectories)> ReadChildDirectories(string path)
    {
        return new DirectoryInfo(path)
            .EnumerateDirectories("*", FolderEnumerationOptions)
            .OrderBy(static item => item.Name)
            .Select(item => (
                item,
                !ProtectedFolderClassifier.IsProtected(item.FullName)
                && MightHaveSubdirectories(item)))
            .ToList();
    }

    /// <summary>
    /// Stops after the first entry found; unreadable folders count as having none, so they get no
    /// Loading... item.
    /// </summary>
    private static bool MightHaveSubdirectories(DirectoryInfo directory)
    {
        try
        {
            return directory.EnumerateDirectories("*", FolderEnumerationOptions).Any();
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch (IOException)
        {
            return false;
        }
    }

    private static string FormatContents(ScanTotals totals)
    {
        // Uses the singular only for exactly one, so zero reads as 0 Folders.
        return $"{totals.Folders:N0} {(totals.Folders == 1 ? "Folder" : "Folders")}, " +
               $"{totals.Files:N0} {(totals.Files == 1 ? "File" : "Files")}";
    }

    /// <summary>
    /// Divides by 1024 until the value is under 1024 or reaches PB. Example: 1,572,864 bytes gives
    /// 1536 KB, then 1.5 MB, shown as 1.5 MB; 500 bytes gives 500.0 B.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB", "PB"];
        double value = bytes;
        var index = 0;

        while (value >= 1024 && index < units.Length - 1)
        {
            value /= 1024;
            index++;
        }

        return $"{value:N1} {units[index]}";
    }

    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
