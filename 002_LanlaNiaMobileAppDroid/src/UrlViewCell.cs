/*
 * Read-only cell that shows a phone, email or web value as a tappable link, which launches a dial,
 * send-to or view intent.
 */
using AndroidX.AppCompat.Widget;
using System;
using Android.Content;
using Android.Net;
using Android.Text;
using Android.Text.Method;
using Android.Text.Style;
using Android.Views;
using Android.Widget;
using LanlaNia.MobileApp;

namespace LanlaNia.MobileApp.Droid
{
	public class UrlViewCell : TextViewCellBase
	{
		private string Prefix { get; set; }
		private string IntentAction { get; set; }

		public UrlViewCell(ViewGroup parent)
			: base(parent)
		{
			// LinkMovementMethod makes taps reach the RunIntentSpan set in BindToField.
			textView.MovementMethod = LinkMovementMethod.Instance;
			textView.Focusable = false;
		}

		public override void BindToField(TaskField field, bool readOnlyOverride)
		{
			base.BindToField(field, readOnlyOverride);
			switch (field)
			{
				case PhoneField _:
					Prefix = "tel:";
					IntentAction = Intent.ActionDial;
					break;

				case EmailField _:
					Prefix = "mailto:";
					IntentAction = Intent.ActionSendto;
					break;

				default:
					Prefix = null;
					IntentAction = Intent.ActionView;
					break;
			}

			string value = field.GetStringValue();
			string href = null;
			// An empty value yields no link and clears the text of a previous field.
			if (!String.IsNullOrEmpty(value))
			{
				href = (field as IHrefField)?.Href;
				if (String.IsNullOrEmpty(href))
					href = value;
				// For example, phone value 555 becomes tel:555, while an href that already starts
				// with tel: is left as it is.
				if (!String.IsNullOrEmpty(Prefix) && !href.StartsWith(Prefix))
					href = Prefix + href;
			}

			if (!String.IsNullOrEmpty(href))
			{
				var intent = this.CreateClickIntent(href);
				var text = OSUtilities.Append(new SpannableStringBuilder(), value, new CharacterStyle[] { new RunIntentSpan(intent) });
				textView.SetText(new SpannableString(text), TextView.BufferType.Spannable);
			}
			else
				textView.Text = value;
		}

		private Intent CreateClickIntent(string href)
		{
			var intent = new Intent(IntentAction);
			if (Prefix == "mailto:")
			{
				intent.SetData(Android.Net.Uri.Parse("mailto:"));
				intent.PutExtra(Intent.ExtraEmail, new[] { href.Substring(Prefix.Length) });
			}
			else
				intent.SetData(Android.Net.Uri.Parse(href));

			return intent;
		}

		private class RunIntentSpan : ClickableSpan
		{
			private Intent intent;

			public RunIntentSpan(Intent intent)
			{
				this.intent = intent;
			}

			public override void OnClick(View widget)
			{
				try
				{
					widget.Context.StartActivity(intent);
				}
				catch (Exception e)
				{
					OSUtilities.Error(widget.Context, e.Message);
				}
			}
		}
	}
}
