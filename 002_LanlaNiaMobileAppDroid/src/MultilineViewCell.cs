/*
 * Shows a multiline field's string value, read-only, through a HistoryTextView added to the base
 * cell.
 */
using Android.Views;

namespace LanlaNia.MobileApp.Droid
{
    internal class MultilineViewCell : DetailCellBase
    {
        protected HistoryTextView textView;

        public MultilineViewCell(ViewGroup parent)
            : base(parent)
        {
            textView = new HistoryTextView(parent.Context) { LayoutParameters = FullWidth };
            AddContentView(textView);
        }

        public override void BindToField(TaskField field, bool readOnlyOverride)
        {
            base.BindToField(field, readOnlyOverride);

            // The field must be a MultilineTextField; its Preformatted flag is passed along with
            // the value text.
            textView.SetText(((MultilineTextField)field).Preformatted, field.GetStringValue());
        }
    }
}
