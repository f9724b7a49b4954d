/*
 * Keeps one drive's scan state together: the drive, its top-level folder items, the scan
 * controller, a header text and an integer slot table whose string keys are compared without
 * regard to case.
 */
using System.Collections.ObjectModel;

namespace FSFreeSize;

public sealed class DriveScanSession(DriveViewModel drive)
{
    public DriveViewModel Drive { get; } = drive;
    public ObservableCollection<FolderViewModel> RootFolders { get; } = [];
    public FolderSizeScanController Controller { get; set; } = new();
    public string FoldersHeader { get; set; } = "Folders (0)";
    public Dictionary<string, int> PieSlots { get; } = new(StringComparer.OrdinalIgnoreCase);
    public FolderViewModel? HiddenFoldersPlaceholder { get; set; }
    public bool IsInitialized { get; set; }
}
