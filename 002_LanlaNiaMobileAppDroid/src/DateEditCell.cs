/*
 * Date field cell: a non-focusable, spinner-styled text that opens a date picker on tap unless
 * read-only. The chosen date, with its time part dropped, is reported as an invariant short date
 * string, or null when cleared.
 */
using System;
using System.Globalization;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace LanlaNia.MobileApp.Droid
{
  public class DateEditCell : TextViewCellBase
  {
    private DateTimeOffset? value;

    public DateEditCell(ViewGroup parent) : base(parent)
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
        DateTimePickerUtilities.DisplayDatePicker(ItemView.Context, value, SetDate);
      }
    }

    private void SetDate(DateTime? value)
    {
      // .Date drops the time of day; a null pick clears the value.
      this.value = value?.Date;
      // Invariant "d" gives month/day/four-digit year whatever the device locale.
      NotifyValueChanged(this.value?.ToString("d", CultureInfo.InvariantCulture));
    }
  }
}
