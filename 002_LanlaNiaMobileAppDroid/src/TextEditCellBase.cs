/*
 * Base for cells that edit a value in an EditText and report the new text once the field loses
 * focus.
 */
using AndroidX.AppCompat.Widget;
using Android.Text;
using Android.Views;
using Android.Widget;
using LanlaNia.MobileApp;

namespace LanlaNia.MobileApp.Droid
{
	public abstract class TextEditCellBase : DetailCellBase, View.IOnFocusChangeListener
	{
		protected EditText editText;
		protected string initialValue;

		protected abstract View LoadContent(ViewGroup parent);

		public TextEditCellBase(ViewGroup parent)
			: base(parent)
		{
			// LoadContent must assign editText, because the next line sets its focus listener.
			AddContentView(LoadContent(parent), 1);
			editText.OnFocusChangeListener = this;
		}

		public override void BindToField(TaskField field, bool readOnlyOverride)
		{
			base.BindToField(field, readOnlyOverride);
			editText.Text = initialValue = field.UserInput ?? field.GetEditStringValue();
		}

		protected void NotifyIfNeeded()
		{
			if (initialValue != null && editText.Text != initialValue)
				NotifyValueChanged(initialValue = editText.Text);
		}

		void View.IOnFocusChangeListener.OnFocusChange(View v, bool hasFocus)
		{
			if (!hasFocus)
				NotifyIfNeeded();
		}
	}
}
