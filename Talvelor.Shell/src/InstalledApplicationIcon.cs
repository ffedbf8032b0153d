using System;
using System.Runtime.InteropServices;
using System.Threading;
using Talvelor.Shell.Core.Native;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using static Talvelor.Shell.ScreenCapture;

namespace Talvelor.Shell;

// The Windows SDK's global `Com` namespace would otherwise hide the helper class.
using Com = Talvelor.Shell.Native.Com;

/// <summary>
/// Reads an installed application's icon and returns it as pixels or as a
/// base64-encoded PNG. Drawing runs on a background STA thread with a timeout.
/// </summary>
internal static partial class InstalledApplicationIcon
{
	public static string Read(string path)
	{
		string result = "";
		var thread = new Thread(() =>
		{
			try { result = Pixels(path); } catch { }
		})
		{ IsBackground = true };
		thread.SetApartmentState(ApartmentState.STA);
		thread.Start();
		if (!thread.Join(TimeSpan.FromSeconds(5))) return "";
		return result;
	}

	/// <summary>Premultiplied pixels of the icon at the given size, drawn on an STA thread.</summary>
	public static Pixels Premultiplied(string path, int size)
	{
		Pixels result = null;
		var thread = new Thread(() =>
		{
			try { result = Draw(path, size); } catch { }
		})
		{ IsBackground = true };
		thread.SetApartmentState(ApartmentState.STA);
		thread.Start();
		if (!thread.Join(TimeSpan.FromSeconds(5))) return null;
		return result;
	}

	private static string Pixels(string path)
	{
		var image = Draw(path, 64);
		if (image == null) return "";
		var bytes = image.Bgra;
		for (int i = 0; i < bytes.Length; i += 4)
		{
			var a = bytes[i + 3];
			if (a == 0 || a == 255) continue;
			for (var c = 0; c < 3; c++)
				bytes[i + c] = (byte)Math.Min(255, (bytes[i + c] * 255 + bytes[i + 3] / 2) / bytes[i + 3]);
		}
		return Convert.ToBase64String(Png.Encode(image, true));
	}

	private static readonly Guid ImageFactory = new("bcc18b79-ba16-442f-80c4-8a59c30c463b");

	/// <summary>
	/// The shell's icon for the path at size x size (IShellItemImageFactory.GetImage), read back as
	/// top-down 32-bit premultiplied pixels; null when the shell has none.
	/// </summary>
	private static unsafe Pixels? Draw(string path, int size)
	{
		if (Com.Failed(Com.SHCreateItemFromParsingName(path, 0, ImageFactory, out var factory)) || factory == 0) return null;
		nint bitmap = 0;
		try
		{
			// SIZE goes by value, in one register; 4 is SIIGBF_ICONONLY.
			var want = new Size { Width = size, Height = size };
			if (Com.Failed(Com.Call(factory, 3, *(nint*)&want, 4, (nint)(&bitmap))) || bitmap == 0) return null;
			if (GetObjectW(bitmap, sizeof(Bitmap), out var shape) == 0 || shape.Width <= 0 || shape.Height == 0) return null;
			int width = shape.Width, height = Math.Abs(shape.Height);
			// A negative height asks for the rows top-down.
			var header = new BitmapInfoHeader
			{
				Size = sizeof(BitmapInfoHeader), Width = width, Height = -height, Planes = 1, BitCount = 32,
			};
			var bgra = new byte[width * height * 4];
			var screen = GetDC(0);
			try
			{
				if (GetDIBits(screen, bitmap, 0, (uint)height, bgra, ref header, 0) == 0) return null;
			}
			finally { ReleaseDC(0, screen); }
			return new Pixels(width, height, bgra);
		}
		finally
		{
			if (bitmap != 0) DeleteObject(bitmap);
			Com.Release(factory);
		}
	}

	[DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
	private static extern int GetObjectW(nint obj, int size, out Bitmap bitmap);

	[DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
	private static extern int GetDIBits(
		nint dc, nint bitmap, uint start, uint lines, [Out] byte[] bits, ref BitmapInfoHeader header, uint usage);

	[StructLayout(LayoutKind.Sequential)]
	private struct Size { public int Width; public int Height; }

	[StructLayout(LayoutKind.Sequential)]
	private struct Bitmap
	{
		public int Type, Width, Height, WidthBytes;
		public ushort Planes, BitsPixel;
		public nint Bits;
	}
}
