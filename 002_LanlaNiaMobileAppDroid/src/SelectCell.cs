/*
 * Shows the selected options of a select field as one line and opens a selection screen when
 * tapped. BindToField caches the options, the raw label and the multi-select flag, and the click
 * handler later passes them to SelectFragment.
 */
using System;
using System.Globalization;
using System.Linq;
using Android.Graphics;
using Android.Text;
using Android.Text.Style;
using Android.Widget;
using LanlaNia.MobileApp;
using LanlaNia.MobileApp.Properties;

namespace LanlaNia.MobileApp.Droid
{
	internal class SelectCell : TextViewCellBase
	{
		private bool allowMultiple;
		private string rawLabel;
		private SelectFieldBase.SelectedOption[] Options { get; set; }
		private Android.Graphics.Drawables.Drawable navigationMark;

		public SelectCell(Android.Views.ViewGroup parent) : base(parent)
		{
			ItemView.Clickable = true;
			textView.Click += TextView_Click;
			this.navigationMark = LoadNavigationMark();
		}

		protected override void UpdateUI()
		{
			// The navigation mark appears only when options exist and the cell is editable.
			textView.SetCompoundDrawablesWithIntrinsicBounds(null, null, Options != null && !ReadOnly ? navigationMark : null, null);
		}

		public override void BindToField(TaskField field, bool readOnlyOverride)
		{
			base.BindToField(field, readOnlyOverride);

			allowMultiple = field is FlagsField;
			rawLabel = field.Label;

			Options = ((SelectFieldBase)field).GetRuntimeOptions();
			if (Options != null)
			{
				bool first = true;
				// Selected options are joined with the culture's list separator plus a space, for
				// example "Red, Blue" where the separator is a comma.
				string separator = CultureInfo.CurrentCulture.TextInfo.ListSeparator + " ";
				var text = new SpannableStringBuilder();
				foreach (var opt in Options.Where(o => o.Selected))
				{
					if (!first)
						text.Append(separator);
					first = false;
					if (!String.IsNullOrEmpty(opt.Color))
					{
						var color = new RGBColor(opt.Color);
						// A coloured option gets a space on each side, a background of its colour
						// and text in its contrast colour, so it reads as a tag.
						OSUtilities.Append(text, " " + opt.Text + " ", new CharacterStyle[] { new BackgroundColorSpan(OSUtilities.ToUIColor(color)), new ForegroundColorSpan(OSUtilities.ToUIColor(color.ContrastColor())) });
					}
					else
						text.Append(opt.Text);
				}
				textView.SetText(new SpannableString(text), TextView.BufferType.Spannable);
			}

			UpdateUI();
		}

		private void TextView_Click(object sender, EventArgs e)
		{
			if (!ReadOnly)
				Parent.PushStep(FieldId, new SelectFragment { Title = String.Format(Res.TitleSelect, rawLabel), AllowMultiple = allowMultiple, Options = Options });
		}

	}
}
