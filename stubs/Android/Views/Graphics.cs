// Stand-in for Android.Graphics and Android.Graphics.Drawables (no Android SDK here): only the members the app uses; bitmaps, paths and canvases are real SkiaSharp ones, drawables only hold state.
using System;
using System.IO;
using Android.Content.Res;
using SkiaSharp;

namespace Android.Graphics
{
	public struct Color
	{
		readonly int argb;
		public Color(int argb) { this.argb = argb; }
		public Color(int r, int g, int b) : this(r, g, b, 255) { }
		public Color(int r, int g, int b, int a) { argb = (a & 255) << 24 | (r & 255) << 16 | (g & 255) << 8 | (b & 255); }
		public byte A { get { return (byte)(argb >> 24); } }
		public byte R { get { return (byte)(argb >> 16); } }
		public byte G { get { return (byte)(argb >> 8); } }
		public byte B { get { return (byte)argb; } }
		public int ToArgb() { return argb; }
		public static implicit operator int(Color c) { return c.argb; }
		public static Color Rgb(int red, int green, int blue) { return new Color(red, green, blue); }
		public static Color Black { get { return new Color(0, 0, 0); } }
		public static Color White { get { return new Color(255, 255, 255); } }
		public static Color Red { get { return new Color(255, 0, 0); } }
		public static Color ForestGreen { get { return new Color(34, 139, 34); } }
		public override string ToString() { return "#" + argb.ToString("X8"); }
	}

	public enum TypefaceStyle { Normal = 0, Bold = 1, Italic = 2, BoldItalic = 3 }

	public enum Format { Translucent = -3 }

	public class Rect : Java.Lang.Object
	{
		public Rect(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
		public int Left { get; set; }
		public int Top { get; set; }
		public int Right { get; set; }
		public int Bottom { get; set; }
		public float ExactCenterX() { return (Left + Right) * 0.5f; }
		public float ExactCenterY() { return (Top + Bottom) * 0.5f; }
	}

	public class Typeface : Java.Lang.Object
	{
		public string HostSource { get; private set; }
		/// <summary>
		/// The AssetManager is ignored and no asset is read, so a missing font file goes unnoticed
		/// here, while Android loads the font from the app's assets.
		/// </summary>
		public static Typeface CreateFromAsset(AssetManager mgr, string path) { return new Typeface { HostSource = path }; }
		public static Typeface Monospace { get; } = new Typeface { HostSource = "monospace" };
	}

	public class ColorFilter : Java.Lang.Object { }

	public class PorterDuffColorFilter : ColorFilter
	{
		/// <summary>
		/// The blend mode is dropped and only the colour is kept, whereas Android applies the
		/// filter with the given mode.
		/// </summary>
		public PorterDuffColorFilter(Color color, PorterDuff.Mode mode) { Color = color; }
		public Color Color { get; }
	}

	public class PorterDuff : Java.Lang.Object
	{
		public sealed class Mode : Java.Lang.Object
		{
			public static Mode SrcIn { get; } = new Mode();
		}
	}

	public sealed class Bitmap : Java.Lang.Object
	{
		internal readonly SKBitmap Sk;
		internal Bitmap(SKBitmap sk) { Sk = sk; }
		public int Width { get { return Sk.Width; } }
		public int Height { get { return Sk.Height; } }
		public static Bitmap CreateBitmap(int width, int height, Config config)
		{
			// A width or height of zero or below is raised to 1, where Android's createBitmap
			// throws IllegalArgumentException.
			return new Bitmap(new SKBitmap(Math.Max(1, width), Math.Max(1, height), config == Config.Rgb565 ? SKColorType.Rgb565 : SKColorType.Rgba8888, config == Config.Rgb565 ? SKAlphaType.Opaque : SKAlphaType.Premul));
		}
		public bool Compress(CompressFormat format, int quality, Stream stream)
		{
			using (var data = Sk.Encode(format.Sk, quality))
			{
				if (data == null) return false;
				data.SaveTo(stream);
			}
			return true;
		}
		protected override void Dispose(bool disposing) { Sk.Dispose(); }

