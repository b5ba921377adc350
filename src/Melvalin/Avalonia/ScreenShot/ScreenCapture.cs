using System;
using System.IO;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Melvalin.Avalonia.ScreenShot;

/// <summary>
/// Copies an area of the screen (physical pixels) and encodes it as PNG. Windows reads the screen
/// through GDI; a build for another platform supplies CopyScreenStandIn (stubs/Melvalin).
/// </summary>
internal static partial class ScreenCapture
{
    public static byte[] CapturePng(PixelRect area)
    {
        byte[]? pixels = null;
        // pixels stays null unless CopyScreenStandIn fills it, and only then is the GDI copy used.
        CopyScreenStandIn(area.X, area.Y, area.Width, area.Height, ref pixels);
        pixels ??= CopyScreenGdi(area.X, area.Y, area.Width, area.Height);
        // The array must hold Width * Height * 4 bytes of BGRA rows, for example 8,294,400 bytes
        // for 1920 by 1080.
        return EncodePng(pixels, area.Width, area.Height);
    }

    /// <summary>
    /// Fills pixels with the area as 32-bit BGRA rows, or leaves it null for the GDI path.
    /// </summary>
    static partial void CopyScreenStandIn(int x, int y, int width, int height, ref byte[]? pixels);

    private static byte[] EncodePng(byte[] bgra, int width, int height)
    {
        // Marked opaque so that the alpha byte of the screen copy is not taken as transparency.
        using var bitmap = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
        using (var buffer = bitmap.Lock())
        {
            // The copy goes row by row because RowBytes may be larger than width * 4. A 100-pixel
            // row moves 400 bytes into the start of each destination row.
            for (var row = 0; row < height; row++)
                Marshal.Copy(bgra, row * width * 4, buffer.Address + row * buffer.RowBytes, width * 4);
        }

        using var stream = new MemoryStream();
        bitmap.Save(stream);
        return stream.ToArray();
    }

    private static byte[] CopyScreenGdi(int x, int y, int width, int height)
    {
        var screenDc = GetDC(IntPtr.Zero);
        var memoryDc = CreateCompatibleDC(screenDc);
        var bitmap = CreateCompatibleBitmap(screenDc, width, height);
        // Selecting the bitmap into the memory DC makes BitBlt draw into it. previous is kept so
        // it can be put back.
        var previous = SelectObject(memoryDc, bitmap);
        try
        {
            if (!BitBlt(memoryDc, 0, 0, width, height, screenDc, x, y, SrcCopy | CaptureBlt))
                throw new InvalidOperationException("BitBlt failed: " + Marshal.GetLastWin32Error());

            var info = new BitmapInfoHeader
            {
                Size = (uint)Marshal.SizeOf<BitmapInfoHeader>(),
                Width = width,
                // A negative height gives top-down rows.
                Height = -height,
                Planes = 1,
                BitCount = 32
            };
            var pixels = new byte[width * height * 4];
            // The bitmap is deselected before GetDIBits, which expects a bitmap that is not
            // selected into a device context.
            SelectObject(memoryDc, previous);
            if (GetDIBits(memoryDc, bitmap, 0, (uint)height, pixels, ref info, 0) == 0)
                throw new InvalidOperationException("GetDIBits failed");
            return pixels;
        }
        finally
        {
            // Objects are freed in reverse order of creation: the bitmap, then the memory DC, then
            // the screen DC taken with GetDC.
            DeleteObject(bitmap);
            DeleteDC(memoryDc);
            ReleaseDC(IntPtr.Zero, screenDc);
        }
    }

    private const uint SrcCopy = 0x00CC0020;
    private const uint CaptureBlt = 0x40000000;

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public uint Size;
        public int Width;
        public int Height;
        public ushort Planes;
        public ushort BitCount;
        public uint Compression;
        public uint SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public uint ClrUsed;
        public uint ClrImportant;
    }

    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr hDc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleBitmap(IntPtr hDc, int width, int height);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr hDc, IntPtr obj);
    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report why BitBlt failed.
    /// </summary>
    [DllImport("gdi32.dll", SetLastError = true)] private static extern bool BitBlt(IntPtr hDest, int xDest, int yDest, int width, int height, IntPtr hSrc, int xSrc, int ySrc, uint rop);
    [DllImport("gdi32.dll")] private static extern int GetDIBits(IntPtr hDc, IntPtr bitmap, uint start, uint lines, byte[] bits, ref BitmapInfoHeader info, uint usage);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr hDc);
}
