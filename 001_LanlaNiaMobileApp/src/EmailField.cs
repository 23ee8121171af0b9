/*
 * A text field whose JSON type is Email and which also keeps the optional href attribute of its
 * XML element, written to JSON only when it is set.
 */
namespace LanlaNia.MobileApp
{
    using Newtonsoft.Json;
    using System.Xml;
    using LanlaNia.MobileApp.Json;

    public class EmailField : TextField, IHrefField
    {
        public EmailField()
        {
        }

        public EmailField(Task parent, XmlReader reader) :
            base(parent, reader)
        {
        }

        [JsonProperty]
        [JsonConverter(typeof(SafeStringEnumConverter))]
        public override FieldType Type
        {
            get { return FieldType.Email; }
        }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Href { get; set; }

        protected override void ReadXmlAttributes(XmlReader reader)
        {
            base.ReadXmlAttributes(reader);
            // GetAttribute gives null when the element has no href, and
            // DefaultValueHandling.Ignore then leaves Href out of the JSON.
            Href = reader.GetAttribute("href");
        }
    }
}
