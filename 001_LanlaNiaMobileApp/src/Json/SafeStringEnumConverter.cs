using System;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace LanlaNia.MobileApp.Json
{
	public class SafeStringEnumConverter : StringEnumConverter
	{
		// Aliases share a value: the first declared name is written, not whichever one Json.NET finds.
		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			FieldInfo f = null;
			if (value is Enum)
				foreach (var x in value.GetType().GetFields(BindingFlags.Public | BindingFlags.Static))
					if (x.GetValue(null).Equals(value) && (f == null || x.MetadataToken < f.MetadataToken))
						f = x;
			if (f != null)
				writer.WriteValue(f.Name);
			else
				base.WriteJson(writer, value, serializer);
		}

		// Names (any case) and integers are read; anything else gives the default, never an exception.
		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			object d = Nullable.GetUnderlyingType(objectType) == null ? Activator.CreateInstance(objectType) : null;
			if (reader.TokenType == JsonToken.StartObject || reader.TokenType == JsonToken.StartArray)
			{
				reader.Skip();
				return d;
			}
			try
			{
				return base.ReadJson(reader, objectType, existingValue, serializer) ?? d;
			}
			catch (Exception)
			{
				return d;
			}
		}
	}
}
