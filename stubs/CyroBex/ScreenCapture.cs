// Stand-in for the Windows-only screen capture (user32 GetSystemMetrics and GDI+ Bitmap/Graphics from
// System.Drawing.Common), compiled only into the non-Windows build: it reads the X display's image
// through libX11 and encodes it as PNG with SkiaSharp.
using System.Runtime.InteropServices;
using SkiaSharp;

namespace System.Drawing
{
	public sealed class Bitmap : IDisposable
	{
		internal readonly SKBitmap Pixels;

		public Bitmap(int width, int height)
		{
			Pixels = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque));
		}

		/// <summary>
		/// The format is ignored and PNG is always written, unlike System.Drawing, which encodes in
		/// the given format.
		/// </summary>
		public void Save(Stream stream, Imaging.ImageFormat format)
		{
			using var image = SKImage.FromBitmap(Pixels);
			using var data = image.Encode(SKEncodedImageFormat.Png, 100);
			data.SaveTo(stream);
		}

		public void Dispose() => Pixels.Dispose();
	}

	public sealed class Graphics : IDisposable
	{
		private readonly Bitmap _target;

		private Graphics(Bitmap target) => _target = target;

		public static Graphics FromImage(Bitmap image) => new(image);

		public void CopyFromScreen(int sourceX, int sourceY, int destinationX, int destinationY, Size blockRegionSize)
			=> X11Screen.Copy(_target.Pixels, sourceX, sourceY, destinationX, destinationY, blockRegionSize.Width, blockRegionSize.Height);

		public void Dispose()
		{
		}
	}

	internal static class X11Screen
	{
		private const string LibX11 = "libX11.so.6";

		[DllImport(LibX11)] private static extern IntPtr XOpenDisplay(IntPtr name);
		[DllImport(LibX11)] private static extern int XDefaultScreen(IntPtr display);
		[DllImport(LibX11)] private static extern IntPtr XDefaultRootWindow(IntPtr display);
		[DllImport(LibX11)] private static extern int XDisplayWidth(IntPtr display, int screen);
		[DllImport(LibX11)] private static extern int XDisplayHeight(IntPtr display, int screen);
		[DllImport(LibX11)] private static extern IntPtr XGetImage(IntPtr display, IntPtr drawable, int x, int y, uint width, uint height, ulong planeMask, int format);
		[DllImport(LibX11)] private static extern int XDestroyImage(IntPtr image);

		private static readonly object Sync = new();
		private static IntPtr _display;

		private const int ZPixmap = 2;
		// Offsets in the 64-bit XImage struct: data pointer, bytes_per_line.
		private const int DataOffset = 16;
		private const int BytesPerLineOffset = 44;

		public static int Metric(int index)
		{
			lock (Sync)
			{
				var display = Open();
				var screen = XDefaultScreen(display);
				return index == 0 ? XDisplayWidth(display, screen) : XDisplayHeight(display, screen);
			}
		}

		public static void Copy(SKBitmap target, int sourceX, int sourceY, int destinationX, int destinationY, int width, int height)
		{
			lock (Sync)
			{
				var display = Open();
				var image = XGetImage(display, XDefaultRootWindow(display), sourceX, sourceY, (uint)width, (uint)height, ulong.MaxValue, ZPixmap);
				if (image == IntPtr.Zero)
					throw new InvalidOperationException("XGetImage failed");
				try
				{
					var data = Marshal.ReadIntPtr(image, DataOffset);
					var stride = Marshal.ReadInt32(image, BytesPerLineOffset);
					var row = new byte[width * 4];
					for (var y = 0; y < height && destinationY + y < target.Height; y++)
					{
						Marshal.Copy(data + y * stride, row, 0, row.Length);
						var dst = target.GetPixels() + (destinationY + y) * target.RowBytes + destinationX * 4;
						Marshal.Copy(row, 0, dst, Math.Min(row.Length, (target.Width - destinationX) * 4));
					}
				}
				finally
				{
					XDestroyImage(image);
				}
			}
		}

		// One connection for the process: a bare X server resets when its last client leaves, and
		// refuses connections while it does.
		private static IntPtr Open()
		{
			if (_display == IntPtr.Zero)
				_display = XOpenDisplay(IntPtr.Zero);
			return _display != IntPtr.Zero ? _display : throw new InvalidOperationException($"Cannot open the X display \"{Environment.GetEnvironmentVariable("DISPLAY")}\"");
		}
	}
}

namespace System.Drawing.Imaging
{
	public sealed class ImageFormat
	{
		public static ImageFormat Png { get; } = new();
	}
}

namespace CyroBex.Services
{
	public partial class ScreenshotService
	{
		/// <summary>
		/// Index 0 gives the width and any other index the height, unlike user32, where each index
		/// names its own metric.
		/// </summary>
		private static int GetSystemMetrics(int nIndex) => System.Drawing.X11Screen.Metric(nIndex);
	}
}
