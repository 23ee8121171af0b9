/*
 * A free-text field with several lines, read from a field element that may hold a text child for
 * the current value and a history child for earlier text. History is shown ahead of the value in
 * the display string but left out of the edit string, so editing never changes it. Unlike
 * TextField, this field has no maximum length, and its Value setter sends no change notification.
 */
namespace LanlaNia.MobileApp
{
    using Newtonsoft.Json;
    using System;
    using System.Globalization;
    using System.Xml;
    using LanlaNia.MobileApp.Json;

    public class MultilineTextField : TaskField
    {
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        [JsonConverter(typeof(SafeStringEnumConverter))]
        public MultilineDataEntry DataEntry;
        [JsonProperty]
        public int Rows;
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool Preformatted;
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string History;

        public MultilineTextField()
        {
        }

        [JsonProperty]
        [JsonConverter(typeof(SafeStringEnumConverter))]
        public override FieldType Type
        {
            get { return FieldType.Multiline; }
        }


        protected override bool ParseValue(string input, CultureInfo culture, TimeZoneInfo timeZone)
        {
            // Any non-empty input is accepted as it is, and empty input stores null.
            Value = input.Length > 0 ? input : null;
            return true;
        }


        public override string GetStringValue(CultureInfo culture, TimeZoneInfo timeZone)
        {
            return History + ((string)Value ?? string.Empty);
        }

        public override string GetEditStringValue(CultureInfo culture, TimeZoneInfo timeZone)
        {
            return (string)Value ?? string.Empty;
        }


        public MultilineTextField(Task parent, XmlReader reader) :
            base(parent, reader)
        {
            Enum.TryParse<MultilineDataEntry>(reader.GetAttribute("dataentry"), true, out DataEntry);
            // A missing or non-numeric rows attribute gives five rows.
            if (!int.TryParse(reader.GetAttribute("rows"), out Rows)) Rows = 5;
            // The pre attribute turns on preformatting by its presence alone, whatever its value.
            Preformatted = reader.GetAttribute("pre") != null;

            // Non-short-circuit & means Read runs even for an empty element, which gets a null
            // value.
            if (!reader.IsEmptyElement & reader.Read())
            {
                reader.MoveToContent();
                // When the first child is not text, the value is null, but a history child can
                // still follow.
                if (reader.IsStartElement("text"))
                {
                    string str = reader.ReadElementContentAsString();
                    AddValue((str?.Length > 0) ? str : null);
                }
                else
                {
                    AddValue(null);
                }

                // Parsing for "history" element content
                if (reader.IsStartElement("history"))
                {
                    String str = reader.ReadElementContentAsString();
                    History = (str?.Length > 0) ? str : null;
                }

                // The reader must rest on the closing field tag here, or ReadEndElement throws.
                reader.ReadEndElement();    // read </field>
            }
            else
                AddValue(null);
        }

    }
}