		public sealed class CompressFormat : Java.Lang.Object
		{
			internal SKEncodedImageFormat Sk;
			public static CompressFormat Png { get; } = new CompressFormat { Sk = SKEncodedImageFormat.Png };
		}

		public sealed class Config : Java.Lang.Object
		{
			public static Config Rgb565 { get; } = new Config();
		}
	}

	public class BitmapFactory : Java.Lang.Object
	{
		public static Bitmap DecodeFile(string pathName, Options opts)
		{
			using (var codec = SKCodec.Create(pathName))
			{
				if (codec == null) return null;
				if (opts != null)
				{
					// These are the full image size even when InSampleSize later shrinks the
					// bitmap, while Android reports the size of the decoded output when bounds are
					// not the only thing asked for.
					opts.OutWidth = codec.Info.Width;
					opts.OutHeight = codec.Info.Height;
					if (opts.InJustDecodeBounds) return null;
				}
			}
			var sk = SKBitmap.Decode(pathName);
			// The sample size is used as given, so 3 divides each side by 3; Android rounds it
			// down to a power of two, so 3 acts as 2.
			var n = Math.Max(1, opts?.InSampleSize ?? 1);
			if (sk != null && n > 1)
			{
				var small = sk.Resize(new SKImageInfo(Math.Max(1, sk.Width / n), Math.Max(1, sk.Height / n)), new SKSamplingOptions(SKFilterMode.Linear));
				sk.Dispose();
				sk = small;
			}
			return sk == null ? null : new Bitmap(sk);
		}

		public class Options : Java.Lang.Object
		{
			public bool InJustDecodeBounds { get; set; }
			public int InSampleSize { get; set; }
			public int OutWidth { get; set; }
			public int OutHeight { get; set; }
		}
	}

	public class Path : Java.Lang.Object
	{
		internal readonly SKPath Sk = new SKPath();
		public void MoveTo(float x, float y) { Sk.MoveTo(x, y); }
		public void LineTo(float x, float y) { Sk.LineTo(x, y); }
		protected override void Dispose(bool disposing) { Sk.Dispose(); }
	}

	public class Paint : Java.Lang.Object
	{
		Style style = Style.Fill;
		public Color Color { get; set; } = Color.Black;
		public float StrokeWidth { get; set; }
		public Cap StrokeCap { get; set; } = Cap.Butt;
		public Join StrokeJoin { get; set; } = Join.Miter;
		public bool AntiAlias { get; set; }
		public int Alpha { get { return Color.A; } set { Color = new Color(Color.R, Color.G, Color.B, value); } }
		public float TextSize { get; set; } = 12f;
		public Align TextAlign { get; set; } = Align.Left;
		public Typeface Typeface { get; private set; }
		public ColorFilter ColorFilter { get; private set; }
		public void SetStyle(Style style) { this.style = style; }
		public Typeface SetTypeface(Typeface typeface) { return Typeface = typeface; }
		public ColorFilter SetColorFilter(ColorFilter filter) { return ColorFilter = filter; }
		internal SKPaint ToSk()
		{
			// Only colour, stroke, antialias and style reach Skia, so a ColorFilter or Typeface
			// set on the Paint has no effect on drawing, unlike Android.
			return new SKPaint { Color = new SKColor((uint)Color.ToArgb()), StrokeWidth = StrokeWidth, StrokeCap = StrokeCap.Sk, StrokeJoin = StrokeJoin.Sk, IsAntialias = AntiAlias, Style = style.Sk };
		}

		public sealed class Align : Java.Lang.Object
		{
			internal SKTextAlign Sk;
			public static Align Left { get; } = new Align { Sk = SKTextAlign.Left };
			public static Align Center { get; } = new Align { Sk = SKTextAlign.Center };
		}

		public sealed class Cap : Java.Lang.Object
		{
			internal SKStrokeCap Sk;
			public static Cap Butt { get; } = new Cap { Sk = SKStrokeCap.Butt };
			public static Cap Round { get; } = new Cap { Sk = SKStrokeCap.Round };
		}

