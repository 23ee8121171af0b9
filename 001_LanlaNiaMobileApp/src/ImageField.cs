/*
 * Works exactly as a FileField, except that it reports FieldType.Image, which AsXml handles like
 * File.
 */
using System.Xml;
using Newtonsoft.Json;
using LanlaNia.MobileApp.Json;

namespace LanlaNia.MobileApp
{
	public class ImageField : FileField
	{
		public ImageField()
		{
		}

		[JsonProperty, JsonConverter(typeof(SafeStringEnumConverter))]
		public override FieldType Type => FieldType.Image;

		public ImageField(Task parent, XmlReader reader) : base(parent, reader)
		{
		}
	}
}
