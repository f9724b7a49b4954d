using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace FSFreeSize;

/// <summary>
/// The Windows shell actions of the folder and file menus and of the Delete key. Free of WPF
/// types; the window passes its handle as the owner of shell dialogs.
/// </summary>
public static class ShellActions
{
    private const uint FO_DELETE = 0x0003;
    private const ushort FOF_NOCONFIRMATION = 0x0010;
    private const ushort FOF_ALLOWUNDO = 0x0040;
    private const ushort FOF_WANTNUKEWARNING = 0x4000;
    private const uint SHOP_FILEPATH = 0x0002;

    public static void OpenFolder(string path)
        => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });

    public static void OpenCommandPrompt(string path)
        => Process.Start(new ProcessStartInfo("cmd.exe") { WorkingDirectory = path, UseShellExecute = true });

    public static void OpenPowerShell(string path)
        => Process.Start(new ProcessStartInfo("powershell.exe") { WorkingDirectory = path, UseShellExecute = true });

    public static void ShowInFolder(string path)
        => Process.Start("explorer.exe", $"/select,\"{path}\"");

    public static void ShowProperties(IntPtr owner, string path)
        => SHObjectProperties(owner, SHOP_FILEPATH, path, null);

    /// <summary>
    /// Null when the folder may be deleted; else one line that names the path and says why not.
    /// </summary>
    public static string? GetDeleteRefusal(string path)
    {
        if (!Directory.Exists(path))
        {
            return $"{path} no longer exists.";
        }

        // Only a root has no parent.
        return new DirectoryInfo(path).Parent is null
            ? $"{path} is a drive root and cannot be deleted."
            : null;
    }

    /// <summary>
    /// One shell delete of all the paths, to the Recycle Bin unless permanently. The window has
    /// asked already, so the shell asks no second time; callers check afterwards what is gone.
    /// </summary>
    public static void Delete(IntPtr owner, IReadOnlyList<string> paths, bool permanently)
    {
        var operation = new SHFILEOPSTRUCT
        {
            hwnd = owner,
            wFunc = FO_DELETE,
            // The list is separated and ended by NUL characters; marshalling adds the final one.
            pFrom = string.Join("\0", paths) + "\0",
            fFlags = permanently
                ? FOF_NOCONFIRMATION
                : (ushort)(FOF_NOCONFIRMATION | FOF_ALLOWUNDO | FOF_WANTNUKEWARNING)
        };
        SHFileOperation(ref operation);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        public string? lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool SHObjectProperties(IntPtr hwnd, uint shopObjectType, string pszObjectName, string? pszPropertyPage);
}
