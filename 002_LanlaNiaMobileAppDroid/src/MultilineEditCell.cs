/*
 * Provides an edit cell for multiline text fields that can also show a history block. Binding sets
 * the row count and line mode, then inserts the history view into the item view, plus a divider
 * for the large entry style. Unbind removes both views so a recycled cell starts without them.
 */
using System;

using Android.Text;
using Android.Views;

using AndroidX.AppCompat.Widget;

namespace LanlaNia.MobileApp.Droid
{
    public class MultilineEditCell : TextEditCellBase
    {
        HistoryTextView historyView;
        View separatorView;
        int rows;

        public MultilineEditCell(ViewGroup parent)
            : base(parent)
        {
            // The history and divider views are created once per cell and attached only while a
            // bound field has history.
            historyView = new HistoryTextView(parent.Context) { LayoutParameters = FullWidth };
            separatorView = new View(parent.Context)
            {
                LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, 1),
                Background = OSUtilities.LoadDrawableFromAttributeId(parent.Context, Android.Resource.Attribute.ListDivider)
            };
        }

        protected override View LoadContent(ViewGroup parent)
        {
            editText = new AppCompatEditText(parent.Context) { Focusable = true };
            return editText;
        }

        public override void BindToField(TaskField field, bool readOnlyOverride)
        {
            base.BindToField(field, readOnlyOverride);

            var multilineField = (MultilineTextField)field;
            // A row count of 0 means 3 rows; exactly one row switches the editor to single-line
            // mode.
            rows = multilineField.Rows != 0 ? multilineField.Rows : 3;
            editText.SetSingleLine(rows == 1);

            if (!String.IsNullOrEmpty(multilineField.History))
            {
                historyView.SetText(multilineField.Preformatted, multilineField.History);
                switch (multilineField.DataEntry)
                {
                    case MultilineDataEntry.Small:
                        // Small places the history at child index 2. Large inserts the divider and
                        // then the history at index 1, so the history ends up ahead of the divider
                        // in child order.
                        AddContentView(historyView, 2);
                        break;
                    case MultilineDataEntry.Large:
                        AddContentView(separatorView);
                        AddContentView(historyView);
                        break;
                }
            }

            // This call is needed because the ReadOnly setter inside base.BindToField can run
            // UpdateUI before rows holds this field's value.
            UpdateUI();
        }

        protected override void UpdateUI()
        {
            base.UpdateUI();
            // InputTypes.Null stops keyboard entry while the cell is read-only.
            editText.InputType = ReadOnly ? InputTypes.Null : InputTypes.ClassText
                | InputTypes.TextFlagMultiLine
                | InputTypes.TextFlagAutoCorrect
                | InputTypes.TextFlagCapSentences;
            // The input type resets the line mode, so the rows setting is applied again after it.
            editText.SetSingleLine(rows == 1);
        }

        public override void Unbind()
        {
            base.Unbind();
            ((ViewGroup)this.ItemView).RemoveView(historyView);
            ((ViewGroup)this.ItemView).RemoveView(separatorView);
        }
    }
}
