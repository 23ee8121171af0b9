/*
 * Edits a nullable date-time field as two tappable text views, one for the date and one for the
 * time, each opening a picker dialog from DateTimePickerUtilities. Binding converts the stored
 * value to local time for display. Picker results are merged into the held value by the shared
 * SetDate and SetTime helpers, and only an actual change is reported upward, as an
 * invariant-culture "g" string.
 */
using System;
using System.Globalization;

using Android.App;
using Android.Content;
using Android.Widget;

namespace LanlaNia.MobileApp.Droid
{
    public class DateTimeEditCell : DetailCellBase
    {
        DateTimeOffset? value;
        TextView datePart;
        TextView timePart;

        public DateTimeEditCell(Android.Views.ViewGroup parent)
            : base(parent)
        {
            var view = FromResource(parent, Resource.Layout.detail_data_cell_datetime);
            view.Click += DatePart_Click;

            datePart = view.FindViewById<TextView>(Resource.Id.cell_data_datetime_date);
            datePart.Click += DatePart_Click;
            // Keeping both parts unfocusable leaves them as tap targets only; the tap handlers
            // open the pickers.
            datePart.Focusable = false;

            timePart = view.FindViewById<TextView>(Resource.Id.cell_data_datetime_time);
            timePart.Click += TimePart_Click;
            timePart.Focusable = false;

            AddContentView(view);
        }

        public override void BindToField(TaskField field, bool readOnlyOverride)
        {
            base.BindToField(field, readOnlyOverride);

            // The field value must be a boxed DateTimeOffset or null, or this cast throws.
            value = (DateTimeOffset?)field.Value;
            if (value != null)
                value = TimeZoneInfo.ConvertTime(value.Value, TimeZoneInfo.Local);
            // Null leaves both text views empty; otherwise "d" and "t" give the current culture's
            // short date and short time.
            datePart.Text = value?.ToString("d", CultureInfo.CurrentCulture);
            timePart.Text = value?.ToString("t", CultureInfo.CurrentCulture);
        }

        private void DatePart_Click(object sender, EventArgs e)
        {
            if (!ReadOnly)
                DateTimePickerUtilities.DisplayDatePicker(datePart.Context, value, SetDate);
        }

        private void TimePart_Click(object sender, EventArgs e)
        {
            if (!ReadOnly)
                DateTimePickerUtilities.DisplayTimePicker(timePart.Context, value, SetTime);
        }

        private void SetDate(DateTime? value)
        {
            // The helper rewrites this.value in place and returns whether it changed, so choosing
            // the same date again sends no notification.
            if (DateTimePickerUtilities.SetDate(ref this.value, value))
                NotifyValueChanged(this.value?.ToString("g", CultureInfo.InvariantCulture));
        }

        private void SetTime(TimeSpan? value)
        {
            if (DateTimePickerUtilities.SetTime(ref this.value, value))
                NotifyValueChanged(this.value?.ToString("g", CultureInfo.InvariantCulture));
        }
    }
}
