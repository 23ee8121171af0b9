/*
 * Shows Android date and time picker dialogs whose three buttons (done, today or now, and clear)
 * report a nullable result through a callback, and merges such results into a nullable
 * DateTimeOffset. The display methods seed each dialog from the current value, or from today or
 * the current time when there is none. The dialog subclasses leave the platform set-callback empty
 * and route every button through their own OnClick, which calls the supplied setter and then
 * dismisses. SetDate and SetTime combine the new part with the kept part and tell the caller
 * whether anything changed.
 */
using System;
using System.Globalization;

using Android.App;
using Android.Content;
using Android.Widget;

namespace LanlaNia.MobileApp.Droid
{
    class DateTimePickerUtilities
    {
        public static void DisplayDatePicker(Context context, DateTimeOffset? value, Action<DateTime?> setDate)
        {
            // With no value, the picker opens on today's date.
            var date = value?.Date ?? DateTime.Today;
            var dlg = new FixedDatePickerDialog(context, date, setDate);
            dlg.Show();
        }

        public static void DisplayTimePicker(Context context, DateTimeOffset? value, Action<TimeSpan?> setTime)
        {
            var time = value?.TimeOfDay ?? DateTime.Now.TimeOfDay;
            var dlg = new FixedTimePickerDialog(context, time, setTime);
            dlg.Show();
        }

        /// <summary>
        /// Drops everything below whole minutes: for 10:15:42.5 the modulo removes the 42.5 seconds
        /// of ticks, giving 10:15:00.
        /// </summary>
        public static TimeSpan RoundTime(TimeSpan value)
            => TimeSpan.FromTicks(value.Ticks - value.Ticks % TimeSpan.TicksPerMinute);

        /// <summary>
        /// Null clears the whole value. A new date on an empty value takes the current time of day;
        /// otherwise it keeps the existing time. In both cases the time is truncated to the minute,
        /// and the DateTime sum converts implicitly to DateTimeOffset.
        /// </summary>
        public static bool SetDate(ref DateTimeOffset? value, DateTime? newValue)
        {
            var oldValue = value;
            if (newValue == null)
                value = null;
            else if (value == null)
                value = newValue.Value.Date + RoundTime(DateTime.Now.TimeOfDay);
            else
                value = newValue.Value.Date + RoundTime(value.Value.TimeOfDay);
            // Nullable comparison: true when exactly one side is null, or when both hold different
            // instants.
            return value != oldValue;
        }

        /// <summary>
        /// Replaces the time of day while keeping the date, or uses today's date when empty. The
        /// new span is added to that day's midnight as ticks, so a span of 14:30 yields 14:30 on
        /// that day.
        /// </summary>
        public static bool SetTime(ref DateTimeOffset? value, TimeSpan? newValue)
        {
            var oldValue = value;
            if (newValue == null)
                value = null;
            else if (value == null)
                value = DateTime.Today.AddTicks(newValue.Value.Ticks);
            else
                value = value.Value.Date.AddTicks(newValue.Value.Ticks);
            return value != oldValue;
        }

        class FixedDatePickerDialog : DatePickerDialog
        {
            Action<DateTime?> dateSetter;

            public FixedDatePickerDialog(Context context, DateTime value, Action<DateTime?> dateSetter)
                : base(context, Dialog_SetDate, value.Year, value.Month - 1, value.Day)
            {
                this.dateSetter = dateSetter;
                // Registering this dialog as the listener for all three buttons sends every press
                // to the OnClick override below.
                SetButton((int)DialogButtonType.Positive, Properties.Res.ActionDone, this);
                SetButton((int)DialogButtonType.Neutral, Properties.Res.ActionToday, this);
                SetButton((int)DialogButtonType.Negative, Properties.Res.ActionClear, this);
            }

            public override void OnClick(IDialogInterface dialog, int which)
            {
                switch ((DialogButtonType)which)
                {
                    case DialogButtonType.Neutral:
                        dateSetter(DateTime.Today);
                        break;
                    case DialogButtonType.Negative:
                        dateSetter(null);
                        break;
                    case DialogButtonType.Positive:
                        // DatePicker.DateTime is the date currently shown in the picker, so Done
                        // returns whatever the user scrolled to.
                        dateSetter(DatePicker.DateTime);
                        break;
                }
                // The dialog is dismissed after any button, including values not matched above.
                Dismiss();
            }

            /// <summary>
            /// This is required by the base constructor; results come from OnClick instead, so it
            /// does nothing.
            /// </summary>
            private static void Dialog_SetDate(object sender, DatePickerDialog.DateSetEventArgs args)
            {
            }
        }

        class FixedTimePickerDialog : TimePickerDialog
        {
            Action<TimeSpan?> timeSetter;

            public FixedTimePickerDialog(Context context, TimeSpan value, Action<TimeSpan?> timeSetter)
                : base(context, Dialog_OnTimeSet, value.Hours, value.Minutes,
                    CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.IndexOf('t') < 0)
            {
                // Pressing Done before any change returns this initial span exactly as given,
                // seconds included.
                Time = value;
                this.timeSetter = timeSetter;
                SetButton((int)DialogButtonType.Positive, Properties.Res.ActionDone, this);
                SetButton((int)DialogButtonType.Neutral, Properties.Res.ActionNow, this);
                SetButton((int)DialogButtonType.Negative, Properties.Res.ActionClear, this);
            }

            public TimeSpan Time { get; set; }

            public override void OnClick(IDialogInterface dialog, int which)
            {
                switch ((DialogButtonType)which)
                {
                    case DialogButtonType.Neutral:
                        timeSetter(DateTime.Now.TimeOfDay);
                        break;
                    case DialogButtonType.Negative:
                        timeSetter(null);
                        break;
                    case DialogButtonType.Positive:
                        timeSetter(Time);
                        break;
                }
                Dismiss();
            }

            private static void Dialog_OnTimeSet(object sender, TimePickerDialog.TimeSetEventArgs args)
            {
            }

            public override void OnTimeChanged(TimePicker view, int hourOfDay, int minute)
            {
                base.OnTimeChanged(view, hourOfDay, minute);
                // Each change in the picker is captured here with zero seconds, for the Done
                // button to read.
                Time = new TimeSpan(hourOfDay, minute, 0);
            }
        }
    }
}
