/*
 * Turns shell icons into WPF image sources for project browser items. Items whose runtime type is
 * assignable to IVirtualFileSystemLeaf get the small icon registered for their file extension.
 * Every other item is treated as a folder and gets the large folder icon, open or closed. Both
 * paths go through GetIcon, which asks SHGetFileInfo with SHGFI_USEFILEATTRIBUTES so the shell
 * answers from the name and attribute alone. GetIcon then clones the result and destroys the
 * native handle, and the caller converts the clone into a bitmap of the requested size, 16×16 by
 * default.
 */
using System.Drawing;
using Jalvivex.Workflows.Contracts.Services;
using System.Windows;
using Jalvivex.Workflows.UI.Core.Controls.ProjectBrowser.Enums;
using Clipboard = System.Windows.Clipboard;
using Icon = System.Drawing.Icon;
using Image = System.Drawing.Image;
using ImageSource = System.Windows.Media.ImageSource;
using Size = System.Drawing.Size;

namespace Jalvivex.Workflows.UI.Core.Controls.ProjectBrowser;

internal class ImageService
{
    public static ImageSource GetImageSource(IVirtualFileSystemItem fileSystemItem, ItemState folderType = ItemState.Open)
    {
        if (fileSystemItem.GetType().IsAssignableTo(typeof(IVirtualFileSystemLeaf)))
        {
            // Leaves go through the extension-based overload and always render at 16×16.
            return GetImageSource(fileSystemItem.ResourceIdentifier, new Size(16, 16));
        }

        return GetImageSource(fileSystemItem.ResourceIdentifier, folderType);
    }

    public static ImageSource GetImageSource(string filename, Size size)
    {
        var imageSource = null as ImageSource;
        // Only the extension reaches the shell, so "report.txt" and "notes.txt" both resolve to
        // the ".txt" icon. The small icon is requested whatever size is passed, and
        // BitmapSizeOptions then scales it to that size.
        using var icon = GetIcon(Path.GetExtension(filename), ItemType.File, IconSize.Small, ItemState.Undefined);
        imageSource =
            System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty,
                System.Windows.Media.Imaging.BitmapSizeOptions.FromWidthAndHeight(size.Width, size.Height));
        return imageSource;
    }

public  static Icon GetIcon(string path, ItemType type, IconSize iconSize, ItemState state) {
    // Folders pass the directory attribute. Every other item type passes the fixed literal shown.
    uint fileAttributes = type == ItemType.Folder ? (uint)NativeMethods.FileAttributeFlags.FILE_ATTRIBUTE_DIRECTORY : 0x100u;

    // Attributes based on the Folder State
    uint attributes = (uint)(NativeMethods.FileInfoFlags.SHGFI_ICON | NativeMethods.FileInfoFlags.SHGFI_USEFILEATTRIBUTES);

    // Only a folder in the Open state asks for the open icon. Closed, Undefined or other states
    // get the closed folder icon.
    if (type == ItemType.Folder && state == ItemState.Open) {
        attributes |= (uint)NativeMethods.FileInfoFlags.SHGFI_OPENICON;
    }
    if (iconSize == IconSize.Small) {
        attributes |= (uint)NativeMethods.FileInfoFlags.SHGFI_SMALLICON;
    }
    else {
        attributes |= (uint)NativeMethods.FileInfoFlags.SHGFI_LARGEICON;
    }

    // Get the Folder Icon
    var shellInfo = new NativeMethods.ShellFileInfo();
    var flags = attributes;
    var fileInfoSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(shellInfo);

    // A zero return means the shell found no icon. The last Win32 error is then turned into an
    // exception for the caller.
    if (NativeMethods.Shell32.SHGetFileInfo(path, fileAttributes, out shellInfo, fileInfoSize, flags) == IntPtr.Zero)
    {
        throw System.Runtime.InteropServices.Marshal.GetExceptionForHR(
            System.Runtime.InteropServices.Marshal.GetHRForLastWin32Error());
    }

    try
    {
        // The clone owns its own copy, so the shell's handle can be destroyed in the finally block
        // without invalidating what is returned. Callers own the returned Icon and must dispose
        // it.
        return (Icon)Icon.FromHandle(shellInfo.hIcon).Clone();
    }
    finally
    {
        NativeMethods.User32.DestroyIcon(shellInfo.hIcon);
    }
}

    public static ImageSource GetImageSource(string directory, ItemState folderType)
    {
        return GetImageSource(directory, new Size(16, 16), folderType);
    }

    public static ImageSource GetImageSource(string directory, Size size, ItemState folderType)
    {
        var imageSource = null as ImageSource;
        // The large folder icon is always requested and then scaled down to the requested size.
        using var icon = GetIcon(directory, ItemType.Folder, IconSize.Large, folderType);
        imageSource =
            System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty,
                System.Windows.Media.Imaging.BitmapSizeOptions.FromWidthAndHeight(size.Width, size.Height));
        return imageSource;
    }
}
