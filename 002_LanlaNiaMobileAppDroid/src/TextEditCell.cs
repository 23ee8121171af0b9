/*
 * Single-line text editor whose length limit and keyboard type follow the bound field.
 */
using AndroidX.AppCompat.Widget;
using Android.Content;
using Android.Text;
using Android.Views;
using Android.Widget;
using LanlaNia.MobileApp;

namespace LanlaNia.MobileApp.Droid
{
	public class TextEditCell : TextEditCellBase
	{
		private static IInputFilter[] NoFilters = new IInputFilter[0];
		private InputTypes inputType;

		public TextEditCell(ViewGroup parent)
			: base(parent)
		{
		}

		protected override View LoadContent(ViewGroup parent)
		{
			editText = new AppCompatEditText(parent.Context) { Focusable = true };
			editText.SetSingleLine(true);

			return editText;
		}

		public override void BindToField(TaskField field, bool readOnlyOverride)
		{
			base.BindToField(field, readOnlyOverride);
			var filters = NoFilters;
			if (field is TextField textField)
			{
				var length = textField.Length;
				// A TextField with Length 40 limits input to 40 characters. Zero, a negative value
				// or int.MaxValue means no limit, and the empty filter set then replaces any
				// filter left from an earlier binding.
				if (length > 0 && length < int.MaxValue)
					filters = new IInputFilter[] { new InputFilterLengthFilter(length) };
			}
			editText.SetFilters(filters);

			inputType = InputTypes.ClassText;
			// Phone fields use the phone class alone, while URL and email fields add a variation
			// to the text class.
			if (field is PhoneField)
				inputType = InputTypes.ClassPhone;
			else if (field is UrlField)
				inputType |= InputTypes.TextVariationUri;
			else if (field is EmailField)
				inputType |= InputTypes.TextVariationEmailAddress;

			UpdateUI();
		}

		protected override void UpdateUI()
		{
			base.UpdateUI();
			editText.InputType = ReadOnly ? InputTypes.Null : inputType;
		}
	}
}
