// Stand-in for the Windows GDI screen copy of Melvalin's ScreenCapture, compiled only into the
// non-Windows build: it reads the X display's image through libX11 (32-bit BGRA rows).
using System.Runtime.InteropServices;

namespace Melvalin.Avalonia.ScreenShot;

internal static partial class ScreenCapture
{
	private const string LibX11 = "libX11.so.6";
	private const int ZPixmap = 2;
	// Offsets in the 64-bit XImage struct: data pointer, bytes_per_line.
	private const int XImageDataOffset = 16;
	private const int XImageBytesPerLineOffset = 44;
	private static readonly object X11Sync = new();
	private static IntPtr _display;

	[DllImport(LibX11)] private static extern IntPtr XOpenDisplay(IntPtr name);
	[DllImport(LibX11)] private static extern IntPtr XDefaultRootWindow(IntPtr display);
	[DllImport(LibX11)] private static extern IntPtr XGetImage(IntPtr display, IntPtr drawable, int x, int y, uint width, uint height, ulong planeMask, int format);
	[DllImport(LibX11)] private static extern int XDestroyImage(IntPtr image);
	[DllImport(LibX11)] private static extern int XDefaultScreen(IntPtr display);
	[DllImport(LibX11)] private static extern int XDisplayWidth(IntPtr display, int screen);
	[DllImport(LibX11)] private static extern int XDisplayHeight(IntPtr display, int screen);

	static partial void CopyScreenStandIn(int x, int y, int width, int height, ref byte[]? pixels)
	{
		lock (X11Sync)
		{
			// One connection for the process: a bare X server resets when its last client leaves.
			if (_display == IntPtr.Zero)
				_display = XOpenDisplay(IntPtr.Zero);
			if (_display == IntPtr.Zero)
				throw new InvalidOperationException($"Cannot open the X display \"{Environment.GetEnvironmentVariable("DISPLAY")}\"");

			// Only the part on the X screen is read (X refuses a rectangle reaching past it); the rest
			// stays black, as a screen copy of an area without a monitor does.
			var result = new byte[width * height * 4];
			var screen = XDefaultScreen(_display);
			int left = Math.Max(x, 0), top = Math.Max(y, 0);
			int right = Math.Min(x + width, XDisplayWidth(_display, screen)), bottom = Math.Min(y + height, XDisplayHeight(_display, screen));
			pixels = result;
			if (right <= left || bottom <= top)
				return;
			var image = XGetImage(_display, XDefaultRootWindow(_display), left, top, (uint)(right - left), (uint)(bottom - top), ulong.MaxValue, ZPixmap);
			if (image == IntPtr.Zero)
				throw new InvalidOperationException("XGetImage failed");
			try
			{
				var data = Marshal.ReadIntPtr(image, XImageDataOffset);
				var stride = Marshal.ReadInt32(image, XImageBytesPerLineOffset);
				for (var row = top; row < bottom; row++)
					Marshal.Copy(data + (row - top) * stride, result, ((row - y) * width + (left - x)) * 4, (right - left) * 4);
			}
			finally
			{
				XDestroyImage(image);
			}
		}
	}
}
