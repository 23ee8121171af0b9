/*
 * A field that holds an optional TimeSpan, with a format code and a number of decimal places read
 * from XML attributes. FormatValue either prints a clock-style pattern or a single unit with
 * decimals. The smart code, and any unknown code, picks the largest unit worth at least one and
 * appends an English unit word. ParseImpl strips a leading culture sign, then tries three readings
 * in order: a number with an optional unit word, a colon-separated clock form, and an XML Schema
 * duration. The sign is applied at the end.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json;
using Res = LanlaNia.MobileApp.Properties.Res;

namespace LanlaNia.MobileApp
{
   public class DurationField : TaskField
   {
      public const string HourMinuteFormat = "hh:mm";
      public const string HourMinuteSecondFormat = "hh:mm:ss";
      public const string MinuteFormat = ":mm";
      public const string MinuteSecondFormat = ":mm:ss";
      public const string SmartFormat = "G";
      public const string DaysFormat = "d";
      public const string HoursFormat = "h";
      public const string MinutesFormat = "m";
      public const string SecondsFormat = "s";

      /// <summary>
      /// This is one of the code constants above; null or any other text formats like SmartFormat.
      /// </summary>
      [JsonProperty]
      public string Format;
      /// <summary>
      /// The number of decimal places, used for single-unit output and for rounding parsed numbers;
      /// it is zero when the XML attribute is missing or not an integer.
      /// </summary>
      [JsonProperty]
      public int Precision;

      public DurationField()
      {
      }

      [JsonConverter(typeof(Json.SafeStringEnumConverter)), JsonProperty]
      public override FieldType Type => FieldType.Duration;

      public override string GetStringValue(CultureInfo culture, TimeZoneInfo timeZone)
      {
         return FormatValue(Value, Format, Precision, culture);
      }

      /// <summary>
      /// ParseImpl turns null or blank input into a null value with success, so clearing the field
      /// never sets an error.
      /// </summary>
      protected override bool ParseValue(string input, CultureInfo culture, TimeZoneInfo timeZone)
      {
         if (ParseImpl(input, Precision, Format, culture, out TimeSpan? val))
         {
            Value = val;
            return true;
         }

         SetError(Res.ErrorInvalidDuration, input);
         return false;
      }

      public static string FormatValue(TimeSpan? value, string format, int precision, CultureInfo culture)
      {
         if (value.HasValue)
         {
            var val = value.Value;
            string sign = string.Empty, descr = string.Empty;
            // A negative span is formatted by its magnitude with the culture's negative sign in
            // front, so minus 90 minutes in hh:mm gives "-1:30".
            if (val < TimeSpan.Zero)
            {
               sign = culture.NumberFormat.NegativeSign;
               val = -val;
            }

            // This builds the single-unit pattern: sign, a number with at least one integer digit
            // and up to precision optional decimals, then the unit word. With precision 2 it is
            // {0}{1:#0.##}{2}.
            var strb = new StringBuilder("{0}{1:#0");
            if (precision > 0)
            {
               strb.Append('.');
               strb.Append('#', precision);
            }
            strb.Append("}{2}");

            string dtfmt = strb.ToString();
            // The loop runs at most twice: the smart branch swaps in a concrete unit code and
            // word, and the next pass returns through that case.
            while (true)
            {
               switch (format)
               {
                  case HourMinuteFormat:
                     // (int)TotalHours lets hours pass 23: 26 h 5 m prints "26:05".
                     return string.Format(culture, "{0}{1:D}:{2:D2}", sign,
                        (int)val.TotalHours, val.Minutes);

                  case HourMinuteSecondFormat:
                     return string.Format(culture, "{0}{1:D}:{2:D2}:{3:D2}", sign,
                        (int)val.TotalHours, val.Minutes, val.Seconds);

                  case MinuteFormat:
                     // F0 rounds the total minutes to a whole number, seconds included: 100
                     // seconds prints ":2".
                     return string.Format(culture, "{0}:{1:F0}", sign,
                        val.TotalMinutes);

                  case MinuteSecondFormat:
                     return string.Format(culture, "{0}:{1:D2}:{2:D2}", sign,
                        (int)val.TotalMinutes, val.Seconds);

                  case DaysFormat:
                     return string.Format(culture, dtfmt, sign, val.TotalDays, descr);

                  case HoursFormat:
                     return string.Format(culture, dtfmt, sign, val.TotalHours, descr);

                  case MinutesFormat:
                     return string.Format(culture, dtfmt, sign, val.TotalMinutes, descr);

                  case SecondsFormat:
                     return string.Format(culture, dtfmt, sign, val.TotalSeconds, descr);

                  default:
                  case SmartFormat:
                     // Worked example: 36 hours with precision 1 gives "1.5 days", and 59 minutes
                     // gives "59 mins".
                     if (val.TotalDays >= 1)
                     {
                        format = DaysFormat;
                        descr = " days";
                     }
                     else if (val.TotalHours >= 1)
                     {
                        format = HoursFormat;
                        descr = " hrs";
                     }
                     else if (val.TotalMinutes >= 1)
                     {
                        format = MinutesFormat;
                        descr = " mins";
                     }
                     else
                     {
                        format = SecondsFormat;
                        descr = " secs";
                     }
                     break;
               }
            }
         }
         return string.Empty;
      }

      /// <summary>
      /// A lazy number part is followed by an optional unit word anchored at the end. Text with no
      /// known unit ending goes wholly into the number group, and the unit group is empty.
      /// </summary>
      protected static readonly Regex rgNumberWithUnit = new Regex(@"^(?<number>(.*?))\s*
			(?<unit>(
			(d|days|day|dys|dy|dd)|
			(h|hours|hour|hrs|hr|hh)|
			(m|minutes|minute|mins|min|mm)|
			(s|seconds|second|secs|sec|ss)))?$", RegexOptions.IgnorePatternWhitespace | RegexOptions.Singleline | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase);

      /// <summary>
      /// This reads optional days and a dot, optional hours, any one separator, minutes, and
      /// optionally a second separator, seconds 0–59 and up to seven fraction digits, e.g.
      /// "1.02:30:15.5" or ":45".
      /// </summary>
      protected static readonly Regex rgSeparatedParts = new Regex(@"^((?<day>\d+)\.)?(?<hour>\d+)?(?<sep1>.)(?<minute>\d+)((?<sep2>.)(?<second>[0-5]?\d)(\.(?<ms>\d{1,7}))?)?$", RegexOptions.IgnorePatternWhitespace | RegexOptions.Singleline | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase);

      public static bool ParseImpl(string input, int precision, string format, CultureInfo culture, out TimeSpan? value)
      {
         if (string.IsNullOrWhiteSpace(input))
         {
            value = null;
            return true;
         }

         // The value is set non-null before parsing so the final Negate always has a value to work
         // on.
         value = TimeSpan.Zero;

         input = input.Trim();

         // determine sign
         int sign = 1;
         // Only the first character decides the sign; it is compared with the culture's sign
         // strings.
         string ch = input[0].ToString();
         if (ch == culture.NumberFormat.NegativeSign)
         {
            sign = -1;
            input = input.Substring(1);
         }
         else if (ch == culture.NumberFormat.PositiveSign)
         {
            input = input.Substring(1);
         }

         try
         {
            // Первый шанс - нам дали формат с наименованием и, возможно, числом
            bool parsed = true;
            var match = rgNumberWithUnit.Match(input);
            // AllowDecimalPoint alone means thousands separators, exponents or an inner sign make
            // TryParse fail, and the text falls through to the separated form.
            if (match.Success && decimal.TryParse(match.Result("${number}"),
               NumberStyles.AllowDecimalPoint, culture, out decimal val))
            {
               // Rounding happens before conversion: with precision 0, "1.6 h" becomes 2 hours.
               val = Math.Round(val, precision);
               string unit = match.Result("${unit}");
               if (unit == string.Empty)
               {
                  // Without a unit, a single-unit format code supplies one; otherwise the number
                  // means hours, so "1.5" is 90 minutes.
                  if (format == SecondsFormat || format == MinutesFormat || format == HoursFormat || format == DaysFormat)
                     unit = format;
                  else
                     unit = "h";
               }

               // parsed stays true while no reading has succeeded; it is cleared here because a
               // unit always sets the value below.
               parsed = false;

               // Units are told apart by their first letter, so "mins" and "mm" both mean minutes.
               switch (unit.Substring(0, 1).ToLower())
               {
                  case "d":
                     value = TimeSpan.FromDays(Convert.ToDouble(val));
                     break;

                  case "h":
                     value = TimeSpan.FromHours(Convert.ToDouble(val));
                     break;

                  case "m":
                     value = TimeSpan.FromMinutes(Convert.ToDouble(val));
                     break;

                  case "s":
                     value = TimeSpan.FromSeconds(Convert.ToDouble(val));
                     break;

                  default:
                     parsed = true;
                     break;
               }
            }
            else
            {
               // Второй шанс - нам дали формат с разделителями
               match = rgSeparatedParts.Match(input);
               if (match.Success)
               {
                  string sep1 = match.Result("${sep1}");
                  // Only colon separators count: "1:30" is 1 h 30 m, and "1:30:20" adds 20 s.
                  if (sep1 == ":")
                  {
                     string sep2 = match.Result("${sep2}");
                     if (sep2 == string.Empty || sep2 == sep1)
                     {
                        string day = match.Result("${day}");
                        string hour = match.Result("${hour}");

                        int d, h, m, s;
                        int.TryParse(match.Result("${day}"), out d);
                        int.TryParse(match.Result("${hour}"), out h);
                        int.TryParse(match.Result("${minute}"), out m);
                        int.TryParse(match.Result("${second}"), out s);

                        // Range checks apply only when a larger unit is present: hours must be
                        // under 24 when days are given, and minutes under 60 when hours are given.
                        // So "90:00" is 90 hours, but "1.25:00" falls through.
                        if (0 == day.Length || h < 24)
                        {
                           if (0 == hour.Length || m < 60)
                           {
                              // The fraction digits padded to seven become ticks: ".5" turns into
                              // 5000000 ticks, half a second, and no fraction gives zero.
                              value = new TimeSpan(d, h, m, s) + TimeSpan.FromTicks(long.Parse(match.Result("${ms}").PadRight(7, '0')));
                              parsed = false;
                           }
                        }
                     }
                  }
               }
            }

            // Третий шанс - нам дали чо-то непонятное
            if (parsed)
            {
               // The last attempt reads ISO 8601 duration text such as "PT1H30M"; other text
               // throws FormatException, which is caught below as failure.
               value = XmlConvert.ToTimeSpan(input);
            }

            if (sign < 0)
               value = value.Value.Negate();

            return true;
         }
         catch (OverflowException)
         {
            // On failure, value keeps whatever was set before the throw, at least TimeSpan.Zero,
            // rather than null.
            return false;
         }
         catch (FormatException)
         {
            return false;
         }
      }

      public DurationField(Task parent, XmlReader reader) : base(parent, reader)
      {
         Format = reader.GetAttribute("format");
         int.TryParse(reader.GetAttribute("precision"), out Precision);
         // The return value is not checked, so element text that cannot be read starts the field
         // at zero instead of null.
         ParseImpl(reader.ReadElementContentAsString(), Precision, Format, CultureInfo.InvariantCulture, out TimeSpan? val);
         AddValue(val);
      }

      public TimeSpan? Value
      {
         get => (TimeSpan?)base.Value;
         set => base.Value = value;
      }
   }
}
