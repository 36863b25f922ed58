using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Jalvivex.Workflows.Tasks.Windows.NativeMethods;


namespace Jalvivex.Workflows.Tasks.Windows.Services;

/// <summary>
/// Captures windows with GDI and returns GDI+ images. The caller owns and disposes every returned
/// image.
/// </summary>
public class ScreenCaptureService
{
    public async Task<Image> CaptureScreenAsync(bool useGreyScale = false) => await CaptureWindowAsync(User32.GetDesktopWindow(), useGreyScale);

    public async Task<Image> CaptureWindowAsync(IntPtr handle, bool useGreyScale = false)
    {
        // get te hDC of the target window
        var hdcSrc = User32.GetWindowDC(handle);
        // get the size
        User32.RECT windowRect = new User32.RECT();
        // GetWindowDC covers the whole window including its frame, so the bitmap is sized from the
        // full window rectangle.
        User32.GetWindowRect(handle, ref windowRect);
        int width = windowRect.right - windowRect.left;
        int height = windowRect.bottom - windowRect.top;
        // create a device context we can copy to
        IntPtr hdcDest = Gdi32.CreateCompatibleDC(hdcSrc);
        // create a bitmap we can copy it to
        IntPtr hBitmap = Gdi32.CreateCompatibleBitmap(hdcSrc, width, height);
        // select the bitmap object
        IntPtr hOld = Gdi32.SelectObject(hdcDest, hBitmap);

        // bitblt over
        Gdi32.BitBlt(hdcDest, 0, 0, width, height, hdcSrc, 0, 0, (int)TernaryRasterOperations.SRCCOPY);
        // restore selection
        Gdi32.SelectObject(hdcDest, hOld);
        // clean up
        Gdi32.DeleteDC(hdcDest);
        // The bitmap must be deselected from hdcDest before the DCs are released and before
        // Image.FromHbitmap reads it. The GDI bitmap handle is not owned by the Image, so it is
        // deleted separately.
        User32.ReleaseDC(handle, hdcSrc);
        // get a .NET image object for it
        Image img = Image.FromHbitmap(hBitmap);
        // free up the Bitmap object
        Gdi32.DeleteObject(hBitmap);

        if (useGreyScale)
        {
            // Greyscale produces a new bitmap, so the colour capture is disposed here.
            var value = ConvertToGrayScale(img);
            img.Dispose();
            return value;
        }

        return img;
    }

    public async Task CaptureWindowToFileAsync(IntPtr handle, string filename, ImageFormat format, bool useGreyScale = false)
    {
        using var image = await CaptureWindowAsync(handle, useGreyScale);

        image.Save(filename, format);
    }

    public async Task CaptureScreenToFileAsync(string filename, ImageFormat format, bool useGreyScale = false)
    {
        using var image = await CaptureScreenAsync(useGreyScale);
        image.Save(filename, format);
    }

    public async Task<Bitmap> CaptureCenterAsync(Process process) => await CaptureCenterAsync(process.MainWindowHandle);

    /// <summary>
    /// Gets the 400x400 image at the center of the window.
    /// </summary>
    /// <param name="handle">The handle.</param>
    /// <returns></returns>
    public async Task<Bitmap> CaptureCenterAsync(IntPtr handle)
    {
        using var sourceImg = await CaptureWindowAsync(handle) as Bitmap;
        // The crop is centred on the window. For a 1000x800 window it starts at (300,200).
        var crop = new Rectangle(sourceImg.Width / 2 - 200, sourceImg.Height / 2 - 200, 400, 400);
        var targetImg = new Bitmap(crop.Width, crop.Height);
        using var g = Graphics.FromImage(targetImg);
        g.DrawImage(sourceImg, new Rectangle(0, 0, targetImg.Width, targetImg.Height),
            crop, GraphicsUnit.Pixel);

        return targetImg;
    }

    public async Task<Bitmap> CaptureRectangleAsync(IntPtr handle, int x, int y, int w, int h, bool useGreyScale = false)
    {
        // Coordinates are relative to the window's top-left corner, frame included. Greyscale is
        // applied before cropping.
        using var sourceImg = await CaptureWindowAsync(handle, useGreyScale) as Bitmap;
        var crop = new Rectangle(x, y, w, h);
        var targetImg = new Bitmap(crop.Width, crop.Height);
        using var g = Graphics.FromImage(targetImg);
        g.DrawImage(sourceImg, new Rectangle(0, 0, targetImg.Width, targetImg.Height),
            crop, GraphicsUnit.Pixel);

        return targetImg;
    }

