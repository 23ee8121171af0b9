// Stand-in for Android.Text, Android.Text.Method and Android.Text.Style (no Android SDK here): only the members the app uses; spans are plain data kept with their ranges.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Class = Java.Lang.Class;
using ICharSequence = Java.Lang.ICharSequence;

namespace Android.Text
{
	[Flags]
	public enum InputTypes
	{
		Null = 0, ClassText = 1, ClassNumber = 2, ClassPhone = 3, TextVariationUri = 16, TextVariationEmailAddress = 32, TextVariationPassword = 128,
		NumberFlagSigned = 4096, NumberFlagDecimal = 8192, TextFlagCapSentences = 16384, TextFlagAutoCorrect = 32768, TextFlagMultiLine = 131072
	}

	public enum SpanTypes { ExclusiveExclusive = 33 }

	public interface ISpanned : ICharSequence
	{
		Java.Lang.Object[] GetSpans(int start, int end, Class type);
	}

	public interface ISpannable : ISpanned
	{
		void SetSpan(Java.Lang.Object what, int start, int end, SpanTypes flags);
	}

	public interface IInputFilter
	{
		ICharSequence FilterFormatted(ICharSequence source, int start, int end, ISpanned dest, int dstart, int dend);
	}

	// Common part of the span-holding strings: the text and (span, start, end) entries.
	public abstract class SpannableStringInternal : Java.Lang.Object, ISpanned
	{
		protected readonly StringBuilder text = new StringBuilder();
		protected readonly List<(Java.Lang.Object What, int Start, int End)> spans = new List<(Java.Lang.Object, int, int)>();
		protected SpannableStringInternal(ICharSequence source)
		{
			if (source == null) return;
			text.Append(source.ToString());
			if (source is SpannableStringInternal s) spans.AddRange(s.spans);
		}
		public char CharAt(int index) { return text[index]; }
		public int Length() { return text.Length; }
		public override string ToString() { return text.ToString(); }
		public Java.Lang.Object[] GetSpans(int start, int end, Class type)
		{
			return spans.Where(s => s.Start <= end && s.End >= start && (type == null || type.Type.IsInstanceOfType(s.What))).Select(s => s.What).ToArray();
		}
		public void SetSpan(Java.Lang.Object what, int start, int end, SpanTypes flags)
		{
			// This throws a .NET IndexOutOfRangeException, not the Java IndexOutOfBoundsException
			// Android raises; the flags argument is ignored.
			if (start < 0 || end < start || end > text.Length) throw new IndexOutOfRangeException("setSpan (" + start + " ... " + end + ") ends beyond length " + text.Length);
			spans.RemoveAll(s => s.What == what);
			spans.Add((what, start, end));
		}
	}

	public class SpannedString : SpannableStringInternal
	{
		public SpannedString(ICharSequence source) : base(source) { }
	}

	public class SpannableString : SpannableStringInternal, ISpannable
	{
		public SpannableString(ICharSequence source) : base(source) { }
	}

	public class SpannableStringBuilder : SpannableStringInternal, ISpannable
	{
		public SpannableStringBuilder() : base(null) { }
		public SpannableStringBuilder(ICharSequence text) : base(text) { }
		public SpannableStringBuilder(string text) : base(new Java.Lang.String(text)) { }
		public SpannableStringBuilder Append(string text) { this.text.Append(text); return this; }
		public SpannableStringBuilder Append(string text, int start, int end) { this.text.Append(text, start, end - start); return this; }
	}

	public class InputFilterLengthFilter : Java.Lang.Object, IInputFilter
	{
		readonly int max;
		public InputFilterLengthFilter(int max) { this.max = max; }
		public ICharSequence FilterFormatted(ICharSequence source, int start, int end, ISpanned dest, int dstart, int dend)
		{
			var keep = max - (dest.Length() - (dend - dstart));
			if (keep <= 0) return new Java.Lang.String("");
			if (keep >= end - start) return null;
			// The cut is made at exactly keep characters, while Android's LengthFilter steps back
			// one more when that would split a surrogate pair.
			return new Java.Lang.String(source.ToString().Substring(start, keep));
		}
	}

	public class TextChangedEventArgs : EventArgs
	{
		public TextChangedEventArgs(ICharSequence text, int start, int before, int after) { Text = text; Start = start; BeforeCount = before; AfterCount = after; }
		public ICharSequence Text { get; }
		public int Start { get; }
		public int BeforeCount { get; }
		public int AfterCount { get; }
	}

	public class TextPaint : Paint { }

	public class TextUtils : Java.Lang.Object
	{
		public sealed class TruncateAt : Java.Lang.Object
		{
			public static TruncateAt End { get; } = new TruncateAt();
		}
	}
}

namespace Android.Text.Method
{
	public interface IMovementMethod { }

	public class LinkMovementMethod : Java.Lang.Object, IMovementMethod
	{
		public static IMovementMethod Instance { get; } = new LinkMovementMethod();
	}
}

namespace Android.Text.Style
{
	public abstract class CharacterStyle : Java.Lang.Object
	{
		public virtual void UpdateDrawState(TextPaint tp) { }
	}

	public abstract class MetricAffectingSpan : CharacterStyle
	{
		public virtual void UpdateMeasureState(TextPaint textPaint) { }
	}

	public abstract class ClickableSpan : CharacterStyle
	{
		public abstract void OnClick(View widget);
	}

	public class URLSpan : ClickableSpan
	{
		public URLSpan(string url) { URL = url; }
		public string URL { get; }
		public override void OnClick(View widget) { widget.Context.StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(URL))); }
	}

	public class ForegroundColorSpan : CharacterStyle
	{
		public ForegroundColorSpan(Color color) { ForegroundColor = color; }
		public int ForegroundColor { get; }
	}

	public class BackgroundColorSpan : CharacterStyle
	{
		public BackgroundColorSpan(Color color) { BackgroundColor = color; }
		public int BackgroundColor { get; }
	}

	public class StyleSpan : MetricAffectingSpan
	{
		public StyleSpan(TypefaceStyle style) { Style = style; }
		public TypefaceStyle Style { get; }
	}

	public class RelativeSizeSpan : MetricAffectingSpan
	{
		public RelativeSizeSpan(float proportion) { SizeChange = proportion; }
		public float SizeChange { get; }
	}

	public class TextAppearanceSpan : MetricAffectingSpan
	{
		/// <summary>
		/// The context is not used and no style is read, so size, colour and typeface stay unset,
		/// where Android loads them from the appearance.
		/// </summary>
		public TextAppearanceSpan(Context context, int appearance) { Appearance = appearance; }
		public int Appearance { get; }
	}

	public class TypefaceSpan : MetricAffectingSpan
	{
		public TypefaceSpan(string family) { Family = family; }
		/// <summary>
		/// These two constructors leave Family null instead of reading it from the Java object or
		/// parcel as Android does.
		/// </summary>
		public TypefaceSpan(IntPtr javaReference, JniHandleOwnership transfer) { }
		public TypefaceSpan(Parcel src) { }
		public string Family { get; }
	}

	public class QuoteSpan : Java.Lang.Object { }

	public class LeadingMarginSpanStandard : Java.Lang.Object
	{
		public LeadingMarginSpanStandard(int every) { Every = every; }
		public int Every { get; }
	}
}
