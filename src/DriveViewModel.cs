/*
 * Builds a fixed description of one drive from DriveInfo, computing the usage text and percent
 * once. After that only IsCalculating can change, and it raises PropertyChanged so bindings
 * refresh.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;

namespace FSFreeSize;

public sealed class DriveViewModel : INotifyPropertyChanged
{
    private bool _isCalculating;

    public event PropertyChangedEventHandler? PropertyChanged;

    public required string RootPath { get; init; }
    public required string DisplayName { get; init; }
    public required string DriveTypeLabel { get; init; }
    public required string UsageText { get; init; }
    public double UsedPercent { get; init; }
    public long TotalBytes { get; init; }
    public bool IsReady { get; init; }

    public bool IsCalculating
    {
        get => _isCalculating;
        set
        {
            // Returning on an equal value avoids raising PropertyChanged when nothing changed.
            if (_isCalculating == value) return;
            _isCalculating = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCalculating)));
        }
    }

    public static DriveViewModel FromDriveInfo(DriveInfo drive, bool isUsbDrive)
    {
        // A drive that is not ready never has its size properties read, because DriveInfo throws
        // for them; it is shown as "Not ready" with zero usage.
        if (!drive.IsReady)
        {
            return new DriveViewModel
            {
                RootPath = drive.Name,
                DisplayName = drive.Name,
                DriveTypeLabel = GetDriveTypeLabel(drive.DriveType, isUsbDrive),
                UsageText = "Not ready",
                UsedPercent = 0,
                TotalBytes = 0,
                IsReady = false
            };
        }

        // Used space is total minus the space free to the current user. For example, a 500 GB
        // total with 125 GB available gives 375 GB and 75.0 %. The zero check avoids dividing by
        // zero.
        long used = drive.TotalSize - drive.AvailableFreeSpace;
        double usedPercent = drive.TotalSize == 0 ? 0 : used * 100.0 / drive.TotalSize;
        string volumeLabel = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? "Local Disk" : drive.VolumeLabel;
        return new DriveViewModel
        {
            RootPath = drive.Name,
            DisplayName = $"{drive.Name} {volumeLabel}",
            DriveTypeLabel = GetDriveTypeLabel(drive.DriveType, isUsbDrive),
            UsageText = $"{FormatBytes(used)} of {FormatBytes(drive.TotalSize)} used ({usedPercent:N1} %)",
            UsedPercent = usedPercent,
            TotalBytes = drive.TotalSize,
            IsReady = true
        };
    }

    private static string GetDriveTypeLabel(DriveType driveType, bool isUsbDrive)
    {
        // The USB flag overrides the reported type, so a USB disk that reports Fixed still gets
        // the USB label. Unlisted types fall back to their enum name.
        if (isUsbDrive) return "USB";
        return driveType switch
        {
            DriveType.Fixed => "Fixed",
            DriveType.Removable => "USB",
            _ => driveType.ToString()
        };
    }

    private static string FormatBytes(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB", "PB" };
        double value = bytes;
        int unitIndex = 0;
        // Divides by 1024 until the value drops below 1024 or PB is reached, so values beyond that
        // stay in PB. For example, 1,572,864 bytes becomes 1536 KB, then 1.5, shown as "1.5 MB" in
        // the current culture.
        while (value >= 1024 && unitIndex < units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        return $"{value.ToString("N1", CultureInfo.CurrentCulture)} {units[unitIndex]}";
    }
}
