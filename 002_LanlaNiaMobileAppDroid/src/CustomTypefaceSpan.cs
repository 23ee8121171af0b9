/*
 * Span that puts a given Typeface on the paint for both drawing and measuring. The typeface
 * constructor passes an empty family to the base; the other constructors leave typeface null.
 */
using System;
using Android.Graphics;
using Android.Runtime;
using Android.Text.Style;
using Android.Text;
using Android.OS;
using System.Runtime.CompilerServices;

namespace LanlaNia.MobileApp.Droid
{
  public class CustomTypefaceSpan : TypefaceSpan
  {
    private readonly Typeface typeface;

    public CustomTypefaceSpan (Typeface typeface)
      : base (string.Empty)
    {
      this.typeface = typeface;
    }

    public CustomTypefaceSpan (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
    {
    }

    public CustomTypefaceSpan (Parcel src) : base (src)
    {
    }

    public CustomTypefaceSpan (string family) : base (family)
    {
    }

    public override void UpdateDrawState (TextPaint ds)
    {
      // Measuring and drawing use the same font, so the measured width matches the drawn text.
      ApplyTypeface (ds, typeface);
    }

    public override void UpdateMeasureState (TextPaint paint)
    {
      ApplyTypeface (paint, typeface);
    }

    private static void ApplyTypeface (Paint paint, Typeface tf)
    {
      paint.SetTypeface (tf);
    }
  }
}
