using AndroidX.AppCompat.Widget;
using System;
using System.Globalization;
using System.Linq;
using Android.Text;
using Android.Text.Style;
using Android.Views;
using Android.Widget;
using LanlaNia.MobileApp;
using LanlaNia.MobileApp.Properties;

namespace LanlaNia.MobileApp.Droid
{
	/// <summary>
	/// Allows to edit a single number on a line.
	/// </summary>
	public class NumericEditCell : TextEditCellBase
	{
		private TextView unitText;

		public NumericEditCell(ViewGroup parent) : base(parent)
		{
		}

		protected override View LoadContent(ViewGroup parent)
		{
			View content = TableViewFragment.TableCell.FromResource(parent, Resource.Layout.cell_numeredit);
			unitText = content.FindViewById<TextView>(Resource.Id.unit);

			// inputType="phone" works well only when digits are entered into empty text field (otherwise sometimes suggests to enter phone number, e.g. on removing zero).
			editText = (AppCompatEditText) content.FindViewById(Resource.Id.editText);
			// The filter keeps only digits, the culture's decimal separator and its negative sign;
			// anything else drops the whole inserted chunk, so pasting "1a" inserts nothing.
			editText.SetFilters(new IInputFilter[] { new NumericInputFilter(CultureInfo.CurrentCulture.NumberFormat) });
			return content;
		}

		public override void BindToField(TaskField field, bool readOnlyOverride)
		{
			base.BindToField(field, readOnlyOverride);

			string unit = ((NumericField)field).Unit;
			unitText.Text = unit;
			unitText.Visibility = !String.IsNullOrEmpty(unit) ? ViewStates.Visible : ViewStates.Gone;

			UpdateUI();
		}

		protected override void UpdateUI()
		{
			base.UpdateUI();
			// InputType and the raw input type are set separately so the keyboard shows a signed
			// decimal number pad while the field stays a text class; Null blocks the keyboard when
			// read-only.
			editText.InputType = ReadOnly ? InputTypes.Null : InputTypes.ClassText;
			editText.SetRawInputType(ReadOnly ? InputTypes.Null : InputTypes.NumberFlagSigned | InputTypes.ClassNumber | InputTypes.NumberFlagDecimal);
		}

		private class NumericInputFilter : Java.Lang.Object, IInputFilter
		{
			private char negativeSign;
			private char decimalPoint;

			/// <summary>
			/// Only the first character of each culture string is used, so multi-character signs
			/// are cut to one character.
			/// </summary>
			public NumericInputFilter(NumberFormatInfo nf)
			{
				negativeSign = nf.NegativeSign[0];
				decimalPoint = nf.NumberDecimalSeparator[0];
			}

			public Java.Lang.ICharSequence FilterFormatted(Java.Lang.ICharSequence source, int start, int end, ISpanned dest, int dstart, int dend)
			{
				// Entry of dot from soft keyboard replaces it with decimal separator if the later differs. Note that stock Android keyboard has period on numeric page.
				if (decimalPoint != '.' && start == 0 && end == 1 && source.CharAt(0) == '.')
					return new Java.Lang.String(dstart == 0 ? negativeSign.ToString() : decimalPoint.ToString());

				for (int i = start; i < end; i++)
				{
					char ch = source.CharAt(i);
					if (!char.IsDigit(ch) && ch != decimalPoint && ch != negativeSign)
						return new Java.Lang.String("");
				}
				// Null tells Android to accept the source unchanged.
				return null;
			}
		}
	}
}