		public sealed class Join : Java.Lang.Object
		{
			internal SKStrokeJoin Sk;
			public static Join Miter { get; } = new Join { Sk = SKStrokeJoin.Miter };
			public static Join Round { get; } = new Join { Sk = SKStrokeJoin.Round };
		}

		public sealed class Style : Java.Lang.Object
		{
			internal SKPaintStyle Sk;
			public static Style Fill { get; } = new Style { Sk = SKPaintStyle.Fill };
			public static Style Stroke { get; } = new Style { Sk = SKPaintStyle.Stroke };
		}
	}

	public class Canvas : Java.Lang.Object
	{
		readonly SKCanvas sk;
		public Canvas() { }
		public Canvas(Bitmap bitmap) { sk = new SKCanvas(bitmap.Sk); }
		public void DrawColor(Color color) { sk?.DrawColor(new SKColor((uint)color.ToArgb())); }
		public void Translate(float dx, float dy) { sk?.Translate(dx, dy); }
		public void DrawPath(Path path, Paint paint)
		{
			if (sk == null) return;
			using (var p = paint.ToSk()) sk.DrawPath(path.Sk, p);
		}
		public void DrawCircle(float cx, float cy, float radius, Paint paint)
		{
			if (sk == null) return;
			using (var p = paint.ToSk()) sk.DrawCircle(cx, cy, radius, p);
		}
		/// <summary>
		/// Text is always drawn in Skia's default typeface at TextSize, ignoring Paint.Typeface,
		/// which Android would use.
		/// </summary>
		public void DrawText(string text, float x, float y, Paint paint)
		{
			if (sk == null) return;
			using (var p = paint.ToSk())
			using (var f = new SKFont(SKTypeface.Default, paint.TextSize)) sk.DrawText(text, x, y, paint.TextAlign.Sk, f, p);
		}
		protected override void Dispose(bool disposing) { sk?.Flush(); sk?.Dispose(); }
	}
}

namespace Android.Graphics.Drawables
{
	public abstract class Drawable : Java.Lang.Object
	{
		// Where the drawable came from (a resource such as "drawable/file" or a file path), for the device's screen.
		public string HostSource { get; set; }
		public ColorFilter ColorFilter { get; private set; }
		public ColorStateList TintList { get; private set; }
		public int Alpha { get; set; } = 255;
		public virtual int IntrinsicWidth { get { return -1; } }
		public virtual int IntrinsicHeight { get { return -1; } }
		public virtual int Opacity { get { return -3; } }
		public virtual void Draw(Canvas canvas) { }
		public virtual Drawable Mutate() { return this; }
		public virtual void SetAlpha(int alpha) { Alpha = alpha; }
		public virtual void SetColorFilter(ColorFilter colorFilter) { ColorFilter = colorFilter; }
		public virtual void SetTintList(ColorStateList tint) { TintList = tint; }
		public virtual void SetTintMode(PorterDuff.Mode mode) { }
		public Rect Bounds { get; set; } = new Rect(0, 0, 0, 0);
		public void SetBounds(int left, int top, int right, int bottom) { Bounds = new Rect(left, top, right, bottom); }
		public static Drawable CreateFromPath(string pathName)
		{
			var b = File.Exists(pathName) ? BitmapFactory.DecodeFile(pathName, null) : null;
			return b == null ? null : new BitmapDrawable(null, b) { HostSource = pathName };
		}
		public override string ToString() { return HostSource ?? GetType().Name; }
	}

	/// <summary>
	/// Draw is not overridden, so drawing this does nothing in this stub, whereas Android's
	/// BitmapDrawable paints its bitmap into Bounds.
	/// </summary>
	public class BitmapDrawable : Drawable
	{
		public BitmapDrawable(Resources res, Bitmap bitmap) { Bitmap = bitmap; }
		public Bitmap Bitmap { get; }
		public override int IntrinsicWidth { get { return Bitmap?.Width ?? -1; } }
		public override int IntrinsicHeight { get { return Bitmap?.Height ?? -1; } }
	}

	public class ColorDrawable : Drawable
	{
		public ColorDrawable(Color color) { Color = color; HostSource = color.ToString(); }
		public Color Color { get; set; }
	}
}
