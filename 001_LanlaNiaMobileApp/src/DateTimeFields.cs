/*
 * Typed task fields that each hold an optional DateTimeOffset: date only, time of day only, and
 * full date-time. Each type reads its starting value from an XML element when built from a reader.
 * Each parses user text in a fixed invariant edit pattern. Each formats the stored value either
 * for display in the caller's culture or back into that edit pattern, so edit text can be parsed
 * again. Only the full date-time type uses the time-zone argument; the date and time types ignore
 * it.
 */
using System;
using System.Globalization;
using System.Xml;
using Newtonsoft.Json;

namespace LanlaNia.MobileApp
{
   public abstract class DateTimeFieldBase : TaskField
   {
      /// <summary>
      /// Invariant "t" is HH:mm and "T" is HH:mm:ss, so XML time text parses with or without
      /// seconds.
      /// </summary>
      protected static string[] proxyValueTimeInputFormats = new string[] { "t", "T" };

      protected DateTimeFieldBase()
      {
      }

      public DateTimeOffset? Value
      {
         get => (DateTimeOffset?)base.Value;
         set
         {
            // The comparison keeps listeners from being notified when the current value is
            // assigned again, for example null on an already empty field.
            if (!Object.Equals(Value, value))
            {
               base.Value = value;
               SendNotifyValueChanged();
            }
         }
      }

      protected DateTimeFieldBase(Task parent, XmlReader reader) : base(parent, reader)
      {
      }
   }

   public class DateField : DateTimeFieldBase
   {
      public const string DisplayFormat = "D";
      public const string EditFormat = "d";

      public DateField()
      {
      }

      [JsonConverter(typeof(Json.SafeStringEnumConverter)), JsonProperty]
      public override FieldType Type => FieldType.Date;

      protected override bool ParseValue(string input, CultureInfo culture, TimeZoneInfo timeZone)
      {
         // Empty text clears the field and counts as success; input must not be null, because
         // Length is read directly.
         if (input.Length == 0)
         {
            Value = null;
            return true;
         }

         // The invariant "d" pattern is MM/dd/yyyy, whatever the user's culture.
         if (DateTime.TryParseExact(input, EditFormat, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal, out DateTime parsed))
         {
            // .Date drops any time part; because AssumeLocal gives a local DateTime, the offset is
            // the device's local one.
            Value = new DateTimeOffset(parsed.Date);
            return true;
         }

         // On failure the value is left unchanged and false is returned.
         SetError(Properties.Res.ErrorInvalidDate, input);
         return false;
      }

      public override string GetStringValue(CultureInfo culture, TimeZoneInfo timeZone)
      {
         return Value?.ToString(DisplayFormat, culture) ?? string.Empty;
      }

      public override string GetEditStringValue(CultureInfo culture, TimeZoneInfo timeZone)
      {
         // Editing uses the same invariant pattern that ParseValue accepts, so the edit text can
         // be read back.
         return Value?.ToString(EditFormat, CultureInfo.InvariantCulture) ?? string.Empty;
      }

      public DateField(Task parent, XmlReader reader) : base(parent, reader)
      {
         // Element text that does not match the edit pattern gives a null starting value instead
         // of an error.
         AddValue(DateTimeOffset.TryParseExact(reader.ReadElementContentAsString(), EditFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset parsed) ? parsed : (DateTimeOffset?)null);
      }
   }

   public class TimeField : DateTimeFieldBase
   {
      public const string DisplayFormat = "t";
      public const string EditFormat = "t";

      public TimeField()
      {
      }

      [JsonConverter(typeof(Json.SafeStringEnumConverter)), JsonProperty]
      public override FieldType Type => FieldType.Time;

      protected override bool ParseValue(string input, CultureInfo culture, TimeZoneInfo timeZone)
      {
         if (input.Length == 0)
         {
            Value = null;
            return true;
         }

         // Invariant "t" has no seconds, so typed text with seconds fails here, although the XML
         // reader accepts them.
         if (DateTime.TryParseExact(input, EditFormat, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal, out DateTime parsed))
         {
            // Only the time of day is kept: its ticks build a value on day one of year one with
            // zero offset, so 14:30 typed becomes 14:30 +00:00 on that day.
            Value = new DateTimeOffset(parsed.TimeOfDay.Ticks, TimeSpan.Zero);
            return true;
         }

         SetError(Properties.Res.ErrorInvalidTime, input);
         return false;
      }

