/*
 * A text field that reports and serializes the telephone type while keeping TextField's length
 * check, storage and change notification.
 */
namespace LanlaNia.MobileApp
{
    using Newtonsoft.Json;
    using System;
    using System.Xml;
    using LanlaNia.MobileApp.Json;

    public class PhoneField : TextField
    {
        public PhoneField()
        {
        }

        [JsonProperty]
        [JsonConverter(typeof(SafeStringEnumConverter))]
        public override FieldType Type
        {
            get { return FieldType.Tel; }
        }

        public PhoneField(Task parent, XmlReader reader) :
            base(parent, reader)
        {
        }
    }
}
