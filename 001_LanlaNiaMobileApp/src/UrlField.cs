namespace LanlaNia.MobileApp
{
    using Newtonsoft.Json;
    using System;
    using System.Globalization;
    using System.Text.RegularExpressions;
    using System.Xml;
    using LanlaNia.MobileApp.Json;
    using LanlaNia.MobileApp.Properties;

    public class UrlField : TextField, IHrefField
    {
        private static readonly Regex rgUrlMatcher = new Regex(@"^(([A-Z][A-Z0-9+-.]+):(//)?)?([A-Z0-9]([A-Z0-9.-]*[A-Z0-9])*)(:[0-9]{1,5})?[A-Z0-9.?,:;*%@~'/\\+&%$!^()#_=-]*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        
        private static readonly string DefaultProtocol = "http://";

        public UrlField()
        {
        }

        [JsonProperty]
        [JsonConverter(typeof(SafeStringEnumConverter))]
        public override FieldType Type
        {
            get { return FieldType.Url; }
        }

        protected override bool ParseValue(string input, CultureInfo culture, TimeZoneInfo timeZone)
        {
            // If the user typed no scheme, inserting a stub application protocol...
            if ((input.Length > 0) && (!CheckScheme(input)))
                input = DefaultProtocol + input;

            if (input.Length <= Length)
            {
                if (input.Length == 0 || rgUrlMatcher.IsMatch(input))
                {
                    Value = input.Length > 0 ? input : null;
                    return true;
                }
                else
                {
                    SetError(Res.ErrorInvalidUrl, input);
                    return false;
                }
            }
            else
            {
                SetError(string.Format(Res.ErrorMaxLength, Length), input);
                return false;
            }
        }

        [JsonProperty(DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
        public string Href { get; set; }

        private static string GetScheme(string url)
        {
            int len = url.Length;
            if (len > 0 && char.IsLetter(url[0]))
            {
                int pos = 1;
                while (pos < len)
                {
                    char c = url[pos];
                    if (!char.IsLetterOrDigit(c) && c != '-' && c != '+' && c != '.')
                        break;
                    ++pos;
                }

                // A colon followed by a port number ends a host name, not a scheme.
                if (pos < len && url[pos] == ':' && !Regex.IsMatch(url.Substring(pos + 1), @"^\d+(/|$)"))
                {
                    pos += 1;
                    if (pos < len - 1 && url[pos] == '/' && url[pos + 1] == '/')
                        pos += 2;
                    return url.Substring(0, pos);
                }
            }
            return string.Empty;
        }


        private static bool CheckScheme(string url)
        {
            return GetScheme(url).Length > 0;
        }

        public UrlField(Task parent, System.Xml.XmlReader reader) :
            base(parent, reader)
        {
        }


        protected override void ReadXmlAttributes(XmlReader reader)
        {
            base.ReadXmlAttributes(reader);
            Href = reader.GetAttribute("href");
        }

    }
}
