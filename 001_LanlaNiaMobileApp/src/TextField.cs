/*
 * A single-line text field with a maximum length. Empty text is stored as null, and every real
 * change to the value is announced to listeners. Its constructor calls the virtual
 * ReadXmlAttributes before reading the element text, so subclasses can pick up extra attributes
 * first.
 */
namespace LanlaNia.MobileApp
{
    using Newtonsoft.Json;
    using System;
    using System.Globalization;
    using System.Xml;
    using LanlaNia.MobileApp.Properties;
    using LanlaNia.MobileApp.Json;

    public class TextField : TaskField
    {
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Color;
        [JsonProperty]
        public int Length;


        public TextField()
        {
        }


        [JsonProperty]
        [JsonConverter(typeof(SafeStringEnumConverter))]
        public override FieldType Type
        {
            get { return FieldType.Text; }
        }


        protected override bool ParseValue(string input, CultureInfo culture, TimeZoneInfo timeZone)
        {
            // With Length 5, "abcde" is stored, while "abcdef" fails with the max-length message
            // formatted with 5, and the rejected text is passed to SetError.
            if (input.Length <= Length)
            {
                Value = input.Length > 0 ? input : null;
                return true;
            }
            else
            {
                SetError(string.Format(Res.ErrorMaxLength, Length), input);
                return false;
            }
        }


        public override object Value
        {
            get { return base.Value; }
            set 
            { 
                // Assigning an equal value stores nothing and sends no notification.
                if (!Object.Equals(Value, value))
                {
                    base.Value = value;
                    SendNotifyValueChanged();
                }
            }
        }


        public override string GetStringValue(CultureInfo culture, TimeZoneInfo timeZone)
        {
            // A null value shows as empty text.
            return (string)Value ?? string.Empty;
        }


        public TextField(Task parent, XmlReader reader) :
            base(parent, reader)
        {
            ReadXmlAttributes(reader);

            String str = reader.ReadElementContentAsString();
            AddValue((str?.Length > 0) ? str : null);
        }


        protected virtual void ReadXmlAttributes(XmlReader reader)
        {
            Color = reader.GetAttribute("color");
            // A missing or non-numeric length attribute sets int.MaxValue, which in practice means
            // no limit.
            if (!int.TryParse(reader.GetAttribute("length"), out Length)) Length = int.MaxValue;
        }

    }
}
