/*
 * Lists the machine's fixed and removable drives and, for the selected drive, shows a folder tree,
 * a file list and a pie chart of how space is shared. Each visited drive gets a DriveScanSession,
 * keyed by root path, that keeps its root folder collection, its header text and a
 * FolderSizeScanController. Selecting a drive swaps the session's collection and controller into
 * the window. The scan controller reports progress through callbacks that are posted to the
 * dispatcher and applied only when their session is the active one. A one-second timer redraws the
 * pie, and a signature string skips the redraw when nothing has changed. Folder multi-selection,
 * sorting, the size filter and shell-based deletion all work on the active session's tree.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Reflection;

namespace FSFreeSize
{
    [SupportedOSPlatform("windows")]
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Describes one pie to draw. Key names what is charted, a folder path or a drive root, and
        /// is part of the redraw signature, so switching between two folders with identical slices
        /// still redraws. TotalBytes is the amount that counts as the full circle.
        /// </summary>
        private readonly record struct PieContext(
            string Key,
            string Title,
            long TotalBytes,
            IReadOnlyList<PieSlice> Slices);

        /// <summary>
        /// AttributesToSkip = None makes hidden and system entries show up, which the default
        /// options would skip. IgnoreInaccessible drops entries that would throw on access instead
        /// of failing the whole listing. Only the one directory level is listed, and "." and ".."
        /// are not returned. Both the root folder enumeration and every file listing use these
        /// options.
        /// </summary>
        private static readonly EnumerationOptions VisibleAndHiddenEntries = new()
        {
            AttributesToSkip = FileAttributes.None,
            IgnoreInaccessible = true,
            RecurseSubdirectories = false,
            ReturnSpecialDirectories = false
        };
        /// <summary>
        /// Threshold, in percent of the selected drive's total size, below which root folders are
        /// folded into the pie's "others" slice and left out of Shift-click ranges. The default of
        /// 0 filters nothing, and every change runs OnMinimumVisibleDrivePercentChanged.
        /// </summary>
        public static readonly DependencyProperty MinimumVisibleDrivePercentProperty = DependencyProperty.Register(
            nameof(MinimumVisibleDrivePercent),
            typeof(double),
            typeof(MainWindow),
            new PropertyMetadata(0d, OnMinimumVisibleDrivePercentChanged));
        /// <summary>
        /// Slider stops in index order. The slider shows the labels, and ApplySizeFilter turns the
        /// selected stop's byte count into MinimumVisibleDrivePercent. Index 0 with 0 bytes turns
        /// the filter off.
        /// </summary>
        private static readonly (string Label, long Bytes)[] SizeFilterStops =
        {
            ("All", 0L),
            ("10 MB", 10L * 1024 * 1024),
            ("50 MB", 50L * 1024 * 1024),
            ("100 MB", 100L * 1024 * 1024),
            ("500 MB", 500L * 1024 * 1024)
        };

        /// <summary>
        /// Replaced through RootFolders by the active session's collection whenever a drive is
        /// loaded, so the tree binding follows the session.
        /// </summary>
        private ObservableCollection<FolderViewModel> _rootFolders = new ObservableCollection<FolderViewModel>();
        /// <summary>
        /// Base for the size-filter percentage and the drive pie. It is 0 when no drive is selected
        /// or the selected drive is not ready, which makes both the filter and the pie empty.
        /// </summary>
        private long _selectedDriveTotalBytes;
        private DriveViewModel? _selectedDrive;
        /// <summary>
        /// Session of the drive being shown. Dispatcher callbacks compare against it by reference
        /// so that a background session's progress never touches the visible controls.
        /// </summary>
        private DriveScanSession? _activeSession;
        /// <summary>
        /// The controller that Pause/Continue and folder deletion act on. It starts as a controller
        /// without callbacks and is swapped for the active session's controller in
        /// LoadSelectedDrive.
        /// </summary>
        private FolderSizeScanController _folderSizeScanController = new FolderSizeScanController(null, null);
        /// <summary>
        /// Stays null until a file column header is clicked, and ApplyLastFileSort does nothing
        /// while it is null.
        /// </summary>
        private string? _lastFileSortProperty;
        private ListSortDirection _lastFileSortDirection = ListSortDirection.Ascending;
        /// <summary>
        /// Stays null until a folder header is clicked. Because of that, and the Descending start
        /// value on the next line, the first click on any folder column sorts ascending.
        /// </summary>
        private FolderTreeSortColumn? _lastFolderSortColumn;
        private ListSortDirection _lastFolderSortDirection = ListSortDirection.Descending;
        /// <summary>
        /// Polls the pie once a second so that sizes growing during background scans appear without
        /// an explicit event.
        /// </summary>
        private readonly DispatcherTimer _drivePieTimer;
        /// <summary>
        /// Folder whose files fill RootFiles. It is null at a drive root, where no folder totals
        /// are adjusted and file deletion is never treated as protected.
        /// </summary>
        private FolderViewModel? _filesFolder;
        /// <summary>
        /// Folder charted by the pie. Null means the drive-level pie. Deleting the folder clears
        /// it, which drops the pie back to the drive view.
        /// </summary>
        private FolderViewModel? _pieFolder;
        /// <summary>
        /// Fixed end of a Shift-click range. It is set by plain and Ctrl clicks and cleared when a
        /// non-folder entry is selected.
        /// </summary>
        private FolderViewModel? _selectionAnchor;
        /// <summary>
        /// True while this window changes the tree's selection or focus itself.
        /// FoldersTree_SelectedItemChanged then keeps the multi-selection instead of resetting it
        /// to the single clicked folder.
        /// </summary>
        private bool _updatingFolderSelection;

        /// <summary>
        /// Filled only by LoadDrives, and cleared on each reload.
        /// </summary>
        public ObservableCollection<DriveViewModel> Drives { get; } = new ObservableCollection<DriveViewModel>();
        public ObservableCollection<FolderViewModel> RootFolders
        {
            get => _rootFolders;
            private set
            {
                if (_rootFolders == value)
                {
                    return;
                }

                _rootFolders = value;
                OnPropertyChanged(nameof(RootFolders));
            }
        }
        /// <summary>
        /// Keeps one session per drive root, matched case-insensitively, so returning to a drive
        /// reuses its tree and running scan instead of rescanning. ResetAllDriveSessions cancels
        /// and empties it.
        /// </summary>
        private readonly Dictionary<string, DriveScanSession> _driveSessions = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// File entries of _filesFolder or of the drive root, bound to FilesList through its
        /// default collection view, which carries the sort.
        /// </summary>
        public ObservableCollection<FileSystemEntryViewModel> RootFiles { get; } = new ObservableCollection<FileSystemEntryViewModel>();
        private string _foldersHeader = "Folders (0)";
        /// <summary>
        /// Last signature drawn by RefreshDriveSharePie. A matching new signature skips the whole
        /// redraw.
        /// </summary>
        private string _drivePieSignature = string.Empty;
        /// <summary>
        /// Current folder multi-selection. SetFolderSelection admits only real folders, and the
        /// click handlers fill it only with siblings under one parent, which DeleteFolders relies
        /// on when it names the common parent directory.
        /// </summary>
        private readonly List<FolderViewModel> _selectedFolders = new List<FolderViewModel>();

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Wrapper over the dependency property, so that binding and the change callback both see
        /// assignments from ApplySizeFilter.
        /// </summary>
        public double MinimumVisibleDrivePercent
        {
            get => (double)GetValue(MinimumVisibleDrivePercentProperty);
            set => SetValue(MinimumVisibleDrivePercentProperty, value);
        }
        
        /// <summary>
        /// Mirrors the active session's header. The session keeps its own copy, so switching drives
        /// restores that drive's count.
        /// </summary>
        public string FoldersHeader
        {
            get => _foldersHeader;
            private set
            {
                if (_foldersHeader == value)
                {
                    return;
                }

                _foldersHeader = value;
                OnPropertyChanged(nameof(FoldersHeader));
            }
        }

        /// <summary>
        /// The slider labels are set before anything can read SizeFilterSlider.SelectedIndex.
        /// DataContext is set before LoadDrives so that bindings to Drives and RootFolders are in
        /// place when those collections fill. The pie timer is created last and first ticks one
        /// second later.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            SizeFilterSlider.Labels = SizeFilterStops.Select(stop => stop.Label).ToList();
            ApplyStartupWindowSize();
            Title = "FSFreeSize " + GetDisplayVersion();
            DataContext = this;
            LoadDrives();
            // Runs at Background priority on this window's dispatcher, so the pie refresh yields
            // to input and layout and always executes on the UI thread.
            _drivePieTimer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) =>
            {
                RefreshDriveSharePie();
            }, Dispatcher);
            _drivePieTimer.Start();
        }

        /// <summary>
        /// Every drive's scan is cancelled and its session dropped, so the drive that LoadDrives
        /// reselects is enumerated and scanned again from scratch.
        /// </summary>
        private void RefreshDrives_Click(object sender, RoutedEventArgs e)
        {
            ResetAllDriveSessions();
            LoadDrives(true);
        }

        /// <summary>
        /// Acts only on _folderSizeScanController, which is the active session's controller. Scans
        /// of other drives keep running while this one is paused.
        /// </summary>
        private void PauseContinueCalculations_Click(object sender, RoutedEventArgs e)
        {
            if (_folderSizeScanController.IsPaused)
            {
                _folderSizeScanController.Resume();
                PauseContinueButton.Content = "Pause";
                StatusText.Text = "Folder size calculation resumed.";
                return;
            }

            _folderSizeScanController.Pause();
            PauseContinueButton.Content = "Continue";
            StatusText.Text = "Folder size calculation paused.";
        }

        /// <summary>
        /// The slider raises a plain EventArgs event, so the handler only re-derives the threshold
        /// from the new index.
        /// </summary>
        private void SizeFilterSlider_SelectedIndexChanged(object? sender, EventArgs e) => ApplySizeFilter();

        /// <summary>
        /// Clamp keeps an out-of-range index, such as -1 with nothing selected, on a valid stop.
        /// Example: the 100 MB stop (104,857,600 bytes) on a 500 GiB drive (536,870,912,000 bytes)
        /// gives 104,857,600 × 100 / 536,870,912,000 = 0.01953125 percent. With no drive size the
        /// result is 0, which turns the filter off.
        /// </summary>
        private void ApplySizeFilter()
        {
            long bytes = SizeFilterStops[Math.Clamp(SizeFilterSlider.SelectedIndex, 0, SizeFilterStops.Length - 1)].Bytes;
            MinimumVisibleDrivePercent = _selectedDriveTotalBytes > 0 ? bytes * 100d / _selectedDriveTotalBytes : 0;
        }

        /// <summary>
        /// Static callback required by the property metadata. It routes the change to the instance,
        /// which updates the placeholder row, the Pause button and the pie for the new threshold.
        /// </summary>
        private static void OnMinimumVisibleDrivePercentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is MainWindow window)
            {
                window.UpdateActiveSessionControls();
                window.RefreshDriveSharePie();
            }
        }

        /// <summary>
        /// The finally block redraws the pie even when LoadSelectedDrive returns early or throws,
        /// so the pie never keeps showing the previous drive's context.
        /// </summary>
        private void DrivesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                LoadSelectedDrive();
            }
            finally
            {
                RefreshDriveSharePie();
            }
        }

        /// <summary>
        /// With no drive selected, the view is emptied and no session stays active. For a ready
        /// drive the filter is re-derived from its size, its session is fetched or created, and
        /// that session's controller, tree and header become current. On the first visit only, the
        /// top-level directories are listed by name, each starts its size calculation, and the
        /// session is marked initialized, so later visits reuse the same tree. Then the root's
        /// files are listed. Access and I/O errors are shown in the status bar, and any other
        /// exception is also logged.
        /// </summary>
        private void LoadSelectedDrive()
        {
            RootFiles.Clear();
            _filesFolder = null;
            _pieFolder = null;
            if (DrivesList.SelectedItem is not DriveViewModel drive)
            {
                _selectedDrive = null;
                _activeSession = null;
                RootFolders = new ObservableCollection<FolderViewModel>();
                FoldersHeader = "Folders (0)";
                SelectedDriveTitle.Text = "Select a drive";
                StatusText.Text = string.Empty;
                return;
            }

            _selectedDrive = drive;
            SelectedDriveTitle.Text = drive.DisplayName + " - root";
            // The not-ready branch zeroes the drive size, so the filter and the drive pie become
            // empty, and returns before any enumeration that would throw.
            if (!drive.IsReady)
            {
                _selectedDriveTotalBytes = 0;
                StatusText.Text = "This drive is not ready.";
                return;
            }
            _selectedDriveTotalBytes = drive.TotalBytes;
            ApplySizeFilter();
            _activeSession = GetOrCreateDriveSession(drive);
            _folderSizeScanController = _activeSession.Controller;
            RootFolders = _activeSession.RootFolders;
            FoldersHeader = _activeSession.FoldersHeader;
            // Re-sorts a reused tree with the current sort choice, which may have changed while
            // another drive was shown.
            ApplyFolderSort(true);
            UpdateActiveSessionControls();
            try
            {
                var root = new DirectoryInfo(drive.RootPath);
                if (!_activeSession.IsInitialized)
                {
                    // Sorting by name gives a stable insertion order. ApplyFolderSort on the next
                    // lines then applies the chosen column.
                    var directories = root.EnumerateDirectories("*", VisibleAndHiddenEntries).OrderBy(item => item.Name);
                    foreach (var directory in directories)
                    {
                        var folder = FolderViewModel.FromDirectory(directory, drive.TotalBytes, _folderSizeScanController);
                        RootFolders.Add(folder);
                        // The folder is added to the tree before its calculation starts, so a size
                        // update arriving from the scan already has its row to update.
                        folder.StartSizeCalculation(true);
                    }
                    ApplyFolderSort(true);
                    _activeSession.IsInitialized = true;
                }
                // Run after the folders are added, because the placeholder row must end up after
                // them, and on every visit, because the filter or the scan state may have changed.
                UpdateHiddenFoldersPlaceholder(_activeSession);
                _filesFolder = null;
                _pieFolder = null;
                // Called after _filesFolder and _pieFolder are nulled, which marks the file list
                // and the pie as belonging to the drive root.
                LoadFiles(root.FullName, drive.TotalBytes);
                StatusText.Text = $"{RootFolders.Count} folders in root, {RootFiles.Count} files";
            }
            catch (UnauthorizedAccessException)
            {
                StatusText.Text = "Access to this drive was denied.";
            }
            catch (IOException error)
            {
                StatusText.Text = "The drive could not be read: " + error.Message;
            }
            catch (Exception error)
            {
                CrashLogger.WriteException(error, "Loading drive root failed: " + drive.RootPath);
                StatusText.Text = "The drive could not be read: " + error.Message;
            }
        }

        /// <summary>
        /// With preserveSelection, the selected root path is captured before everything is cleared
        /// and is matched again after the drive list is rebuilt. The match is an exact string
        /// comparison. Only fixed and removable drives are listed, in name order. Reselecting a
        /// drive fires SelectionChanged, which loads it into a fresh session because all sessions
        /// were dropped.
        /// </summary>
        private void LoadDrives(bool preserveSelection = false)
        {
            var selectedRoot = preserveSelection ? (DrivesList.SelectedItem as DriveViewModel)?.RootPath : null;
            ResetAllDriveSessions();
            // Clearing the selection before Drives is emptied lets the selection handler run its
            // no-drive branch while the old item still exists.
            DrivesList.SelectedItem = null;
            Drives.Clear();
            RootFolders = new ObservableCollection<FolderViewModel>();
            RootFiles.Clear();
            _filesFolder = null;
            _pieFolder = null;
            _selectedDriveTotalBytes = 0;
            _selectedDrive = null;
            _activeSession = null;
            FoldersHeader = "Folders (0)";

            foreach (var driveInfo in DriveInfo.GetDrives()
                         .Where(item => item.DriveType is DriveType.Removable or DriveType.Fixed)
                         .OrderBy(item => item.Name))
            {
                Drives.Add(DriveViewModel.FromDriveInfo(driveInfo, IsUsbDrive(driveInfo.Name)));
            }

            var restored = selectedRoot is null ? null : Drives.FirstOrDefault(item => item.RootPath == selectedRoot);
            SelectedDriveTitle.Text = restored is null ? "Select a drive" : restored.DisplayName + " - root";
            StatusText.Text = Drives.Count == 0 ? "No fixed or USB drives found." : $"{Drives.Count} drives found.";
            if (restored is not null)
            {
                DrivesList.SelectedItem = restored;
            }
        }

        /// <summary>
        /// A folder chosen by the user becomes the sole selection and the Shift anchor. A change
        /// made by SetFolderSelection or FocusWithoutReset keeps the current multi-selection. For
        /// an entry that is not a real folder, the files and the pie come from its Parent. After
        /// the await, the handler checks that _pieFolder is still the same folder, because the user
        /// may have selected another folder while the children were loading. Only then are that
        /// folder's children sorted, one level deep, and the pie redrawn.
        /// </summary>
        private async void FoldersTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue is not FolderViewModel folder || string.IsNullOrWhiteSpace(folder.FullPath))
            {
                return;
            }

            if (!_updatingFolderSelection)
            {
                // A selected non-folder entry clears both the anchor and the selection, so a later
                // Shift-click has no range start.
                _selectionAnchor = folder.IsRealFolder ? folder : null;
                SetFolderSelection(folder.IsRealFolder ? new[] { folder } : Array.Empty<FolderViewModel>(), null);
            }
            SelectedDriveTitle.Text = folder.FullPath;
            _filesFolder = folder.IsRealFolder ? folder : folder.Parent;
            _pieFolder = _filesFolder;
            LoadFiles(folder.FullPath, folder.DriveTotalBytes);
            RefreshDriveSharePie();
            var pieFolder = _pieFolder;
            if (pieFolder is not null && !pieFolder.IsProtected)
            {
                await pieFolder.EnsureChildrenLoadedForDetailsAsync();
                if (ReferenceEquals(_pieFolder, pieFolder))
                {
                    ApplyFolderSort(pieFolder.Children, false);
                    RefreshDriveSharePie();
                }
            }
        }

        /// <summary>
        /// The signature joins the pie key, the total and the slices' own signature, so the canvas
        /// and the legend are rebuilt only when one of them changes between timer ticks. The legend
        /// lists named slices by descending size, with the "others" slice last, because false
        /// orders before true. The total text and the centre overlay are hidden when there are no
        /// slices.
        /// </summary>
        private void RefreshDriveSharePie()
        {
            var context = GetDriveSharePieContext();
            var slices = context.Slices;
            var signature = $"{context.Key}#{context.TotalBytes}#{DriveSharePie.GetSignature(slices)}";
            if (signature == _drivePieSignature)
            {
                return;
            }

            _drivePieSignature = signature;
            DriveSharePie.Render(PieCanvas, slices, slice => DriveSharePie.Highlight(PieCanvas, slice));
            PieLegend.ItemsSource = slices.OrderBy(slice => slice.IsOthers).ThenByDescending(slice => slice.Bytes).ToList();
            PieTitleText.Text = context.Title;
            PieTotalText.Text = slices.Count == 0 ? string.Empty : DriveSharePie.FormatBytes(context.TotalBytes);
            PieCenter.Visibility = slices.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Without a session or a drive size, an empty "none" pie is returned. For a real folder,
        /// its real child folders are charted against the larger of the folder's own size and the
        /// sum of its children, so the slices cannot add up to more than the circle while the
        /// folder's total lags behind its children. For example, a folder reporting 40 GB with
        /// children summing 42 GB is charted against 42 GB. The threshold is 0 there, so no child
        /// is left out for size. Otherwise root folders are charted against the whole drive with
        /// the size filter applied.
        /// </summary>
        private PieContext GetDriveSharePieContext()
        {
            if (_activeSession is null || _selectedDriveTotalBytes <= 0)
            {
                return new PieContext("none", "Drive share", 0, Array.Empty<PieSlice>());
            }

            var folder = _pieFolder;
            if (folder is not null && folder.IsRealFolder)
            {
                var children = folder.Children.Where(child => child.IsRealFolder).ToList();
                var childrenTotal = children.Sum(child => child.SizeBytes);
                var total = Math.Max(folder.SizeBytes, childrenTotal);
                var entries = DriveSharePie.BuildSlices(
                    children,
                    0,
                    total,
                    _activeSession.PieSlots,
                    "files in this folder and smaller folders");
                return new PieContext(folder.FullPath, "Folder share", total, entries);
            }

            return new PieContext(
                _selectedDrive?.RootPath ?? "drive",
                "Drive share",
                _selectedDriveTotalBytes,
                DriveSharePie.BuildSlices(
                    RootFolders,
                    MinimumVisibleDrivePercent,
                    _selectedDriveTotalBytes,
                    _activeSession.PieSlots,
                    "free space, files in the root, smaller folders"));
        }

        /// <summary>
        /// The legend item's DataContext is the slice it shows. Any other sender gives null, which
        /// only clears the highlight.
        /// </summary>
        private void PieLegendItem_MouseEnter(object sender, MouseEventArgs e) =>
            DriveSharePie.Highlight(PieCanvas, (sender as FrameworkElement)?.DataContext as PieSlice);

        private void PieLegendItem_MouseLeave(object sender, MouseEventArgs e) =>
            DriveSharePie.Highlight(PieCanvas, null);

        /// <summary>
        /// The pie panel is shown only when the folder area can hold 980 units for the tree plus
        /// the panel and its horizontal margins. For a 300-unit panel with 10-unit margins, the
        /// area must be at least 1,300 units wide.
        /// </summary>
        private void FoldersArea_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var minimumTreeWidth = 980 + DriveSharePanel.Width + DriveSharePanel.Margin.Left + DriveSharePanel.Margin.Right;
            DriveSharePanel.Visibility = e.NewSize.Width >= minimumTreeWidth ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Enter expands a collapsed, unprotected folder that has children and swallows the key. In
        /// every other case the TreeView handles Enter as usual. Delete acts on the whole
        /// multi-selection, and Shift held at that moment makes the deletion permanent.
        /// </summary>
        private void FoldersTree_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && FoldersTree.SelectedItem is FolderViewModel folder &&
                !folder.IsExpanded && !folder.IsProtected && folder.Children.Count > 0)
            {
                folder.IsExpanded = true;
                e.Handled = true;
            }

            if (e.Key == Key.Delete)
            {
                var selected = GetSelectedFolders();
                if (selected is { Count: > 0 })
                {
                    var permanently = IsShiftPressed();
                    RunGuarded(() => DeleteFolders(selected, permanently));
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Clicks on the expander toggle or on rows that are not real folders are left to the
        /// TreeView. Ctrl toggles the clicked folder while dropping selected folders that are not
        /// its siblings. Shift selects the visible run between the anchor and the clicked folder. A
        /// plain click on one folder of a multi-selection collapses it to that folder.
        /// </summary>
        private void FoldersTree_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not DependencyObject source ||
                FindAncestor<ToggleButton>(source) is not null ||
                FindAncestor<TreeViewItem>(source) is not { DataContext: FolderViewModel folder } item ||
                !folder.IsRealFolder)
            {
                return;
            }

            var modifiers = Keyboard.Modifiers;
            if (modifiers.HasFlag(ModifierKeys.Control))
            {
                // Example: with A and C selected, Ctrl-clicking B gives [A, C, B] with B primary.
                // Ctrl-clicking C again gives [A, B], and the last remaining folder, B, becomes
                // primary because C is no longer selected.
                var selection = _selectedFolders.Where(selected => IsSibling(selected, folder)).ToList();
                if (!selection.Remove(folder))
                {
                    selection.Add(folder);
                }

                var primary = selection.Contains(folder) ? folder : selection.LastOrDefault();
                SetFolderSelection(selection, primary);
                _selectionAnchor = folder;
                if (primary == folder)
                {
                    // Focus is moved only when the clicked folder is primary. Focusing a folder
                    // that was just deselected would make it the TreeView's selected item again.
                    FocusWithoutReset(item);
                }
                // Handling the click stops the TreeView from applying its own single selection on
                // top of the set just built.
                e.Handled = true;
                return;
            }

            if (modifiers.HasFlag(ModifierKeys.Shift) &&
                _selectionAnchor is not null &&
                IsSibling(_selectionAnchor, folder))
            {
                var siblings = GetVisibleSiblings(folder);
                // The range is taken from the siblings that pass the size threshold, so folders
                // hidden by the filter are not selected. If either end is not in that list, the
                // click falls through to the TreeView.
                var anchorIndex = siblings.IndexOf(_selectionAnchor);
                var currentIndex = siblings.IndexOf(folder);
                if (anchorIndex >= 0 && currentIndex >= 0)
                {
                    // Example: anchor at index 4 and click at index 1 give start 1 and count 4, so
                    // indices 1 to 4 are selected, with the clicked folder primary.
                    var start = Math.Min(anchorIndex, currentIndex);
                    var count = Math.Abs(currentIndex - anchorIndex) + 1;
                    SetFolderSelection(siblings.GetRange(start, count), folder);
                    FocusWithoutReset(item);
                    e.Handled = true;
                    return;
                }
            }
            else if (_selectedFolders.Count > 1)
            {
                // A plain click on a folder that the TreeView already has selected raises no
                // SelectedItemChanged, so the multi-selection is collapsed here. The click is not
                // handled, so the TreeView still selects the item.
                _selectionAnchor = folder;
                SetFolderSelection(new[] { folder }, null);
            }
        }

        /// <summary>
        /// Sets the flag first, so the SelectedItemChanged raised by the IsSelected writes below
        /// does not reset the set being built. The handler still reloads the files and the pie for
        /// the primary folder. Duplicates and non-folder entries are dropped. Without a primary
        /// folder, the TreeView's current item is deselected when it is not part of the new set, as
        /// with a placeholder row or an empty selection.
        /// </summary>
        private void SetFolderSelection(IReadOnlyCollection<FolderViewModel> folders, FolderViewModel? primary)
        {
            _updatingFolderSelection = true;
            try
            {
                foreach (var folder in _selectedFolders)
                {
                    folder.IsInSelection = false;
                }

                _selectedFolders.Clear();
                foreach (var folder in folders.Where(folder => folder.IsRealFolder).Distinct())
                {
                    folder.IsInSelection = true;
                    _selectedFolders.Add(folder);
                }

                if (primary is not null)
                {
                    primary.IsSelected = true;
                }
                else if (FoldersTree.SelectedItem is FolderViewModel selected && !selected.IsInSelection)
                {
                    selected.IsSelected = false;
                }
            }
            finally
            {
                _updatingFolderSelection = false;
            }
        }
        /// <summary>
        /// In WPF, focusing a TreeViewItem also makes it the selected item. The flag keeps the
        /// resulting SelectedItemChanged from collapsing the multi-selection.
        /// </summary>
        private void FocusWithoutReset(TreeViewItem item)
        {
            _updatingFolderSelection = true;
            try
            {
                item.Focus();
            }
            finally
            {
                _updatingFolderSelection = false;
            }
        }

        /// <summary>
        /// Returns a copy, because DeleteFolders later calls SetFolderSelection, which clears
        /// _selectedFolders. With the live list, the folder list being deleted would empty itself
        /// mid-operation. Without a multi-selection, the TreeView's selected real folder is used.
        /// </summary>
        private IReadOnlyList<FolderViewModel> GetSelectedFolders()
        {
            if (_selectedFolders.Count > 0)
            {
                return _selectedFolders.ToList();
            }

            return FoldersTree.SelectedItem is FolderViewModel folder && folder.IsRealFolder
                ? new[] { folder }
                : Array.Empty<FolderViewModel>();
        }

        /// <summary>
        /// Top-level folders have no Parent, so their siblings are RootFolders. The 0.0000001
        /// tolerance keeps a folder whose share equals the threshold from being dropped by
        /// floating-point rounding.
        /// </summary>
        private List<FolderViewModel> GetVisibleSiblings(FolderViewModel folder)
        {
            return (folder.Parent?.Children ?? RootFolders)
                .Where(sibling => sibling.IsRealFolder && sibling.EffectiveDrivePercent + 0.0000001 >= MinimumVisibleDrivePercent)
                .ToList();
        }

        /// <summary>
        /// Compares the Parent objects by reference, so two top-level folders, both with a null
        /// Parent, count as siblings.
        /// </summary>
        private static bool IsSibling(FolderViewModel first, FolderViewModel second) =>
            ReferenceEquals(first.Parent, second.Parent);

        /// <summary>
        /// The protection check comes first, so the message is shown without a confirmation dialog
        /// for files under a protected folder.
        /// </summary>
        private void FilesList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete && FilesList.SelectedItems.Count > 0)
            {
                if (IsCurrentFileListProtected())
                {
                    ShowProtectedFileDeleteMessage();
                    e.Handled = true;
                    return;
                }
                var permanently = IsShiftPressed();
                RunGuarded(() => DeleteSelectedFiles(permanently));
                e.Handled = true;
            }
        }

        /// <summary>
        /// Read when the action starts, so releasing Shift while the confirmation dialog is open
        /// does not change the mode.
        /// </summary>
        private static bool IsShiftPressed()
        {
            return Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        }

        /// <summary>
        /// Right-clicking a folder that is part of the multi-selection only moves focus, so the
        /// context menu acts on the whole set. Any other item is selected, which through
        /// SelectedItemChanged replaces the selection with that item.
        /// </summary>
        private void FoldersTree_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var item = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
            if (item is null)
            {
                return;
            }

            if (item.DataContext is FolderViewModel { IsInSelection: true })
            {
                FocusWithoutReset(item);
                return;
            }

            item.IsSelected = true;
            item.Focus();
        }

        /// <summary>
        /// Setting Handled on a row that is not a real folder suppresses its menu. Menu items
        /// tagged "DeleteFolders" are relabelled with the selection count, for example "_Delete
        /// 1,234 folders...", and disabled when any selected folder is protected.
        /// </summary>
        private void FoldersTree_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            var item = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
            if (item?.DataContext is not FolderViewModel folder || !folder.IsRealFolder)
            {
                e.Handled = true;
                return;
            }

            var selectedFolders = GetSelectedFolders();
            var selectedCount = selectedFolders.Count;
            var containsProtectedFolder = selectedFolders.Any(folder => folder.IsProtected);
            foreach (MenuItem deleteItem in item.ContextMenu?.Items.OfType<MenuItem>()
                .Where(menuItem => Equals(menuItem.Tag, "DeleteFolders")) ?? Enumerable.Empty<MenuItem>())
            {
                deleteItem.Header = containsProtectedFolder
                    ? "_Delete unavailable"
                    : selectedCount > 1 ? $"_Delete {selectedCount:N0} folders..." : "_Delete...";
                deleteItem.IsEnabled = !containsProtectedFolder;
                deleteItem.ToolTip = containsProtectedFolder
                    ? "Protected system folders cannot be deleted here."
                    : null;
            }
        }

        /// <summary>
        /// Each shell command acts on the folder under the context menu, not on the
        /// multi-selection.
        /// </summary>
        private void FolderOpenInExplorer_Click(object sender, RoutedEventArgs e) => RunShellAction<FolderViewModel>(sender, folder => ShellActions.OpenFolder(folder.FullPath));

        private void FolderCommandPrompt_Click(object sender, RoutedEventArgs e) => RunShellAction<FolderViewModel>(sender, folder => ShellActions.OpenCommandPrompt(folder.FullPath));

        private void FolderPowerShell_Click(object sender, RoutedEventArgs e) => RunShellAction<FolderViewModel>(sender, folder => ShellActions.OpenPowerShell(folder.FullPath));

        /// <summary>
        /// The folder comes from the menu's placement target. After the await, the file list is
        /// reloaded only if it still shows this folder, compared case-insensitively, because the
        /// user may have moved on during the refresh. Failures are logged and reported in the
        /// status bar.
        /// </summary>
        private async void FolderRefresh_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem { Parent: ContextMenu { PlacementTarget: FrameworkElement { DataContext: FolderViewModel folder } } } &&
                folder.IsRealFolder)
            {
                try
                {
                    StatusText.Text = "Refreshing: " + folder.FullPath;
                    await folder.RefreshAsync();
                    if (_filesFolder is not null &&
                        string.Equals(_filesFolder.FullPath, folder.FullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        LoadFiles(folder.FullPath, folder.DriveTotalBytes);
                    }

                    RefreshDriveSharePie();
                    StatusText.Text = "Refresh started: " + folder.FullPath;
                }
                catch (Exception error)
                {
                    CrashLogger.WriteException(error, "Refreshing folder failed: " + folder.FullPath);
                    StatusText.Text = "Refresh failed: " + error.Message;
                }
            }
        }

        /// <summary>
        /// Shift is read when the menu item is clicked, so Shift-clicking Delete deletes
        /// permanently.
        /// </summary>
        private void FolderDelete_Click(object sender, RoutedEventArgs e)
        {
            var permanently = IsShiftPressed();
            RunGuarded(() => DeleteFolders(GetSelectedFolders(), permanently));
        }

        /// <summary>
        /// Returns on an empty list. A protected folder anywhere in the list, or any refusal from
        /// ShellActions.GetDeleteRefusal, cancels the whole deletion before anything is asked or
        /// deleted. The confirmation text depends on one versus several folders and on whether
        /// their sizes are final, and No is the default button. After the shell deletion, only
        /// folders that no longer exist are treated as removed: they are taken out of the tree and
        /// forgotten by the scan controller.
        /// </summary>
        private void DeleteFolders(IReadOnlyList<FolderViewModel> folders, bool permanently)
        {
            if (folders.Count == 0)
            {
                return;
            }

            var protectedFolders = folders.Where(folder => folder.IsProtected).ToList();
            if (protectedFolders.Count > 0)
            {
                // At most ten paths are listed. Example: 13 protected folders list ten paths
                // followed by "... and 3 more".
                var list = string.Join("\n", protectedFolders.Take(10).Select(folder => folder.FullPath)) +
                           (protectedFolders.Count > 10 ? $"\n... and {protectedFolders.Count - 10:N0} more" : string.Empty);
                MessageBox.Show(
                    this,
                    "Protected system folders are not deleted by FSFreeSize.\n\n" + list,
                    "Delete folder",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // GetDeleteRefusal yields a reason string or null for each path, and OfType<string>
            // drops the nulls, leaving only the refusals.
            var unavailableItems = folders
                .Select(folder => ShellActions.GetDeleteRefusal(folder.FullPath))
                .OfType<string>()
                .ToList();
            if (unavailableItems.Count > 0)
            {
                MessageBox.Show(
                    this,
                    string.Join("\n", unavailableItems),
                    "Delete folder",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            string message;
            if (folders.Count == 1)
            {
                var folder = folders[0];
                var contentsText = folder.IsCalculationComplete
                    ? $"{folder.SizeText}, {folder.ContentsText}"
                    : "Its size is still being calculated.";
                message = permanently
                    ? "Are you sure you want to permanently delete this folder?\n" +
                      "This cannot be undone.\n\n" +
                      folder.FullPath + "\n" +
                      contentsText
                    : "Are you sure you want to move this folder to the Recycle Bin?\n\n" +
                      folder.FullPath + "\n" +
                      contentsText;
            }
            else
            {
                // Sums CurrentTotals while scans may still be running, so the text says "at least"
                // unless every folder's calculation is complete.
                var totalBytes = folders.Sum(folder => folder.CurrentTotals.Bytes);
                var totalText = folders.All(folder => folder.IsCalculationComplete)
                    ? DriveSharePie.FormatBytes(totalBytes)
                    : "at least " + DriveSharePie.FormatBytes(totalBytes) + ", still being calculated";
                var list = string.Join("\n", folders.Take(10).Select(folder => folder.Name)) +
                           (folders.Count > 10 ? $"\n... and {folders.Count - 10:N0} more" : string.Empty);
                message = permanently
                    ? $"Are you sure you want to permanently delete these {folders.Count:N0} folders ({totalText})?\n" +
                      "This cannot be undone.\n\n" +
                      $"In {Path.GetDirectoryName(folders[0].FullPath)}:\n{list}"
                    : $"Are you sure you want to move these {folders.Count:N0} folders ({totalText}) to the Recycle Bin?\n\n" +
                      $"In {Path.GetDirectoryName(folders[0].FullPath)}:\n{list}";
            }

            var confirmation = MessageBox.Show(
                this,
                message,
                permanently ? "Delete folders permanently" : "Delete folders",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);
            if (confirmation != MessageBoxResult.Yes)
            {
                return;
            }

            // The window handle is passed so the shell operation's own dialogs belong to this
            // window.
            var handle = new WindowInteropHelper(this).Handle;
            ShellActions.Delete(handle, folders.Select(folder => folder.FullPath).ToList(), permanently);

            // Success is judged by whether each path still exists, because the shell operation can
            // be cancelled or stop part way through without this method learning the result.
            var removed = folders.Where(folder => !Directory.Exists(folder.FullPath)).ToList();
            SetFolderSelection(Array.Empty<FolderViewModel>(), null);
            foreach (var folder in removed)
            {
                // When the file list shows the deleted folder or any folder below it, the list is
                // emptied so it holds no entries for paths that are gone, and the pie, which
                // charts the same folder, falls back to the drive view.
                if (_filesFolder is not null && IsSameOrBelow(_filesFolder.FullPath, folder.FullPath))
                {
                    RootFiles.Clear();
                    _filesFolder = null;
                    _pieFolder = null;
                }

                var parent = folder.Parent;
                if (parent is not null)
                {
                    parent.RemoveDeletedChild(folder);
                }
                else
                {
                    RootFolders.Remove(folder);
                }

                // Drops the deleted subtree from the controller's state, so later counts and scans
                // no longer include it.
                _folderSizeScanController.ForgetDirectoryTree(folder.FullPath);
            }

            if (removed.Count > 0)
            {
                // The title moves to the parent folder's path, or to the drive's root title for a
                // top-level folder, since the deleted path can no longer be shown.
                SelectedDriveTitle.Text = removed[0].Parent?.FullPath ?? _selectedDrive?.DisplayName + " - root";
            }

            var action = permanently ? "Deleted permanently" : "Moved to the Recycle Bin";
            // Partly deleted folders stay in the tree with their old sizes, so the status text
            // points the user to Refresh.
            StatusText.Text = removed.Count == folders.Count
                ? folders.Count == 1 ? $"{action}: {folders[0].FullPath}" : $"{action}: {removed.Count:N0} folders"
                : $"{action}: {removed.Count:N0} of {folders.Count:N0} folders; the others were not deleted completely. Refresh recalculates their size.";
        }

        /// <summary>
        /// The menu is adjusted only when the right-click landed on a list item that has a menu.
        /// Items tagged "DeleteFiles" show the selection count and are disabled under a protected
        /// folder.
        /// </summary>
        private void FilesList_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            var item = FindAncestor<ListViewItem>(e.OriginalSource as DependencyObject);
            var contextMenu = item?.ContextMenu;
            if (contextMenu is null)
            {
                return;
            }

            var selectedCount = FilesList.SelectedItems.Count;
            var filesProtected = IsCurrentFileListProtected();
            foreach (MenuItem deleteItem in contextMenu.Items.OfType<MenuItem>()
                .Where(menuItem => Equals(menuItem.Tag, "DeleteFiles")))
            {
                deleteItem.Header = filesProtected
                    ? "_Delete unavailable"
                    : selectedCount > 1 ? $"_Delete {selectedCount:N0} files..." : "_Delete...";
                deleteItem.IsEnabled = !filesProtected;
                deleteItem.ToolTip = filesProtected
                    ? "Files in protected system folders cannot be deleted here."
                    : null;
            }
        }

        private void FileDelete_Click(object sender, RoutedEventArgs e)
        {
            var permanently = IsShiftPressed();
            RunGuarded(() => DeleteSelectedFiles(permanently));
        }

        /// <summary>
        /// Works on the files selected in FilesList and rechecks protection in case the menu state
        /// is stale. The confirmation text is built from two fragments. For one file deleted
        /// permanently it reads "Are you sure you want to permanently delete this file?\nThis
        /// cannot be undone." followed by the path and size. Files that still exist after the shell
        /// call count as not deleted. The removed files' sizes and modification times are summed
        /// into a ScanTotals and handed to the shown folder through ApplyRemoval. At the drive
        /// root, where _filesFolder is null, no folder totals are adjusted.
        /// </summary>
        private void DeleteSelectedFiles(bool permanently)
        {
            var entries = FilesList.SelectedItems.Cast<FileSystemEntryViewModel>().ToList();
            if (entries.Count == 0)
            {
                return;
            }
            if (IsCurrentFileListProtected())
            {
                ShowProtectedFileDeleteMessage();
                return;
            }

            var action = permanently ? "permanently delete" : "move";
            var destination = permanently ? "?\nThis cannot be undone." : " to the Recycle Bin?";
            var message = entries.Count == 1
                ? $"Are you sure you want to {action} this file{destination}\n\n{entries[0].FullPath}\n{entries[0].SizeText}"
                : $"Are you sure you want to {action} these {entries.Count:N0} files ({DriveSharePie.FormatBytes(entries.Sum(file => file.SizeBytes))}){destination}\n\n" +
                  string.Join("\n", entries.Take(10).Select(file => file.Name)) +
                  (entries.Count > 10 ? $"\n... and {entries.Count - 10:N0} more" : string.Empty);
            var confirmation = MessageBox.Show(this, message, permanently ? "Delete files permanently" : "Delete files", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (confirmation != MessageBoxResult.Yes)
            {
                return;
            }

            var handle = new WindowInteropHelper(this).Handle;
            ShellActions.Delete(handle, entries.Select(file => file.FullPath).ToList(), permanently);

            var removed = entries.Where(file => !File.Exists(file.FullPath)).ToList();
            foreach (var file in removed)
            {
                RootFiles.Remove(file);
            }


            _filesFolder?.ApplyRemoval(removed.Aggregate(ScanTotals.Empty, (totals, file) => totals.AddFile(file.SizeBytes, file.Modified)));

            var resultAction = permanently ? "deleted permanently" : "moved to the Recycle Bin";
            StatusText.Text = removed.Count == entries.Count
                ? $"{removed.Count:N0} file(s) {resultAction}."
                : $"{removed.Count:N0} of {entries.Count:N0} files {resultAction}; the others could not be deleted.";
        }

        /// <summary>
        /// Nothing is protected at the drive root, because _filesFolder is null there.
        /// </summary>
        private bool IsCurrentFileListProtected() => _filesFolder?.IsProtected ?? false;

        private void ShowProtectedFileDeleteMessage()
        {
            var path = _filesFolder?.FullPath;
            var message = string.IsNullOrWhiteSpace(path)
                ? "Files in protected system folders are not deleted by FSFreeSize."
                : "Files in protected system folders are not deleted by FSFreeSize.\n\n" + path;
            MessageBox.Show(this, message, "Delete files", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Appending the separator keeps sibling names with a common prefix apart. With folder
        /// "C:\Data", the path "C:\Data\Logs" matches but "C:\Database" does not. Trimming a
        /// trailing separator first avoids doubling it when the folder ends with one.
        /// </summary>
        private static bool IsSameOrBelow(string path, string folder)
        {
            return path.Equals(folder, StringComparison.OrdinalIgnoreCase) ||
                   path.StartsWith(Path.TrimEndingDirectorySeparator(folder) + Path.DirectorySeparatorChar,
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The window handle makes this window the owner of the shell's properties dialog.
        /// </summary>
        private void FolderProperties_Click(object sender, RoutedEventArgs e)
        {
            var handle = new WindowInteropHelper(this).Handle;
            RunShellAction<FolderViewModel>(sender, folder => ShellActions.ShowProperties(handle, folder.FullPath));
        }

        private void FileOpenLocation_Click(object sender, RoutedEventArgs e) => RunShellAction<FileSystemEntryViewModel>(sender, file => ShellActions.ShowInFolder(file.FullPath));

        private void FileProperties_Click(object sender, RoutedEventArgs e)
        {
            var handle = new WindowInteropHelper(this).Handle;
            RunShellAction<FileSystemEntryViewModel>(sender, file => ShellActions.ShowProperties(handle, file.FullPath));
        }

        /// <summary>
        /// Takes the entry from the DataContext of the element the menu opened on. When that is not
        /// a T, nothing runs. Exceptions from the action go through RunGuarded.
        /// </summary>
        private void RunShellAction<T>(object sender, Action<T> action) where T : class
        {
            if (sender is MenuItem { Parent: ContextMenu { PlacementTarget: FrameworkElement { DataContext: T entry } } })
            {
                RunGuarded(() => action(entry));
            }
        }

        /// <summary>
        /// Logs and reports any exception in the status bar instead of letting it reach the
        /// dispatcher. Keyboard deletions also use this path, so they are logged under the same
        /// context-menu message.
        /// </summary>
        private void RunGuarded(Action action)
        {
            try
            {
                action();
            }
            catch (Exception error)
            {
                CrashLogger.WriteException(error, "Context menu action failed");
                StatusText.Text = "The action failed: " + error.Message;
            }
        }

        /// <summary>
        /// Uses the visual parent for Visual nodes and the logical parent otherwise. Elements such
        /// as a Run inside a TextBlock are not Visuals and have no visual parent, so the climb
        /// would otherwise stop at them. Returns null when the top of the tree is reached without a
        /// match.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
        {
            while (current is not null)
            {
                if (current is T match)
                {
                    return match;
                }

                current = current is Visual
                    ? VisualTreeHelper.GetParent(current)
                    : LogicalTreeHelper.GetParent(current);
            }

            return null;
        }

        /// <summary>
        /// A blank path leaves the current list untouched. Otherwise the list is cleared first and
        /// filled in name order. Enumeration is lazy, so an access or I/O error can occur part way
        /// through and leave the files read so far in the list. The last user-chosen sort is
        /// reapplied after filling.
        /// </summary>
        private void LoadFiles(string? directoryPath, long driveTotalBytes)
        {
            if (string.IsNullOrWhiteSpace(directoryPath))
            {
                return;
            }

            RootFiles.Clear();
            try
            {
                var directory = new DirectoryInfo(directoryPath);
                var files = directory.EnumerateFiles("*", VisibleAndHiddenEntries).OrderBy(item => item.Name);
                foreach (var file in files)
                {
                    RootFiles.Add(FileSystemEntryViewModel.FromFile(file, driveTotalBytes));
                }

                ApplyLastFileSort();
                StatusText.Text = $"{RootFiles.Count} files in {directory.FullName}";
            }
            catch (UnauthorizedAccessException)
            {
                StatusText.Text = "Access to this folder was denied.";
            }
            catch (IOException error)
            {
                StatusText.Text = "The folder could not be read: " + error.Message;
            }
            catch (Exception error)
            {
                CrashLogger.WriteException(error, "Loading files failed: " + directoryPath);
                StatusText.Text = "The folder could not be read: " + error.Message;
            }
        }

        /// <summary>
        /// Shows the assembly's informational version when present and a fixed fallback text
        /// otherwise.
        /// </summary>
        private static string GetDisplayVersion()
        {
            return Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
                .InformationalVersion ?? "V1.0000.00.0";
        }

        /// <summary>
        /// The window is capped at 1600 by 1200 and centred in the work area. Example: a 1920 by
        /// 1040 work area gives 1600 by 1040, placed 160 units from the left and at the top.
        /// </summary>
        private void ApplyStartupWindowSize()
        {
            var workArea = SystemParameters.WorkArea;
            Width = Math.Min(1600, workArea.Width);
            Height = Math.Min(1200, workArea.Height);
            Left = workArea.Left + Math.Max(0, (workArea.Width - Width) / 2);
            Top = workArea.Top + Math.Max(0, (workArea.Height - Height) / 2);
        }

        /// <summary>
        /// Each sortable header carries its bound property name in Tag. Clicking the same header
        /// while it sorts ascending switches to descending, and any other click sorts ascending. So
        /// Size sorts ascending on the first click, descending on the second and ascending on the
        /// third.
        /// </summary>
        private void FilesList_HeaderClick(object sender, RoutedEventArgs e)
        {
            var header = e.OriginalSource as GridViewColumnHeader ?? FindAncestor<GridViewColumnHeader>(e.OriginalSource as DependencyObject);
            if (header?.Tag is not string propertyName)
            {
                return;
            }

            _lastFileSortDirection = _lastFileSortProperty == propertyName && _lastFileSortDirection == ListSortDirection.Ascending
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;
            _lastFileSortProperty = propertyName;
            ApplyLastFileSort();
            UpdateFileSortIndicators();
        }

        /// <summary>
        /// The sort is placed on the default collection view of RootFiles, which FilesList
        /// displays, so it survives the clear-and-refill in LoadFiles as long as this is called
        /// again afterwards.
        /// </summary>
        private void ApplyLastFileSort()
        {
            if (string.IsNullOrWhiteSpace(_lastFileSortProperty))
            {
                return;
            }

            var view = CollectionViewSource.GetDefaultView(RootFiles);
            view.SortDescriptions.Clear();
            view.SortDescriptions.Add(new SortDescription(_lastFileSortProperty, _lastFileSortDirection));
            view.Refresh();
        }

        /// <summary>
        /// Maps the header's Tag to a column and ignores unknown tags. The choice is stored in
        /// FolderTreeSorter and applied to the whole active tree. Handled keeps the click from
        /// reaching the tree.
        /// </summary>
        private void FolderSortHeader_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not string propertyName)
            {
                return;
            }

            FolderTreeSortColumn? column = propertyName switch
            {
                "Name" => FolderTreeSortColumn.Name,
                "Size" => FolderTreeSortColumn.Size,
                "Folders" => FolderTreeSortColumn.Folders,
                "Files" => FolderTreeSortColumn.Files,
                "LastChangeTime" => FolderTreeSortColumn.LastChangeTime,
                "DrivePercent" => FolderTreeSortColumn.DrivePercent,
                _ => null
            };
            if (column is null)
            {
                return;
            }

            _lastFolderSortDirection = _lastFolderSortColumn == column && _lastFolderSortDirection == ListSortDirection.Ascending
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;
            _lastFolderSortColumn = column;
            FolderTreeSorter.Set(column.Value, _lastFolderSortDirection);
            ApplyFolderSort(true);
            UpdateFolderSortIndicators();
            e.Handled = true;
        }

        private void UpdateFolderSortIndicators()
        {
            SetSortGlyph(FolderNameSortGlyph, _lastFolderSortColumn == FolderTreeSortColumn.Name, _lastFolderSortDirection);
            SetSortGlyph(FolderSizeSortGlyph, _lastFolderSortColumn == FolderTreeSortColumn.Size, _lastFolderSortDirection);
            SetSortGlyph(FolderFolderCountSortGlyph, _lastFolderSortColumn == FolderTreeSortColumn.Folders, _lastFolderSortDirection);
            SetSortGlyph(FolderFileCountSortGlyph, _lastFolderSortColumn == FolderTreeSortColumn.Files, _lastFolderSortDirection);
            SetSortGlyph(FolderLastChangeSortGlyph, _lastFolderSortColumn == FolderTreeSortColumn.LastChangeTime, _lastFolderSortDirection);
            SetSortGlyph(FolderDriveShareSortGlyph, _lastFolderSortColumn == FolderTreeSortColumn.DrivePercent, _lastFolderSortDirection);
        }

        private void UpdateFileSortIndicators()
        {
            SetSortGlyph(FileNameSortGlyph, _lastFileSortProperty == nameof(FileSystemEntryViewModel.Name), _lastFileSortDirection);
            SetSortGlyph(FileSizeSortGlyph, _lastFileSortProperty == nameof(FileSystemEntryViewModel.SizeBytes), _lastFileSortDirection);
            SetSortGlyph(FileDriveShareSortGlyph, _lastFileSortProperty == nameof(FileSystemEntryViewModel.DrivePercent), _lastFileSortDirection);
            SetSortGlyph(FileModifiedSortGlyph, _lastFileSortProperty == nameof(FileSystemEntryViewModel.Modified), _lastFileSortDirection);
            SetSortGlyph(FileAttributesSortGlyph, _lastFileSortProperty == nameof(FileSystemEntryViewModel.AttributesText), _lastFileSortDirection);
            SetSortGlyph(FilePathSortGlyph, _lastFileSortProperty == nameof(FileSystemEntryViewModel.FullPath), _lastFileSortDirection);
        }
        /// <summary>
        /// Hidden rather than Collapsed keeps the glyph's space, so header widths do not change
        /// when the sort column moves.
        /// </summary>
        private static void SetSortGlyph(TextBlock glyph, bool isActive, ListSortDirection direction)
        {
            glyph.Text = direction == ListSortDirection.Ascending ? "▲" : "▼";
            glyph.Visibility = isActive ? Visibility.Visible : Visibility.Hidden;
        }
        /// <summary>
        /// Sorts the active session's whole tree when recursive is true, or only its top level
        /// otherwise.
        /// </summary>
        private void ApplyFolderSort(bool recursive) => ApplyFolderSort(RootFolders, recursive);
        private static void ApplyFolderSort(ObservableCollection<FolderViewModel> folders, bool recursive)
        {
            FolderTreeSorter.ApplyTo(folders, recursive);
        }

        /// <summary>
        /// Notifications are suppressed before Cancel, so the cancelled controller's final
        /// callbacks cannot write to the header or the controls. The replacement has no callbacks
        /// and stays in use until a drive session supplies its own.
        /// </summary>
        private void ResetFolderSizeCalculations()
        {
            if (_selectedDrive is not null)
            {
                _selectedDrive.IsCalculating = false;
            }
            _folderSizeScanController.SuppressNotifications();
            _folderSizeScanController.Cancel();
            _folderSizeScanController = new FolderSizeScanController(null, null);
            PauseContinueButton.Content = "Pause";
            PauseContinueButton.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Cancels every session's controller and clears each drive's calculating flag before the
        /// sessions are dropped, so none keeps scanning unseen. The current controller is then
        /// reset as well.
        /// </summary>
        private void ResetAllDriveSessions()
        {
            foreach (var session in _driveSessions.Values)
            {
                session.Controller.SuppressNotifications();
                session.Controller.Cancel();
                session.Drive.IsCalculating = false;
            }
            _driveSessions.Clear();
            _activeSession = null;
            ResetFolderSizeCalculations();
        }

        /// <summary>
        /// Each controller's callbacks capture their own session, so progress from a drive that is
        /// not shown still updates that drive's stored header and calculating flag.
        /// </summary>
        private DriveScanSession GetOrCreateDriveSession(DriveViewModel drive)
        {
            if (_driveSessions.TryGetValue(drive.RootPath, out var existing))
            {
                return existing;
            }

            var session = new DriveScanSession(drive);
            session.Controller = new FolderSizeScanController(
                directoryCount => UpdateFoldersHeader(session, directoryCount),
                hasActiveScans => UpdateActiveScanState(session, hasActiveScans));
            _driveSessions.Add(drive.RootPath, session);
            return session;
        }

        /// <summary>
        /// Formats the count with group separators, for example "Folders (12,345)". The dispatcher
        /// call moves the update onto the UI thread, so the controller may invoke this from a
        /// worker thread.
        /// </summary>
        private void UpdateFoldersHeader(DriveScanSession session, long directoryCount)
        {
            Dispatcher.BeginInvoke(() =>
            {
                session.FoldersHeader = $"Folders ({directoryCount:N0})";
                if (ReferenceEquals(session, _activeSession))
                {
                    FoldersHeader = session.FoldersHeader;
                }
            });
        }

        /// <summary>
        /// Reads HasActiveScans again when the queued update runs instead of using the passed flag,
        /// so an update that runs late still reflects the controller's current state.
        /// </summary>
        private void UpdateActiveScanState(DriveScanSession session, bool hasActiveScans)
        {
            Dispatcher.BeginInvoke(() =>
            {
                session.Drive.IsCalculating = session.Controller.HasActiveScans;
                if (ReferenceEquals(session, _activeSession))
                {
                    UpdateActiveSessionControls();
                }
            });
        }

        /// <summary>
        /// Shows Pause/Continue only while the active session is scanning. The label goes back to
        /// "Pause" once scanning stops, so a finished, paused scan does not leave "Continue"
        /// behind.
        /// </summary>
        private void UpdateActiveSessionControls()
        {
            var hasActiveScans = _activeSession?.Controller.HasActiveScans == true;
            if (_activeSession is not null)
            {
                UpdateHiddenFoldersPlaceholder(_activeSession);
            }
            PauseContinueButton.Visibility = hasActiveScans ? Visibility.Visible : Visibility.Hidden;
            if (!hasActiveScans)
            {
                PauseContinueButton.Content = "Pause";
            }
        }

        /// <summary>
        /// A placeholder row stands for the folders hidden by the size filter while the scan is
        /// still running and the filter is above 0. Otherwise any existing placeholder is removed.
        /// It is created once per session, moved back to the end when sorting has moved it, and
        /// renamed to the current stop, for example "Folders &lt; 100 MB".
        /// </summary>
        private void UpdateHiddenFoldersPlaceholder(DriveScanSession session)
        {
            var showPlaceholder = session.Controller.HasActiveScans && MinimumVisibleDrivePercent > 0;
            var placeholderName = "Folders < " + SizeFilterStops[Math.Clamp(SizeFilterSlider.SelectedIndex, 0, SizeFilterStops.Length - 1)].Label;
            if (!showPlaceholder)
            {
                if (session.HiddenFoldersPlaceholder is not null)
                {
                    session.RootFolders.Remove(session.HiddenFoldersPlaceholder);
                    session.HiddenFoldersPlaceholder = null;
                }
                return;
            }

            if (session.HiddenFoldersPlaceholder is null)
            {
                session.HiddenFoldersPlaceholder = FolderViewModel.CreateHiddenFoldersPlaceholder(placeholderName);
                session.RootFolders.Add(session.HiddenFoldersPlaceholder);
                return;
            }

            var currentIndex = session.RootFolders.IndexOf(session.HiddenFoldersPlaceholder);
            if (currentIndex >= 0 && currentIndex != session.RootFolders.Count - 1)
            {
                session.RootFolders.Move(currentIndex, session.RootFolders.Count - 1);
            }
            session.HiddenFoldersPlaceholder.UpdatePlaceholderName(placeholderName);
        }

        private void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Passes the drive root to the detector, and LoadDrives uses the result when building each
        /// DriveViewModel.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static bool IsUsbDrive(string rootPath) => UsbDriveDetector.IsUsbDrive(rootPath);
    }
}
