/*
 * Holds field values keyed by field id, each Item carrying type, read-only flag, error text and
 * raw input. It serializes to JSON and to the <values> XML. ErrorCount counts items whose Error is
 * set: SetError adjusts it on transitions, and FromJson recomputes it. AsXml skips read-only items
 * and writes each value in a format chosen by its FieldType. Getters and setters require an
 * existing key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Globalization;
using Newtonsoft.Json;
using LanlaNia.MobileApp.Json;

namespace LanlaNia.MobileApp
{
	/// <summary>
	/// Сумка со значениями.
	/// </summary>
	[JsonObject(NamingStrategyType = typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy), MemberSerialization = MemberSerialization.OptIn)]
	public class ValueBag : IEnumerable<KeyValuePair<string, ValueBag.Item>>
	{
		/// <summary>
		/// Each key is written as the id attribute of its &lt;value&gt; element.
		/// </summary>
		[JsonProperty("values")]
		public Dictionary<string, Item> Storage;

		public string AsXml(string appVersion, DateTime sendTime)
		{
			var sb = new StringBuilder();

			using (var writer = XmlWriter.Create(sb))
			{
				writer.WriteStartElement("values");
				writer.WriteAttributeString("app_version", appVersion);
				// sendTime is taken as UTC and written as local time in round-trip "o" format with
				// the local offset. The DateTimeOffset constructor throws for a Local-kind
				// sendTime when the local offset is not zero.
				writer.WriteAttributeString("timestamp", new System.DateTimeOffset(sendTime, TimeSpan.Zero).LocalDateTime.ToString("o", CultureInfo.InvariantCulture));

				if (Location != null)
				{
					// "N6" gives six decimals, so 55.75 is written as "55.750000".
					writer.WriteAttributeString("latitude", Location.Latitude.ToString("N6", CultureInfo.InvariantCulture));
					writer.WriteAttributeString("longitude", Location.Longitude.ToString("N6", CultureInfo.InvariantCulture));
				}

				foreach (var v in Storage.Where(kv => !kv.Value.ReadOnly))
				{
					writer.WriteStartElement("value");
					writer.WriteAttributeString("id", v.Key);

					switch (v.Value.Type)
					{
						case FieldType.Text:
						case FieldType.Tel:
						case FieldType.Url:
						case FieldType.Email:
						case FieldType.Multiline:
						case FieldType.Radio:
						case FieldType.Select:
						case FieldType.Barcode:
							writer.WriteString(v.Value.Value?.ToString());
							break;
						// Each selected value gets its own <value> element with the same id, so
						// ["a","b"] writes two elements. A null or empty selection writes one
						// empty element.
						case FieldType.Flags:
							var values = (string[])v.Value.Value;
							if (values != null && values.Length != 0)
							{
								writer.WriteString(values[0].ToString());
								for (int i = 1; i < values.Length; i++)
								{
									writer.WriteEndElement();
									writer.WriteStartElement("value");
									writer.WriteAttributeString("id", v.Key);
									writer.WriteString(values[i].ToString());
								}
							}
							break;
						case FieldType.Checkbox:
							// Only a boxed true writes "1". Null and any other value write "0".
							writer.WriteString(true.Equals(v.Value.Value) ? "1" : "0");
							break;
						case FieldType.Date:
							// Invariant "d" is MM/dd/yyyy and "t" is HH:mm, using the offset's own
							// clock time. Datetime is first converted to UTC and written as
							// "MM/dd/yyyy HH:mm".
							writer.WriteString(((DateTimeOffset?)v.Value.Value)?.ToString("d", CultureInfo.InvariantCulture));
							break;
						case FieldType.Time:
							writer.WriteString(((DateTimeOffset?)v.Value.Value)?.ToString("t", CultureInfo.InvariantCulture));
							break;
						case FieldType.Datetime:
							DateTime? date = ((DateTimeOffset?)v.Value.Value)?.UtcDateTime;
							writer.WriteString(date?.ToString("g", CultureInfo.InvariantCulture));
							break;
						case FieldType.Number:
							// Invariant culture gives a '.' decimal separator whatever the device
							// locale.
							writer.WriteString(((decimal?)v.Value.Value)?.ToString(CultureInfo.InvariantCulture));
							break;
						case FieldType.Duration:
							writer.WriteString(DurationField.FormatValue((TimeSpan?)v.Value.Value, "hh:mm:ss", 6, CultureInfo.InvariantCulture));
							break;
						case FieldType.Image:
						case FieldType.File:
						case FieldType.Signature:
							var file = (FileField.FileDescriptor)v.Value.Value;
							if (file != null)
							{
								// The guid is written in default hyphenated form here, not the "N"
								// form of ToValueString. A null file writes an empty element.
								writer.WriteAttributeString("guid", file.StorageGuid.ToString());
								writer.WriteAttributeString("mimetype", file.MimeType);
								writer.WriteAttributeString("size", file.Size.ToString());
								writer.WriteString(file.FileName);
							}
							break;
					}
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}

			return sb.ToString();
		}

		public ValueBag()
		{
			this.Storage = new Dictionary<string, Item>();
		}

		public bool HasErrors => this.ErrorCount != 0;

		public int ErrorCount { get; private set; }

		public static ValueBag FromJson(string value)
		{
			ValueBag result = null;
			if (!string.IsNullOrEmpty(value))
			{
				result = JsonConvert.DeserializeObject<ValueBag>(value);
				// ErrorCount is not a JSON property, so it is recounted after deserializing. A
				// null or empty string returns null.
				result.ErrorCount = result.Storage.Values.Count(v => v.Error != null);
			}
			return result;
		}

		public string ToJson()
		{
			return JsonConvert.SerializeObject(this);
		}

		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public Location Location { get; set; }

		public object GetValue(string key)
		{
			// The dictionary indexer throws KeyNotFoundException for an unknown key, as do the
			// other getters and setters below.
			return this.Storage[key].Value;
		}

		public string GetUserInput(string key)
		{
			return this.Storage[key].Input;
		}

		public string GetError(string key)
		{
			return this.Storage[key].Error;
		}

		public void SetError(string key, string error, string input)
		{
			// The counter moves only when an item changes between no error and some error, so
			// repeated errors on one key count once. Input is recorded in every case.
			var item = this.Storage[key];
			if (item.Error == null && error != null)
				this.ErrorCount++;
			else if (item.Error != null && error == null)
				this.ErrorCount--;
			item.Error = error;
			item.Input = input;
		}

		public void AddValue(string key, FieldType type, bool readOnly, object value)
		{
			// Dictionary.Add throws if the key is already present.
			this.Storage.Add(key, new Item() { Type = type, ReadOnly = readOnly, Value = value });
		}

		public void SetValue(string key, object value)
		{
			// Error and ErrorCount are left untouched, so an earlier error stays until SetError
			// clears it.
			this.Storage[key].Value = value;
		}


		public IEnumerator<KeyValuePair<string, Item>> GetEnumerator()
		{
			return this.Storage.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		/// <summary>
		/// Value's runtime type follows Type, as AsXml's casts show: string[] for Flags,
		/// DateTimeOffset for date kinds, decimal for Number, TimeSpan for Duration, FileDescriptor
		/// for file kinds.
		/// </summary>
		[JsonObject(NamingStrategyType = typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy), MemberSerialization = MemberSerialization.OptIn)]
		[JsonConverter(typeof(ValueBagItemConverter))]
		public class Item
		{
			[JsonProperty, JsonConverter(typeof(SafeStringEnumConverter))]
			public FieldType Type;
			[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
			public bool ReadOnly;
			[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
			public string Error;
			[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
			public string Input;
			[JsonProperty]
			public Object Value;
		}
	}

	public static class AlertRecordValuesExtensions
	{
		/// <summary>
		/// Writes the same &lt;values&gt; header as ValueBag.AsXml, with the pressed button as an
		/// attribute and no value elements. The same sendTime rule applies.
		/// </summary>
		public static string AsXml(this AlertRecordValues record, string appVersion, DateTime sendTime)
		{
			var sb = new StringBuilder();
			using (var writer = XmlWriter.Create(sb))
			{
				writer.WriteStartElement("values");
				writer.WriteAttributeString("app_version", appVersion);
				writer.WriteAttributeString("timestamp", new System.DateTimeOffset(sendTime, TimeSpan.Zero).LocalDateTime.ToString("o", CultureInfo.InvariantCulture));
				writer.WriteAttributeString("button", record.Button);
				writer.WriteEndElement();
			}
			return sb.ToString();
		}
	}
}
