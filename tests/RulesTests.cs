/*
 * Checks rules that need no scan: which paths count as protected, the texts of a file row and a
 * drive row, and when ShellActions refuses a delete. The row tests switch the current culture to
 * invariant so that number and date texts compare exactly. The drive test reads the real root
 * drive and derives its expectations from DriveInfo.
 */
using System.Globalization;

namespace FSFreeSize.Tests;

public sealed class RulesTests
{
    [Fact]
    public void ProtectedRuleMatchesItsFolderAndBelowButNotASiblingOrTheRoot()
    {
        // Matching ignores case and a trailing separator and covers everything below the rule's
        // folder, but only at the root: /BootBackup merely shares a prefix, /data/Boot is deeper,
        // and / itself matches nothing.
        Assert.Equal("Boot files.", ProtectedFolderClassifier.GetProtectionText("/Boot"));
        Assert.True(ProtectedFolderClassifier.IsProtected("/boot/grub/"));
        Assert.True(ProtectedFolderClassifier.IsProtected("/System Volume Information/x"));
        Assert.False(ProtectedFolderClassifier.IsProtected("/BootBackup"));
        Assert.False(ProtectedFolderClassifier.IsProtected("/data/Boot"));
        Assert.False(ProtectedFolderClassifier.IsProtected("/"));
    }

    [Fact]
    public void FileRowShowsSizeDriveShareDateAndAttributes()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        using var temp = new TempFolder();
        var modified = new DateTime(2024, 2, 3, 4, 5, 0);
        string path = temp.WriteFile(".settings", 1536, modified);
        // On Unix, .NET reports a dot-named file as Hidden, so adding ReadOnly gives both
        // attributes.
        File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.ReadOnly);

        var row = FileSystemEntryViewModel.FromFile(new FileInfo(path), 6144);
        var unknownDrive = FileSystemEntryViewModel.FromFile(new FileInfo(path), 0);

        Assert.Equal("1.5 KB", row.SizeText);
        Assert.Equal(1536, row.SizeBytes);
        // 1536 is a quarter of 6144, and the text shows it with four decimals; a drive size of 0
        // gives 0 percent.
        Assert.Equal(25, row.DrivePercent);
        Assert.Equal("25.0000 %", row.DrivePercentText);
        Assert.Equal(modified, row.Modified);
        Assert.Equal(modified.ToString("g", CultureInfo.InvariantCulture), row.ModifiedText);
        Assert.Equal("Hidden, Read-only", row.AttributesText);
        Assert.Equal(0, unknownDrive.DrivePercent);
    }

    [Fact]
    public void DriveRowComputesUsageAndTheUsbFlagWinsOverTheDriveType()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var drive = new DriveInfo("/");

        var usb = DriveViewModel.FromDriveInfo(drive, isUsbDrive: true);
        var plain = DriveViewModel.FromDriveInfo(drive, isUsbDrive: false);

        // The used share is (total - free) * 100 / total.
        double usedPercent = (drive.TotalSize - drive.AvailableFreeSpace) * 100.0 / drive.TotalSize;
        Assert.Equal("USB", usb.DriveTypeLabel);
        Assert.Equal(drive.DriveType == DriveType.Fixed ? "Fixed" : drive.DriveType.ToString(), plain.DriveTypeLabel);
        Assert.Equal(usedPercent, usb.UsedPercent, 6);
        Assert.EndsWith($" used ({usedPercent:N1} %)", usb.UsageText);
        Assert.Equal(drive.TotalSize, usb.TotalBytes);
        Assert.True(usb.IsReady);
    }

    [Fact]
    public void DeleteIsRefusedForAMissingFolderAndADriveRoot()
    {
        using var temp = new TempFolder();
        string missing = Path.Combine(temp.Path, "missing");

        // The temp folder exists and has a parent, so it passes; the missing path is named in its
        // refusal, and the path root is refused as a root.
        Assert.Null(ShellActions.GetDeleteRefusal(temp.Path));
        Assert.Contains(missing, ShellActions.GetDeleteRefusal(missing));
        Assert.Contains("root", ShellActions.GetDeleteRefusal(Path.GetPathRoot(temp.Path)!));
    }
}
