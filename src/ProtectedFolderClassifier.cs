/*
 * Decides whether a path is one of a fixed set of Windows system folders, or lies anywhere beneath
 * one, and returns the explanatory message for it. The path is made relative to its drive root and
 * matched case-insensitively against each rule in order, with the first match winning. A drive
 * root, a blank path or a path that cannot be normalised is never protected.
 */
using System.IO;

namespace FSFreeSize;

public static class ProtectedFolderClassifier
{
    private const string DefaultMessage = "Protected system folder. FSFreeSize calculates its size, but does not expand or delete it.";

    /// <summary>
    /// Rules are relative to any drive root, so Windows\WinSxS matches on every drive. catroot2
    /// needs its own entry because the catroot check requires a separator right after the name.
    /// </summary>
    private static readonly ProtectedFolderRule[] Rules =
    [
        new("Windows\\WinSxS", "Windows component store. Clean it with Windows cleanup tools, not by deleting files manually."),
        new("Windows\\servicing", "Windows servicing store. Clean it with Windows cleanup tools, not by deleting files manually."),
        new("Windows\\Installer", "Windows Installer cache. Deleting it can break repair, uninstall and update operations."),
        new("Windows\\System32\\DriverStore", "Windows driver store. Remove obsolete drivers with Windows tools, not manually."),
        new("Windows\\System32\\config", "Windows registry hives and system configuration."),
        new("Windows\\System32\\catroot", "Windows catalog database used for updates and signatures."),
        new("Windows\\System32\\catroot2", "Windows catalog database used for updates and signatures."),
        new("Windows\\assembly", "Global Assembly Cache used by .NET and installed applications."),
        new("Windows\\Microsoft.NET\\assembly", "Global Assembly Cache used by .NET and installed applications."),
        new("Program Files\\WindowsApps", "Microsoft Store application packages. Manage them through Windows settings."),
        new("System Volume Information", "System restore, indexing and volume metadata."),
        new("Recovery", "Windows recovery environment."),
        new("Boot", "Boot files."),
        new("EFI", "EFI boot files.")
    ];

    public static bool IsProtected(string fullPath)
    {
        return GetProtectionText(fullPath) != null;
    }

    public static string? GetProtectionText(string fullPath)
    {
        var relativePath = GetDriveRelativePath(fullPath);

        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return null;
        }

        foreach (var rule in Rules)
        {
            if (IsSameOrBelow(relativePath, rule.RelativePath))
            {
                return rule.Message;
            }
        }

        return null;
    }

    /// <summary>
    /// Example: C:\Windows\WinSxS\ becomes Windows\WinSxS. Any exception during normalisation is
    /// swallowed and treated as not protected.
    /// </summary>
    private static string? GetDriveRelativePath(string fullPath)
    {
        try
        {
            var full = Path.GetFullPath(fullPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var root = Path.GetPathRoot(full);

            if (string.IsNullOrWhiteSpace(root) || full.Length <= root.Length)
            {
                return null;
            }

            return full[root.Length..]
                .Trim(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Needs an exact match or a separator right after the rule, so Bootstrap does not match Boot
    /// while Boot\fonts does.
    /// </summary>
    private static bool IsSameOrBelow(string path, string folder)
    {
        return path.Equals(folder, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(folder + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private sealed class ProtectedFolderRule
    {
        public ProtectedFolderRule(string relativePath, string message)
        {
            // Separators are normalised once here so rule paths compare against paths that use
            // only the primary separator.
            RelativePath = relativePath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            Message = string.IsNullOrWhiteSpace(message) ? DefaultMessage : message;
        }

        public string RelativePath { get; }
        public string Message { get; }
    }
}
