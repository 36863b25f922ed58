using System;
using System.Runtime.InteropServices;

namespace Jalvivex.Workflows.UI.Core.NativeMethods;

/// <summary>File attributes SHGetFileInfo matches icons by when SHGFI_USEFILEATTRIBUTES is set.</summary>
[Flags]
public enum FileAttributeFlags : uint
{
    FILE_ATTRIBUTE_DIRECTORY = 0x10
}

/// <summary>SHGetFileInfo request flags.</summary>
[Flags]
public enum FileInfoFlags : uint
{
    SHGFI_LARGEICON = 0x0,
    SHGFI_SMALLICON = 0x1,
    SHGFI_OPENICON = 0x2,
    SHGFI_USEFILEATTRIBUTES = 0x10,
    SHGFI_ICON = 0x100
}

/// <summary>SHFILEINFO as SHGetFileInfo fills it.</summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
public struct ShellFileInfo
{
    public IntPtr hIcon;
    public int iIcon;
    public uint dwAttributes;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
    public string szDisplayName;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
    public string szTypeName;
}

/// <summary>shell32.dll: file and folder icons for the project browser, and telling the shell that file associations changed.</summary>
public static class Shell32
{
    public const int SHCNE_ASSOCCHANGED = 0x08000000;
    public const uint SHCNF_IDLIST = 0x0;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, out ShellFileInfo psfi, uint cbFileInfo, uint uFlags);

    [DllImport("shell32.dll")]
    public static extern void SHChangeNotify(int wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);
}
