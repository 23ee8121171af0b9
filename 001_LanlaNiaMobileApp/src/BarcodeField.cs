/*
 * A text field for scanned codes that adds a barcode type and an optional regular-expression check
 * on top of the maximum length inherited from TextField. Its ReadXmlAttributes override runs
 * inside the TextField constructor, so the pattern and message are set before the element text is
 * read as the value.
 */
namespace LanlaNia.MobileApp
{
    using Newtonsoft.Json;
    using System;
    using System.Globalization;
    using System.Text.RegularExpressions;
    using System.Xml;
    using LanlaNia.MobileApp.Json;
    using LanlaNia.MobileApp.Properties;

    public class BarcodeField : TextField
    {
        [JsonProperty]
        [JsonConverter(typeof(SafeStringEnumConverter))]
        public BarcodeType BarcodeType;
        /// <summary>
        /// When null, no pattern checking is done, otherwise performing validation against this regex pattern
        /// </summary>
        [JsonProperty("pattern")]
        public string ValidationPattern;
        /// <summary>
        /// Message to display when the input does not match ValidationPattern
        /// </summary>
        [JsonProperty("message")]
        public string ValidationMessage;

        public BarcodeField()
        {
        }

        [JsonProperty]
        [JsonConverter(typeof(SafeStringEnumConverter))]
        public override FieldType Type
        {
            get { return FieldType.Barcode; }
        }


        /// <summary>
        /// Length is checked before the pattern, so an over-long input reports the length error
        /// even when it would also fail the pattern. Empty input skips the pattern and stores null.
        /// </summary>
        protected override bool ParseValue(string input, CultureInfo culture, TimeZoneInfo timeZone)
        {
            if (input.Length <= Length)
            {
                // Regex.IsMatch finds the pattern anywhere in the input unless the pattern anchors
                // itself: with the pattern \d{4}, "ab1234cd" passes.
                if (input.Length == 0 || ValidationPattern == null || Regex.IsMatch(input, ValidationPattern))
                {
                    Value = input.Length > 0 ? input : null;
                    return true;
                }
                else
                {
                    SetError(ValidationMessage, input);
                    return false;
                }
            }
            else
            {
                SetError(string.Format(Res.ErrorMaxLength, Length), input);
                return false;
            }
        }

        public BarcodeField(Task parent, XmlReader reader) :
            base(parent, reader)
        {
        }


        protected override void ReadXmlAttributes(XmlReader reader)
        {
            base.ReadXmlAttributes(reader);
            // A missing or unknown barcode attribute leaves BarcodeType at its enum default value.
            Enum.TryParse<BarcodeType>(reader.GetAttribute("barcode"), true, out this.BarcodeType);
            ValidationPattern = reader.GetAttribute("pattern");
            // The XML attribute is msg, while the JSON name is message.
            ValidationMessage = reader.GetAttribute("msg");
        }

    }
}
