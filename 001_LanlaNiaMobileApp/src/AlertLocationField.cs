/*
 * Extends a text field to hold a map location, read from XML attributes and serialized as JSON.
 * The inherited address text is turned into a markdown link to a map place built from LatLng, Zoom
 * and MapType.
 */
using Newtonsoft.Json;
using System;
using System.Xml;
using LanlaNia.MobileApp.Json;

namespace LanlaNia.MobileApp
{
    public class AlertLocationField : AlertTextField
    {
        public AlertLocationField()
        {
        }

        [JsonProperty]
        [JsonConverter(typeof(SafeStringEnumConverter))]
        public override FieldType Type
        {
            get
            {
                return FieldType.Location;
            }
        }

        [JsonProperty]
        public MapType MapType;

        [JsonProperty]
        public int Zoom;
        
        [JsonProperty]
        public string LatLng { get; set; }

        protected override string GetMarkupValueImpl()
        {
            string addr = base.GetMarkupValueImpl();
            // With no address text, no link is built and the empty value is returned as it is.
            if(string.IsNullOrEmpty(addr))
            {
                return addr;
            }
            return string.Format("[{0}](https://www.google.com/maps/place/{1}/@{2},{3}z{4})", addr, LatLng, LatLng, Zoom, (this.MapType == MapType.MapTerrain) ? "/data=!5m1!1e4" : (this.MapType == MapType.MapSattelite) ? "/data=!3m1!1e3" : (this.MapType == MapType.MapHybrid) ? "/data=!3m1!1e3" : "");
        }

        public AlertLocationField(Alert parent, XmlReader reader) : base(parent, reader)
        {
        }

        protected override void ReadXmlAttributes(XmlReader reader)
        {
            base.ReadXmlAttributes(reader);
            // A missing or unparsable maptype attribute falls back to a roadmap.
            if(!Enum.TryParse<MapType>(reader.GetAttribute("maptype"), out MapType))
            {
                MapType = MapType.MapRoadmap;
            }
            // A missing or non-numeric zoom attribute becomes 10.
            if (!int.TryParse(reader.GetAttribute("zoom"), out Zoom))
            {
                Zoom = 10;
            }
            LatLng = reader.GetAttribute("latlng");
        }
    }
}
