/*
 * Time field cell: tapping opens a time picker unless read-only. The chosen time is rounded by
 * RoundTime, placed on today's date, and reported as an invariant short time string, or null when
 * cleared.
 */
using System;
using System.Globalization;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace LanlaNia.MobileApp.Droid
{
  public class TimeEditCell : TextViewCellBase
  {
    private DateTimeOffset? value;

    public TimeEditCell(ViewGroup parent) : base(parent)
    {
      textView.SetBackgroundResource(Resource.Drawable.spinner_background);
      textView.Click += TextView_Click;
      textView.Focusable = false;
    }

    public override void BindToField(TaskField field, bool readOnlyOverride)
    {
      base.BindToField(field, readOnlyOverride);
      // The cast requires the field value to be a DateTimeOffset or null.
      value = (DateTimeOffset?)field.Value;
      textView.Text = field.GetStringValue();
    }

    private void TextView_Click(object sender, EventArgs e)
    {
      if (!ReadOnly)
      {
        DateTimePickerUtilities.DisplayTimePicker (ItemView.Context, value, SetTime);
      }
    }

    private void SetTime (TimeSpan? value)
    {
      if (value != null) {
        // Today's date carries the rounded time; the implicit DateTime-to-DateTimeOffset
        // conversion applies the local offset.
        this.value = DateTime.Today + DateTimePickerUtilities.RoundTime (value.Value);
      } else {
        this.value = null;
      }
      // Invariant "t" gives 24-hour HH:mm regardless of the device locale.
      NotifyValueChanged(this.value?.ToString("t", CultureInfo.InvariantCulture));
    }
  }
}
