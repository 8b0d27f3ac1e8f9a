using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Stash.Core;

/// <summary>
/// Images and app icons live beside the database, not inside it. Cheap to move, browse and
/// delete a file at a time and never touched by a database write.
/// </summary>
public static class Media
{
	public static string ImagePath(string name) => Path.Combine(Paths.ImagesDir, name + ".bin");
	public static string ThumbPath(string name) => Path.Combine(Paths.ThumbsDir, name + ".bin");

	public static BitmapSource? FromPng(byte[] png)
	{
		try
		{
			// OnLoad reads the stream fully now, so it need not outlive this call, and freezing
			// lets other threads use the frame.
			var frame = BitmapDecoder.Create(new MemoryStream(png), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
			frame.Freeze();
			return frame;
		}
		catch { return null; }
	}

	/// <summary>The clipboard's DIB is a BITMAPINFOHEADER with no file header in front – wrap it
	/// up as a .bmp and the decoder reads it directly, keeping alpha.</summary>
	public static BitmapSource? FromDib(byte[] dib)
	{
		try
		{
			if (dib.Length < 40) return null;

			var header = BitConverter.ToInt32(dib, 0);
			var bits = BitConverter.ToUInt16(dib, 14);
			var compression = BitConverter.ToInt32(dib, 16);
			var colours = BitConverter.ToInt32(dib, 32);
			// Palette entries are 4 bytes each, and a zero colour count at 8 bits or fewer means
			// the full table, e.g. 8 bits gives 256 × 4 = 1024 bytes.
			var palette = bits <= 8 ? (colours != 0 ? colours : 1 << bits) * 4 : 0;
			// Only with a 40-byte header do the three (type 3) or four (type 6) 4-byte colour
			// masks sit outside the header.
			var masks = header == 40 && compression == 3 ? 12 : header == 40 && compression == 6 ? 16 : 0;

			var bmp = new byte[14 + dib.Length];
			bmp[0] = 66; bmp[1] = 77;
			BitConverter.GetBytes(bmp.Length).CopyTo(bmp, 2);
			// Pixel data starts after file header, info header, masks and palette, e.g. 14 + 40 +
			// 0 + 1024 = 1078 for an 8-bit DIB.
			BitConverter.GetBytes(14 + header + masks + palette).CopyTo(bmp, 10);
			dib.CopyTo(bmp, 14);

			// Despite the name, FromPng decodes any format the decoder recognizes, BMP included.
			return FromPng(bmp);
		}
		catch { return null; }
	}

	static BitmapSource Bgra(BitmapSource source)
	{
		if (source.Format == PixelFormats.Bgra32) return source;
		var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
		converted.Freeze();
		return converted;
	}

	static byte[] Pixels(BitmapSource bgra)
	{
		// Rows are packed with no padding, which the row-by-row copy in Dib relies on.
		var stride = bgra.PixelWidth * 4;
		var pixels = new byte[stride * bgra.PixelHeight];
		bgra.CopyPixels(pixels, stride, 0);
		return pixels;
	}

	public static string Hash(BitmapSource image)
	{
		var b = Bgra(image);
		return Hashing.OfPixels(b.PixelWidth, b.PixelHeight, Pixels(b));
	}

	public static byte[] Png(BitmapSource image)
	{
		var encoder = new PngBitmapEncoder();
		encoder.Frames.Add(BitmapFrame.Create(image));
		using var stream = new MemoryStream();
		encoder.Save(stream);
		return stream.ToArray();
	}

	/// <summary>The image as a bottom-up 32-bit DIB, the layout the clipboard's DIB format expects.</summary>
	public static byte[] Dib(BitmapSource image)
	{
		var bgra = Bgra(image);
		int width = bgra.PixelWidth, height = bgra.PixelHeight, stride = width * 4;
		var pixels = Pixels(bgra);

		var dib = new byte[40 + pixels.Length];
		BitConverter.GetBytes(40).CopyTo(dib, 0);
		BitConverter.GetBytes(width).CopyTo(dib, 4);
		// A positive height marks bottom-up rows, and the compression field stays zero.
		BitConverter.GetBytes(height).CopyTo(dib, 8);
		BitConverter.GetBytes((ushort)1).CopyTo(dib, 12);    // planes
		BitConverter.GetBytes((ushort)32).CopyTo(dib, 14);   // bits per pixel
		BitConverter.GetBytes(pixels.Length).CopyTo(dib, 20);

		for (var y = 0; y < height; y++)                    // DIBs run bottom-up
			Buffer.BlockCopy(pixels, (height - 1 - y) * stride, dib, 40 + y * stride, stride);

		return dib;
	}

	/// <summary>The image itself plus a small thumbnail; the original is untouched so a later
	/// paste is still pixel-identical.</summary>
	public static (string name, long bytes) Save(BitmapSource image, byte[]? png)
	{
		Paths.EnsureDataDir();
		// A fresh name per save, so two saves never overwrite each other's files.
		var name = Guid.NewGuid().ToString("N");

		// Supplied bytes are stored unchanged, and only without them is the image re-encoded.
		png ??= Png(image);
		Vault.WriteFile(ImagePath(name), png);

		// Fits within 360×200 and never upscales, e.g. 1920×1080 gives min(0.1875, 0.185) ≈ 0.185,
		// about 355×200.
		var scale = Math.Min(1.0, Math.Min(360.0 / image.PixelWidth, 200.0 / image.PixelHeight));
		BitmapSource thumb = image;
		if (scale < 1)
		{
			thumb = new TransformedBitmap(image, new ScaleTransform(scale, scale));
			thumb.Freeze();
		}
		Vault.WriteFile(ThumbPath(name), Png(thumb));

		return (name, png.Length);
	}

	/// <summary>The stored bytes themselves – what export writes and import reads back, with no decode or
	/// re-encode in between.</summary>
	public static byte[]? LoadPng(string name) => name == "" ? null : Vault.ReadFile(ImagePath(name));

	public static BitmapSource? Load(string name)
	{
		var bytes = LoadPng(name);
		return bytes == null ? null : FromPng(bytes);
	}

	public static BitmapSource? LoadThumb(string name)
	{
		if (name == "" || Vault.ReadFile(ThumbPath(name)) is not { } bytes)
			return null;
		return FromPng(bytes);
	}

	public static void Delete(string name)
	{
		if (name == "") return;
		foreach (var file in new[] { ImagePath(name), ThumbPath(name) })
			try { File.Delete(file); } catch (Exception ex) { Log.Write("Delete image: " + ex.Message); }
	}

	public static void DeleteAll()
	{
		foreach (var dir in new[] { Paths.ImagesDir, Paths.ThumbsDir })
			if (Directory.Exists(dir))
				foreach (var file in Directory.GetFiles(dir))
					try { File.Delete(file); } catch (Exception ex) { Log.Write("Delete image: " + ex.Message); }
	}

	/// <summary>How much the history weighs on disk – for the settings screen.</summary>
	public static long DiskBytes()
	{
		long total = 0;
		// On any I/O failure the total reached so far is returned.
		try
		{
			// The "-wal" file beside the database counts as history too.
			foreach (var file in new[] { Paths.DbFile, Paths.DbFile + "-wal" })
				if (File.Exists(file)) total += new FileInfo(file).Length;
			foreach (var dir in new[] { Paths.ImagesDir, Paths.ThumbsDir })
				if (Directory.Exists(dir)) total += new DirectoryInfo(dir).GetFiles().Sum(f => f.Length);
		}
		catch { }
		return total;
	}

	/// <summary>Display name from the exe's FileDescription; the icon comes out as PNG bytes rather than an
	/// Icon so nothing unmanaged has to be freed later.</summary>
	public static (string name, byte[]? icon) DescribeApp(string path)
	{
		// Kept as the fallback when the description is missing, blank or unreadable.
		var name = Path.GetFileNameWithoutExtension(path);
		byte[]? icon = null;

		try
		{
			var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
			if (!string.IsNullOrWhiteSpace(info.FileDescription)) name = info.FileDescription.Trim();
		}
		catch { }

		try
		{
			using var ico = Icon.ExtractAssociatedIcon(path);
			if (ico != null)
			{
				using var bmp = ico.ToBitmap();
				using var stream = new MemoryStream();
				bmp.Save(stream, ImageFormat.Png);
				icon = stream.ToArray();
			}
		}
		catch { }

		return (name, icon);
	}
}