      public override string GetStringValue(CultureInfo culture, TimeZoneInfo timeZone)
      {
         return Value?.ToString(DisplayFormat, culture) ?? string.Empty;
      }

      public override string GetEditStringValue(CultureInfo culture, TimeZoneInfo timeZone)
      {
         return Value?.ToString(EditFormat, CultureInfo.InvariantCulture) ?? string.Empty;
      }

      public TimeField(Task parent, XmlReader reader) : base(parent, reader)
      {
         // Text holding only a time takes the current date and local offset from the parse, unlike
         // values set by ParseValue.
         AddValue(DateTimeOffset.TryParseExact(reader.ReadElementContentAsString(), proxyValueTimeInputFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset parsed) ? parsed : (DateTimeOffset?)null);
      }
   }

   public class DateTimeField : DateTimeFieldBase
   {
      public const string DisplayFormat = "f";
      public const string EditFormat = "g";

      public DateTimeField()
      {
      }

      [JsonConverter(typeof(Json.SafeStringEnumConverter)), JsonProperty]
      public override FieldType Type => FieldType.Datetime;

      protected override bool ParseValue(string input, CultureInfo culture, TimeZoneInfo timeZone)
      {
         if (input.Length == 0)
         {
            Value = null;
            return true;
         }

         // Invariant "g" is MM/dd/yyyy HH:mm; without AssumeLocal the result has unspecified kind,
         // which GetUtcOffset treats as a time in the given zone.
         if (DateTime.TryParseExact(input, EditFormat, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out DateTime parsed))
         {
            // The text is read in the given time zone. Date-times are stored in UTC and turned
            // into the given time zone only when shown.
            Value = TimeZoneInfo.ConvertTime(new DateTimeOffset(parsed, timeZone.GetUtcOffset(parsed)), TimeZoneInfo.Utc);
            return true;
         }

         SetError(Properties.Res.ErrorInvalidTime, input);
         return false;
      }

      public override string GetStringValue(CultureInfo culture, TimeZoneInfo timeZone)
      {
         if (!Value.HasValue)
            return string.Empty;

         // The display shows the long date and short time of the caller's culture, after shifting
         // into the caller's zone.
         return TimeZoneInfo.ConvertTime(Value.Value, timeZone).ToString(DisplayFormat, culture);
      }

      public override string GetEditStringValue(CultureInfo culture, TimeZoneInfo timeZone)
      {
         if (!Value.HasValue)
            return string.Empty;

         // Round trip: stored 12:00 UTC in a +02:00 zone edits as 14:00, and parsing 14:00 in that
         // zone yields 12:00 UTC again.
         return TimeZoneInfo.ConvertTime(Value.Value, timeZone).ToString(EditFormat, CultureInfo.InvariantCulture);
      }

      public DateTimeField(Task parent, XmlReader reader) : base(parent, reader)
      {
         DateTimeOffset? value = null;
         // The single & makes Read run even for an empty element, so the reader moves past the
         // element in both cases.
         if (!reader.IsEmptyElement & reader.Read())
         {
            reader.MoveToContent();
            if (reader.IsStartElement("date"))
            {
               // The date child is read as UTC midnight; a failed parse leaves date at default,
               // midnight of year one.
               DateTimeOffset.TryParseExact(reader.ReadElementContentAsString(), "d", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset date);
               DateTimeOffset time = default(DateTimeOffset);
               // The time child is optional; without it, or when it fails to parse, zero ticks are
               // added.
               if (reader.IsStartElement("time"))
                  DateTimeOffset.TryParseExact(reader.ReadElementContentAsString(), proxyValueTimeInputFormats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out time);
               // Only the time of day is added: a date at 00:00 UTC plus a time of 09:30 gives
               // 09:30 UTC.
               value = date.AddTicks(time.TimeOfDay.Ticks);
            }
            // This consumes the field element's closing tag; it runs only when the element has
            // content.
            reader.ReadEndElement();
         }
         AddValue(value);
      }
   }
}
