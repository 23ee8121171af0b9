/*
 * Serves as the base for detail-form cells: it inflates a common layout with a label and an error
 * line, lets subclasses insert their own content, and binds a task field's id, read-only state,
 * label and error message. Subclasses report edits through NotifyValueChanged, which reaches the
 * ValueChanged listener only while the cell is editable. Unbind drops that listener.
 */
using System;

using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;

namespace LanlaNia.MobileApp.Droid
{
    public abstract class DetailCellBase : TableViewFragment.TableCell
    {
        protected static LinearLayout.LayoutParams WrapContent = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.WrapContent, LinearLayout.LayoutParams.WrapContent);
        protected static LinearLayout.LayoutParams FullWidth = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.WrapContent);

        public DetailFragment Parent;
        private bool readOnly;

        protected DetailCellBase(ViewGroup parent)
            : base(FromResource(parent, Resource.Layout.detail_data_cell_base))
        {
        }

        public string FieldId { get; set; }

        public virtual string Label
        {
            get { return ItemView.FindViewById<TextView>(Resource.Id.cell_detail_label).Text; }
            set { ItemView.FindViewById<TextView>(Resource.Id.cell_detail_label).Text = value; }
        }

        public virtual string Error
        {
            get { return ItemView.FindViewById<TextView>(Resource.Id.cell_detail_error).Text; }
            set
            {
                var error = ItemView.FindViewById<TextView>(Resource.Id.cell_detail_error);
                error.Text = value ?? "";
                // Null and empty both hide the error line, so it takes no space when there is no
                // message.
                error.Visibility = error.Text != "" ? ViewStates.Visible : ViewStates.Gone;
            }
        }

        public virtual bool ReadOnly
        {
            get { return readOnly; }
            set
            {
                // UpdateUI runs only on an actual change, so subclasses refresh their controls
                // once per switch.
                if (readOnly != value)
                {
                    readOnly = value;
                    UpdateUI();
                }
            }
        }

        protected Drawable LoadNavigationMark()
        {
            return OSUtilities.LoadTinted(ItemView.Context, Resource.Drawable.arrow_gray, Android.Resource.Attribute.TextColorSecondary);
        }

        /// <summary>
        /// By default the view is inserted at child index 1 of the item view; each later insert at
        /// the same index goes in front of the earlier ones.
        /// </summary>
        protected void AddContentView(View view, int position = 1)
        {
            ((ViewGroup)ItemView).AddView(view, position);
        }

        protected virtual void UpdateUI()
        {
        }

        public virtual void BindToField(TaskField field, bool readOnlyOverride)
        {
            FieldId = field.Id;
            // Either the caller's override or a read-only field mode makes the cell read-only.
            ReadOnly = readOnlyOverride || field.Mode == FieldMode.Read;
            // Required fields get " *" appended, so "Name" is shown as "Name *".
            Label = field.Label + (field.Mode == FieldMode.Required ? " *" : "");
            Error = field.ErrorMessage;
        }

        public override void Unbind()
        {
            base.Unbind();
            // Clearing the listener keeps a recycled cell from reporting into its previous
            // binding.
            ValueChanged = null;
        }

        public Action<DetailCellBase, string> ValueChanged;

        protected void NotifyValueChanged(string value)
        {
            if (!ReadOnly && ValueChanged != null)
                ValueChanged(this, value);
        }
    }
}
