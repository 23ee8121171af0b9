using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LanlaNia.MobileApp.Json
{
	public abstract class FieldCreationConverter : JsonConverter
	{
		public override bool CanWrite => false;

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			throw new NotSupportedException();
		}

		// Strings stay strings (dates are parsed by the typed members) and numbers keep their decimals.
		internal static JObject Load(JsonReader reader)
		{
			if (reader.TokenType == JsonToken.Null)
				return null;
			var d = reader.DateParseHandling;
			var f = reader.FloatParseHandling;
			reader.DateParseHandling = DateParseHandling.None;
			reader.FloatParseHandling = FloatParseHandling.Decimal;
			try
			{
				return JObject.Load(reader);
			}
			finally
			{
				reader.DateParseHandling = d;
				reader.FloatParseHandling = f;
			}
		}

		protected abstract Type FieldClass(string type);

		// Populates a new instance: Deserialize to the class would find this inherited converter again.
		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			var jo = Load(reader);
			if (jo == null)
				return null;
			var type = jo.GetValue("type", StringComparison.OrdinalIgnoreCase)?.ToString();
			var t = FieldClass(type);
			if (t == null)
				return null;
			var result = Activator.CreateInstance(t);
			using (var r = jo.CreateReader())
				serializer.Populate(r, result);
			return result;
		}
	}

	public class TaskFieldCreationConverter : FieldCreationConverter
	{
		public override bool CanConvert(Type objectType) => typeof(TaskField).IsAssignableFrom(objectType);

		protected override Type FieldClass(string type) => TaskField.FieldTypeFromTypeString(type) ?? throw new JsonSerializationException("Unknown task field type: " + type);
	}

	public class AlertFieldCreationConverter : FieldCreationConverter
	{
		public override bool CanConvert(Type objectType) => typeof(AlertField).IsAssignableFrom(objectType);

		// An unknown type is kept as null, as when the alert is read from XML.
		protected override Type FieldClass(string type) => AlertField.FieldTypeFromTypeString(type);
	}
}
