/*
 * The fluent setters configure one Paint and return the drawable for chaining, and Draw uses that
 * Paint for both glyph and dot, so Color, SetAlpha and SetColorFilter change both. Until SizePx or
 * SizeDp runs, size and the intrinsic width and height stay zero.
 */
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Util;

namespace LanlaNia.MobileApp.Droid
{
	/// <summary>
	/// One glyph of the icon font (fa-solid-900.ttf) as a square drawable, with an optional dot
	/// that marks an unread item.
	/// </summary>
	public class IconDrawable : Drawable
	{
		/// <summary>
		/// Created from the assets by the first instance and then shared by every later one, so the
		/// font file is read once.
		/// </summary>
		private static Typeface iconTypeface;
		private readonly Paint paint = new Paint { AntiAlias = true, TextAlign = Paint.Align.Center };
		private readonly Context context;
		private readonly string glyph;
		private int size;
		private bool unread;

		public IconDrawable(Context context, char glyph)
		{
			this.context = context;
			this.glyph = glyph.ToString();
			if (iconTypeface == null)
				iconTypeface = Typeface.CreateFromAsset(context.Assets, "fa-solid-900.ttf");
			paint.SetTypeface(iconTypeface);
		}

		public IconDrawable SizePx(int px)
		{
			size = px;
			paint.TextSize = px;
			SetBounds(0, 0, px, px);
			return this;
		}

		public IconDrawable SizeDp(int dp) => SizePx((int)TypedValue.ApplyDimension(ComplexUnitType.Dip, dp, context.Resources.DisplayMetrics));

		public IconDrawable Color(int color) => Color(new Color(color));

		public IconDrawable Color(Color color)
		{
			paint.Color = color;
			return this;
		}

		public IconDrawable Unread(bool unread)
		{
			this.unread = unread;
			return this;
		}

		public override int IntrinsicWidth => size;
		public override int IntrinsicHeight => size;
		public override int Opacity => (int)Format.Translucent;

		public override void Draw(Canvas canvas)
		{
			var bounds = Bounds;
			// DrawText puts the baseline at y, so adding a third of the text size lowers the glyph
			// to sit about centered: a 48 px icon has its baseline at 24 + 16 = 40.
			canvas.DrawText(glyph, bounds.ExactCenterX(), bounds.ExactCenterY() + paint.TextSize / 3, paint);
			// The dot's radius and its inset from the top and right edges are each size/8, so a 48
			// px icon gets a 6 px dot centered at (42, 6).
			if (unread)
				canvas.DrawCircle(bounds.Right - size / 8f, bounds.Top + size / 8f, size / 8f, paint);
		}

		public override void SetAlpha(int alpha) => paint.Alpha = alpha;

		public override void SetColorFilter(ColorFilter colorFilter) => paint.SetColorFilter(colorFilter);
	}

	/// <summary>
	/// The same glyph drawable, used for compound button icons before Android 8.
	/// </summary>
	public class FontIconDrawable : IconDrawable
	{
		public FontIconDrawable(Context context, char glyph) : base(context, glyph)
		{
		}
	}
}