    /// <summary>
    /// Returns a list of top-level windows that belong to a process
    /// </summary>
    /// <param name="pid">Id of the process whose windows to return</param>
    /// <returns>List of the process's top-level windows</returns>
    public static List<IntPtr> GetRootWindowsOfProcess(int pid)
    {
        // With IntPtr.Zero as parent, EnumChildWindows lists the top-level windows.
        List<IntPtr> rootWindows = GetChildWindows(IntPtr.Zero);
        List<IntPtr> dsProcRootWindows = new List<IntPtr>();
        foreach (IntPtr hWnd in rootWindows)
        {
            User32.GetWindowThreadProcessId(hWnd, out uint lpdwProcessId);
            if (lpdwProcessId == pid)
                dsProcRootWindows.Add(hWnd);
        }
        return dsProcRootWindows;
    }

    /// <summary>
    /// Returns a list of child windows
    /// </summary>
    /// <param name="parent">Parent of the windows to return</param>
    /// <returns>List of child windows</returns>
    public static List<IntPtr> GetChildWindows(IntPtr parent)
    {
        List<IntPtr> result = new List<IntPtr>();
        // The handle lets the native callback reach the managed list through the lParam. It is
        // freed once the synchronous enumeration returns.
        GCHandle listHandle = GCHandle.Alloc(result);
        try
        {
            // The delegate is held in a local, so it stays alive for the whole call.
            var childProc = new User32.Win32Callback(EnumWindow);
            User32.EnumChildWindows(parent, childProc, GCHandle.ToIntPtr(listHandle));
        }
        finally
        {
            if (listHandle.IsAllocated)
                listHandle.Free();
        }
        return result;
    }

    /// <summary>
    /// Callback method to be used when enumerating windows.
    /// </summary>
    /// <param name="handle">Handle of the next window</param>
    /// <param name="pointer">Pointer to a GCHandle that holds a reference to the list to fill</param>
    /// <returns>True to continue the enumeration</returns>
    private static bool EnumWindow(IntPtr handle, IntPtr pointer)
    {
        GCHandle gch = GCHandle.FromIntPtr(pointer);
        List<IntPtr>? list = gch.Target as List<IntPtr>;
        if (list == null)
        {
            throw new InvalidCastException("GCHandle Target could not be cast as List<IntPtr>");
        }
        list.Add(handle);
        return true;
    }

    public static Image ConvertToGrayScale(Image bitmap) => ConvertToGrayScale2((Bitmap)bitmap);

    public static unsafe Bitmap ConvertToGrayScale2(Bitmap original)
    {
        var newBitmap = new Bitmap(original.Width, original.Height);
        var originalData = original.LockBits(new Rectangle(0, 0, original.Width, original.Height),
            ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        var newData = newBitmap.LockBits(new Rectangle(0, 0, newBitmap.Width, newBitmap.Height),
            ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);

        var bytesPerPixel = 3;
        var heightInPixels = original.Height;
        var widthInBytes = original.Width * bytesPerPixel;
        var originalPointer = (byte*)originalData.Scan0.ToPointer();
        var newPointer = (byte*)newData.Scan0.ToPointer();
        var heightInt = heightInPixels;
        var widthInt = widthInBytes;
        // Each row is written by only one iteration, so rows can be processed in parallel without
        // locks.
        Parallel.For(0, heightInt, y =>
        {
            // Stride is used instead of widthInBytes because rows can carry padding.
            var currentLine = originalPointer + (y * originalData.Stride);
            var newLine = newPointer + (y * newData.Stride);
            for (var x = 0; x < widthInt; x += bytesPerPixel)
            {
                // 24bpp pixels are stored as blue, green, red.
                var b = currentLine[x];
                var g = currentLine[x + 1];
                // The weights sum to 1, so the result stays within 0..255. For r=50, g=200, b=100
                // the grey value is 15+118+11=144.
                var r = (byte)((currentLine[x + 2] * .3) + (g * .59) + (b * .11));
                newLine[x] = r;
                newLine[x + 1] = r;
                newLine[x + 2] = r;
            }
        });
        original.UnlockBits(originalData);
        newBitmap.UnlockBits(newData);

        return newBitmap;
    }
}
