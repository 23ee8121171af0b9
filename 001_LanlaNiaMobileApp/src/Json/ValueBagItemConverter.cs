/*
 * Reads a ValueBag.Item from JSON: the object is loaded with dates left as strings and numbers as
 * decimals, its value property is taken out, the rest is populated into a new Item, and the value
 * is then converted by the item's Type. Writing throws NotSupportedException.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LanlaNia.MobileApp.Json
{
	public class ValueBagItemConverter : JsonConverter
	{
		public override bool CanWrite => false;

		public override bool CanConvert(Type objectType) => objectType == typeof(ValueBag.Item);

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			throw new NotSupportedException();
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			var jo = FieldCreationConverter.Load(reader);
			if (jo == null)
				return null;
			var v = jo.GetValue("value", StringComparison.OrdinalIgnoreCase);
			// Taking value out first means Populate sets only the other members, and item.Type is
			// already filled in when ToValue needs it.
			v?.Parent.Remove();
			var item = new ValueBag.Item();
			using (var r = jo.CreateReader())
				serializer.Populate(r, item);
			item.Value = ToValue(v, item.Type, serializer);
			return item;
		}

		// The consumers cast the value hard, so each type comes back as the .NET type its field stores.
		static object ToValue(JToken v, FieldType type, JsonSerializer serializer)
		{
			if (v == null || v.Type == JTokenType.Null)
				return null;
			switch (type)
			{
				case FieldType.Text:
				case FieldType.Multiline:
				case FieldType.Tel:
				case FieldType.Email:
				case FieldType.Url:
				case FieldType.Select:
				case FieldType.Radio:
				case FieldType.Barcode:
					return (string)v;
				case FieldType.Flags:
					return v.Type == JTokenType.Array ? v.ToObject<string[]>(serializer) : new[] { (string)v };
				case FieldType.Checkbox:
					return (bool)v;
				case FieldType.Number:
					return (decimal)v;
				case FieldType.Date:
				case FieldType.Time:
				case FieldType.Datetime:
					return (DateTimeOffset)v;
				case FieldType.Duration:
					return (TimeSpan)v;
				case FieldType.File:
				case FieldType.Image:
				case FieldType.Signature:
					return v.ToObject<FileField.FileDescriptor>(serializer);
				default:
					// Location, GUID and any other Type land here: a plain JSON value gives its
					// underlying object, while an object or array stays a JToken.
					return v is JValue j ? j.Value : v;
			}
		}
	}
}
