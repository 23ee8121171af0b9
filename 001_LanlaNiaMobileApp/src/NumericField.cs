/*
 * A numeric field that holds an optional decimal, with thousands separator, decimal places, unit
 * text, unit position and value type read from XML attributes. Typed text goes through
 * ParseDecimal, which rounds it to the field's places. ToString builds a custom .NET numeric
 * format string from those settings. The display form uses them all, while the edit form drops the
 * separator and unit so ParseDecimal can read it back.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json;

namespace LanlaNia.MobileApp
{
   public enum NumericValueType
   {
      Number,
      Percent,
      Currency
   }

   public class NumericField : TaskField
   {
      [JsonProperty]
      public bool UseThousandsSeparator;
      [JsonProperty]
      public int Precision;
      [JsonProperty]
      public string Unit;
      [JsonProperty]
      public UnitPosition UnitPosition;
      [JsonProperty]
      public NumericValueType ValueType;

      public NumericField()
      {
      }

      [JsonConverter(typeof(Json.SafeStringEnumConverter)), JsonProperty]
      public override FieldType Type => FieldType.Number;

      protected override bool ParseValue(string input, CultureInfo culture, TimeZoneInfo timeZone)
      {
         if (ParseDecimal(input, Precision, culture, out decimal? val))
         {
            Value = val.HasValue ? (decimal?)Math.Round(val.Value, Precision < 0 ? 6 : Precision) : default(decimal?);
            return true;
         }

         SetError(Properties.Res.ErrorInvalidNumber, input);
         return false;
      }

      public static bool ParseDecimal(string input, int precision, CultureInfo culture, out decimal? value)
      {
         value = null;
         if (string.IsNullOrEmpty(input))
            return true;

         // NumberStyles.Number allows surrounding whitespace, a sign, group separators and a
         // decimal point, but no currency or percent symbols.
         if (!decimal.TryParse(input, NumberStyles.Number, culture, out decimal val))
            return false;

         // Math.Round uses banker's rounding here: with precision 1, 2.25 becomes 2.2 and 2.35
         // becomes 2.4. A negative precision means up to six decimal places.
         value = Math.Round(val, precision < 0 ? 6 : precision);
         return true;
      }

      /// <summary>
      /// This matches characters that custom numeric formats treat as placeholders or commands,
      /// plus exponent patterns; each is backslash-escaped so unit text prints literally.
      /// </summary>
      private static Regex grNumericFormatEscapes = new Regex(@"[0#.,%‰\'\"";]|[eE][+-]0", RegexOptions.ExplicitCapture);

      public static string ToString(decimal? parsed, NumericValueType valueType, int precision, bool useThousandsSeparator, bool zeroValues, UnitPosition unitPosition, string unit, CultureInfo culture)
      {
         if (!parsed.HasValue)
            return string.Empty;

         StringBuilder format = new StringBuilder();

         int decPlaces = precision;
         if (decPlaces < 0)
            decPlaces = 6;

         // "#," followed by the digit below gives "#,0", which groups thousands.
         if (useThousandsSeparator)
            format.Append("#,");
         // '0' forces a digit for zero, so zero prints "0" instead of nothing.
         format.Append(zeroValues ? '0' : '#');

         // Currency pads with '0' to fixed decimals, so 5 with precision 2 prints "5.00"; other
         // types use '#' and print "5".
         if (decPlaces > 0)
            format.Append('.').Append(valueType == NumericValueType.Currency ? '0' : '#', decPlaces);

         if (!string.IsNullOrEmpty(unit))
         {
            // Escaping keeps a unit such as "%" from scaling the value by 100; it becomes "\%".
            unit = grNumericFormatEscapes.Replace(unit, @"\$&");
            switch (unitPosition)
            {
               case UnitPosition.RightSide:
                  format.Append(unit);
                  break;

               // A second section places the minus after the unit: with unit "$" and "0.00", -5
               // prints "$-5.00" instead of "-$5.00".
               case UnitPosition.LeftSide:
                  string positive = format.ToString();
                  format.Insert(0, unit);
                  format.Append(';');
                  format.Append(unit);
                  format.Append('-');
                  format.Append(positive);
                  break;

               case UnitPosition.Between:
                  // With only one section, .NET puts the minus before the unit, so -5 prints
                  // "-$5.00".
                  format.Insert(0, unit);
                  break;
            }
         }

         return parsed.Value.ToString(format.ToString(), culture);
      }

      public override string GetStringValue(CultureInfo culture, TimeZoneInfo timeZone)
      {
         return ToString(Value, ValueType, Precision, UseThousandsSeparator, true, this.UnitPosition, Unit, culture);
      }

      public override string GetEditStringValue(CultureInfo culture, TimeZoneInfo timeZone)
      {
         // The edit form has no separator or unit, so ParseDecimal with NumberStyles.Number can
         // read it back.
         return ToString(Value, ValueType, Precision, false, true, this.UnitPosition, string.Empty, culture);
      }

      public decimal? Value
      {
         get => (decimal?)base.Value;
         set => base.Value = value;
      }

      public NumericField(Task parent, XmlReader reader) : base(parent, reader)
      {
         // Only the exact text "1" turns grouping on.
         UseThousandsSeparator = reader.GetAttribute("use1000separator") == "1";
         int.TryParse(reader.GetAttribute("precision"), out Precision);
         Unit = reader.GetAttribute("unit");
         // A missing or unknown attribute leaves the enum at its zero value.
         Enum.TryParse(reader.GetAttribute("unit_position"), true, out this.UnitPosition);
         Enum.TryParse(reader.GetAttribute("value_type"), true, out ValueType);
         ParseDecimal(reader.ReadElementContentAsString(), Precision, System.Globalization.CultureInfo.InvariantCulture, out decimal? val);
         AddValue(val);
      }
   }
}
