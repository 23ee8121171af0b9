/*
 * A yes/no field whose value is a boolean. Input "1" means checked, the display string is YesLabel
 * when checked and empty otherwise, and the edit string is "1" or "0". Read-only fields take their
 * label from the element text and may carry an explicit state in a graphics attribute.
 */
namespace LanlaNia.MobileApp
{
    using Newtonsoft.Json;
    using System;
    using System.Globalization;
    using System.Xml;
    using LanlaNia.MobileApp.Json;

    public class CheckboxField : TaskField
    {
        [JsonProperty("graphics", DefaultValueHandling=DefaultValueHandling.Ignore)]
        public bool DisplayGraphics;
        [JsonProperty("yesLabel", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string YesLabel;

        public CheckboxField()
        {
        }

        [JsonProperty]
        [JsonConverter(typeof(SafeStringEnumConverter))]
        public override FieldType Type
        {
            get { return FieldType.Checkbox; }
        }


        public override object Value
        {
            get { return base.Value; }
            set 
            { 
                // Only a real change is stored and announced, so assigning the same boolean again
                // raises no notification.
                if (!Object.Equals(Value, value))
                {
                    base.Value = value;
                    SendNotifyValueChanged();
                }
            }
        }


        protected override bool ParseValue(string input, CultureInfo culture, TimeZoneInfo timeZone)
        {
            // Any text other than "1", including "0" or "yes", reads as unchecked, and parsing
            // never fails.
            Value = input == "1";
            return true;
        }


        public override string GetStringValue(CultureInfo culture, TimeZoneInfo timeZone)
        {
            return true.Equals(Value) ? YesLabel : "";
        }

        public override string GetEditStringValue(CultureInfo culture, TimeZoneInfo timeZone)
        {
            return true.Equals(Value) ? "1" : "0";
        }

        public CheckboxField(Task parent, XmlReader reader) :
            base(parent, reader)
        {
            if (ReadOnly)
            {
                // The attribute is read before ReadElementContentAsString, which moves the reader
                // past the element and its attributes.
                string graphics = reader.GetAttribute("graphics");
                YesLabel = reader.ReadElementContentAsString();
                if (graphics != null) {
                    DisplayGraphics = true;
                    AddValue(graphics == "1");
                }
                else
                {
                    // Without a graphics attribute, a non-empty label is what marks the box as
                    // checked.
                    AddValue(YesLabel != "");
                }
            }
            else
            {
                AddValue(reader.ReadElementContentAsString() == "1");
            }
        }
    }
}
