// Stand-in for the Android platform bindings Android.Graphics and Android.Graphics.Drawables: colours,
// drawables, and bitmaps decoded, rotated, scaled and encoded for real through SkiaSharp.
using System;
using System.IO;
using System.Threading.Tasks;
using SkiaSharp;

namespace Android.Graphics
{
	/// <summary>
	/// Bitmaps wrap SkiaSharp bitmaps, so decoding, rotating through a Matrix, scaling and encoding
	/// make real pixels, while text bounds are estimated from the text size and colour filters are
	/// only stored on the drawable.
	/// </summary>
	public struct Color
	{
		public Color(int argb) { ToArgb = argb; }
		public Color(byte r, byte g, byte b, byte a) { ToArgb = a << 24 | r << 16 | g << 8 | b; }

		public int ToArgb { get; }
		public byte A => (byte)(ToArgb >> 24);
		public byte R => (byte)(ToArgb >> 16);
		public byte G => (byte)(ToArgb >> 8);
		public byte B => (byte)ToArgb;

		public static Color Transparent => new Color(0);
		public static Color Black => new Color(unchecked((int)0xFF000000));
		public static Color White => new Color(unchecked((int)0xFFFFFFFF));

		public static implicit operator int(Color color) => color.ToArgb;
	}

	public sealed class PorterDuff
	{
		public enum Mode
		{
			Clear,
			Src,
			Dst,
			SrcOver,
			Multiply = 13
		}
	}

	public sealed class Rect : Java.Lang.Object
	{
		public int Left, Top, Right, Bottom;
		public int Width() => Right - Left;
		public int Height() => Bottom - Top;
	}

	public class Paint : Java.Lang.Object
	{
		/// <summary>Text size in pixels; Android's default text view size is 14sp.</summary>
		public float TextSize { get; set; } = 14 * AndroidStandIn.Phone.ScaledDensity;

		/// <summary>The bounds of the text, measured at an average advance of 0.55 em a character.</summary>
		public void GetTextBounds(string text, int start, int end, Rect bounds)
		{
			bounds.Left = 0;
			bounds.Right = (int)Math.Round((end - start) * TextSize * 0.55f);
			bounds.Top = -(int)Math.Round(TextSize * 0.75f);
			bounds.Bottom = (int)Math.Round(TextSize * 0.2f);
		}
	}

	public sealed class Matrix : Java.Lang.Object
	{
		internal SKMatrix Value = SKMatrix.Identity;

		public bool PreRotate(float degrees)
		{
			Value = Value.PreConcat(SKMatrix.CreateRotationDegrees(degrees));
			return true;
		}
	}

	public sealed class Bitmap : Java.Lang.Object
	{
		public sealed class CompressFormat : Java.Lang.Object
		{
			CompressFormat(SKEncodedImageFormat format) { Format = format; }
			internal SKEncodedImageFormat Format { get; }
			public static CompressFormat Jpeg { get; } = new CompressFormat(SKEncodedImageFormat.Jpeg);
			public static CompressFormat Png { get; } = new CompressFormat(SKEncodedImageFormat.Png);
			public static CompressFormat Webp { get; } = new CompressFormat(SKEncodedImageFormat.Webp);
		}

		internal Bitmap(SKBitmap bitmap) { Skia = bitmap; }
		internal SKBitmap Skia { get; }
		public int Width => Skia.Width;
		public int Height => Skia.Height;

		/// <summary>The part (x, y, width, height) of the source transformed by the matrix.</summary>
		public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height, Matrix m, bool filter)
		{
			var matrix = m?.Value ?? SKMatrix.Identity;
			// The x, y, width and height are not checked against the source here; Android throws
			// IllegalArgumentException when the region falls outside the source bitmap or has no
			// size, while this stub draws the part outside as transparent.
			var bounds = matrix.MapRect(new SKRect(0, 0, width, height));
			var result = new SKBitmap((int)Math.Round(bounds.Width), (int)Math.Round(bounds.Height), source.Skia.ColorType, source.Skia.AlphaType);
			using (var canvas = new SKCanvas(result))
			{
				canvas.Clear(SKColors.Transparent);
				canvas.Translate(-bounds.Left, -bounds.Top);
				canvas.Concat(in matrix);
				using (var image = SKImage.FromBitmap(source.Skia))
					canvas.DrawImage(image, new SKRect(x, y, x + width, y + height), new SKRect(0, 0, width, height), new SKSamplingOptions(filter ? SKFilterMode.Linear : SKFilterMode.Nearest));
			}
			return new Bitmap(result);
		}

		public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
		{
			var sampling = filter ? new SKSamplingOptions(SKFilterMode.Linear) : new SKSamplingOptions(SKFilterMode.Nearest);
			return new Bitmap(src.Skia.Resize(new SKImageInfo(dstWidth, dstHeight, src.Skia.ColorType, src.Skia.AlphaType), sampling));
		}

		public bool Compress(CompressFormat format, int quality, Stream stream)
		{
			using (var image = SKImage.FromBitmap(Skia))
			using (var data = image.Encode(format.Format, quality))
			{
				if (data == null)
					return false;
				data.SaveTo(stream);
				return true;
			}
		}

		public Task<bool> CompressAsync(CompressFormat format, int quality, Stream stream) => Task.Run(() => Compress(format, quality, stream));
	}

	public static class BitmapFactory
	{
		/// <summary>Null when the bytes are not an image, as on Android.</summary>
		public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
		{
			var bitmap = SKBitmap.Decode(new ReadOnlySpan<byte>(data, offset, length));
			return bitmap == null ? null : new Bitmap(bitmap);
		}

		public static Task<Bitmap> DecodeByteArrayAsync(byte[] data, int offset, int length) => Task.Run(() => DecodeByteArray(data, offset, length));
	}
}

namespace Android.Graphics.Drawables
{
	public class Drawable : Java.Lang.Object
	{
		public Drawable() { }
		internal Drawable(int resourceId) { ResourceId = resourceId; }
		internal int ResourceId { get; }
		internal Color? ColorFilter { get; private set; }
		internal PorterDuff.Mode FilterMode { get; private set; }

		public void SetColorFilter(Color color, PorterDuff.Mode mode)
		{
			// The colour and mode are only stored for code to read back; nothing here tints the
			// drawable, unlike Android, which applies the filter whenever the drawable is drawn.
			ColorFilter = color;
			FilterMode = mode;
		}
	}
}
