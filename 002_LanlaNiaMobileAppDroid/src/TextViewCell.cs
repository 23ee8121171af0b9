/*
 * Read-only cells that show a field as one ellipsized line of medium text, optionally drawn as a
 * coloured tag.
 */
using AndroidX.AppCompat.Widget;
using System;
using System.Linq;
using Android.OS;
using Android.Text;
using Android.Text.Method;
using Android.Views;
using Android.Widget;
using LanlaNia.MobileApp;
using Android.Graphics;
using Android.Text.Style;

namespace LanlaNia.MobileApp.Droid
{
	public class TextViewCellBase : DetailCellBase
	{
		protected AppCompatTextView textView;

		public TextViewCellBase(ViewGroup parent) : base(parent)
		{
			textView = new AppCompatTextView(parent.Context){LayoutParameters = FullWidth, Focusable = false};
			textView.SetSingleLine(true);
			textView.Ellipsize = TextUtils.TruncateAt.End;

			AddContentView(textView, 1);
			// SetTextAppearance without a Context exists only from API 23, so older versions need
			// the Context overload.
			if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
				textView.SetTextAppearance(Android.Resource.Style.TextAppearanceMedium);
			else
				textView.SetTextAppearance(parent.Context, Android.Resource.Style.TextAppearanceMedium);
		}
	}

	public class TextViewCell : TextViewCellBase
	{
		public TextViewCell(ViewGroup parent)
			: base(parent)
		{
		}

		public override void BindToField(TaskField field, bool readOnlyOverride)
		{
			base.BindToField(field, readOnlyOverride);

			// Only a TextField carries a colour, and other fields give null.
			string color = (field as TextField)?.Color;
			string value = field.GetStringValue();

			var text = new SpannableStringBuilder();
			// The colour tag is drawn only when a colour is set and the value has visible text,
			// padded by a space on each side. Otherwise the plain value is shown.
			if (!String.IsNullOrEmpty(color) && !String.IsNullOrWhiteSpace(value))
			{
				var rgbColor = new RGBColor(color);
				OSUtilities.Append(text, " " + value + " ", new CharacterStyle[] { new BackgroundColorSpan(OSUtilities.ToUIColor(rgbColor)), new ForegroundColorSpan(OSUtilities.ToUIColor(rgbColor.ContrastColor())) });
			}
			else
				text.Append(value);

			textView.SetText(new SpannableString(text), TextView.BufferType.Spannable);
		}
	}
}
