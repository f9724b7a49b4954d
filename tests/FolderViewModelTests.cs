/*
 * Tests FolderViewModel and FolderTreeSorter on real temporary folders: subfolders loaded in place
 * of a Loading... placeholder, protected folders that never expand, sorting with name tie-breaks
 * and message rows last, removals taken off every ancestor, and refreshing a folder deleted from
 * disk. CreateFolder registers a completed node first, so a view model gets a known size without
 * any scan.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace FSFreeSize.Tests;

/// <summary>
/// FolderTreeSorter keeps its column in static state, so every test that sorts, or loads children
/// (which sorts them), stays in this one class, whose tests xunit runs one after another.
/// </summary>
public sealed class FolderViewModelTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    [Fact]
    public async Task SelectingAFolderLoadsItsRealSubfoldersInPlaceOfLoading()
    {
        using var temp = new TempFolder();
        Directory.CreateDirectory(Path.Combine(temp.Path, "root", "alpha", "inner"));
        Directory.CreateDirectory(Path.Combine(temp.Path, "root", "beta"));
        var controller = new FolderSizeScanController();
        try
        {
            var folder = FolderViewModel.FromDirectory(new DirectoryInfo(Path.Combine(temp.Path, "root")), 1000, controller);
            // A new folder holds one placeholder child, so it has a child before its subfolders
            // are read.
            Assert.Equal(["Loading..."], folder.Children.Select(child => child.Name));

            await folder.EnsureChildrenLoadedForDetailsAsync();

            // Loaded children come in the sorter's current order, hence Order(); each points back
            // at its parent and gets its own placeholder, so only one level is read.
            Assert.Equal(["alpha", "beta"], folder.Children.Select(child => child.Name).Order());
            Assert.All(folder.Children, child => Assert.True(child.IsRealFolder));
            Assert.All(folder.Children, child => Assert.Same(folder, child.Parent));
            var alpha = folder.Children.Single(child => child.Name == "alpha");
            Assert.Equal(["Loading..."], alpha.Children.Select(child => child.Name));
        }
        finally
        {
            controller.Cancel();
        }
    }

    [Fact]
    public void ProtectedFolderHasNoExpanderAndDoesNotStayExpanded()
    {
        var controller = new FolderSizeScanController();
        // /EFI need not exist, because the test expects protection to follow from the path alone.
        var folder = FolderViewModel.FromDirectory(new DirectoryInfo("/EFI"), 1000, controller);

        // The expand request is overruled, and the folder keeps no children, not even a
        // placeholder.
        folder.IsExpanded = true;

        Assert.True(folder.IsProtected);
        Assert.Equal("EFI boot files.", folder.ProtectionText);
        Assert.False(folder.IsExpanded);
        Assert.Empty(folder.Children);
    }

    [Fact]
    public void SorterOrdersByColumnBreaksTiesByNameAndKeepsMessageRowsLast()
    {
        using var temp = new TempFolder();
        var controller = new FolderSizeScanController();
        var parent = CreateFolder(temp, controller, "parent", 40);
        // The placeholder row starts first; the sort must put it last in either direction.
        var folders = new ObservableCollection<FolderViewModel>
        {
            FolderViewModel.CreateHiddenFoldersPlaceholder("Folders < 10 MB"),
            CreateFolder(temp, controller, "c", 10),
            CreateFolder(temp, controller, "b", 30),
            CreateFolder(temp, controller, "a", 10),
            parent
        };
        parent.Children.Add(CreateFolder(temp, controller, "parent/x", 1));
        parent.Children.Add(CreateFolder(temp, controller, "parent/y", 2));

        // Ascending by size: a and c tie at 10 and go by name, then come b at 30 and parent at 40.
        FolderTreeSorter.Set(FolderTreeSortColumn.Size, ListSortDirection.Ascending);
        FolderTreeSorter.ApplyTo(folders, recursive: false);
        Assert.Equal(["a", "c", "b", "parent", "Folders < 10 MB"], folders.Select(folder => folder.Name));

        // Descending reverses the name tie-break as well (c before a), and recursive: true also
        // sorts parent's children, y at 2 before x at 1.
        FolderTreeSorter.Set(FolderTreeSortColumn.Size, ListSortDirection.Descending);
        FolderTreeSorter.ApplyTo(folders, recursive: true);
        Assert.Equal(["parent", "b", "c", "a", "Folders < 10 MB"], folders.Select(folder => folder.Name));
        Assert.Equal(["y", "x"], parent.Children.Select(folder => folder.Name));
    }

    [Fact]
    public async Task DeletingFilesAndFoldersTakesTheirTotalsOffEveryAncestor()
    {
        using var temp = new TempFolder();
        var time = new DateTime(2024, 3, 4, 5, 6, 7);
        temp.WriteFile("root/a.bin", 100, time);
        temp.WriteFile("root/child/b.bin", 200, time);
        temp.WriteFile("root/child/deep/c.bin", 300, time);
        using var finished = new ManualResetEventSlim();
        var controller = new FolderSizeScanController(null, hasActiveScans =>
        {
            if (!hasActiveScans) finished.Set();
        });
        try
        {
            var root = FolderViewModel.FromDirectory(new DirectoryInfo(Path.Combine(temp.Path, "root")), 10_000, controller);
            // The scan finishes before the children load, so child's 500 (200 + 300) is a complete
            // total.
            root.StartSizeCalculation(ownThread: true);
            Assert.True(finished.Wait(Timeout));
            await root.EnsureChildrenLoadedForDetailsAsync();
            var child = Assert.Single(root.Children);
            Assert.Equal(500, child.SizeBytes);

            // As the file list does when b.bin in the child is deleted.
            child.ApplyRemoval(ScanTotals.Empty.AddFile(200, time));
            // Taking the 200-byte file off child leaves 300 there and lowers root from 600 to 400.
            Assert.Equal(300, child.SizeBytes);
            Assert.Equal(400, root.SizeBytes);

            // Removing child takes its 300 bytes, its file and its folders off root, leaving only
            // a.bin: 100 bytes, one file, no folders. 100 out of the 10_000 passed to
            // FromDirectory as the drive size is 1 percent.
            root.RemoveDeletedChild(child);

            Assert.Empty(root.Children);
            Assert.Equal(new ScanTotals(100, 1, 0, time), root.CurrentTotals);
            Assert.Equal(100, root.SizeBytes);
            Assert.Equal(1, root.DrivePercent, 6);
        }
        finally
        {
            controller.Cancel();
        }
    }

    [Fact]
    public async Task RefreshingAFolderDeletedFromDiskShowsMissing()
    {
        using var temp = new TempFolder();
        string path = Path.Combine(temp.Path, "gone");
        Directory.CreateDirectory(Path.Combine(path, "child"));
        var controller = new FolderSizeScanController();
        var folder = FolderViewModel.FromDirectory(new DirectoryInfo(path), 1000, controller);
        // The folder is deleted after its view model is built, so the refresh finds the path gone.
        Directory.Delete(path, recursive: true);

        await folder.RefreshAsync();

        // A vanished folder shows Missing and drops its children.
        Assert.Equal("Missing", folder.SizeText);
        Assert.Empty(folder.Children);
    }

    /// <summary>
    /// A folder whose scan node the controller already holds as complete, as after a finished scan.
    /// </summary>
    private static FolderViewModel CreateFolder(TempFolder temp, FolderSizeScanController controller, string name, long bytes)
    {
        var directory = Directory.CreateDirectory(Path.Combine(temp.Path, name));
        // The node is registered under FullName, the same path the view model is built from, and
        // marked complete as a finished scan would leave it.
        controller.GetOrAddDirectory(directory.FullName).SetComplete(new ScanTotals(bytes, 0, 0, null));
        return FolderViewModel.FromDirectory(directory, 1000, controller);
    }
}
