/*
 * Builds alerts from an API XML response, renders their text as markup, and converts them to and
 * from a database record. ReadFromApiXml walks a fixed element order: task, alert, any number of
 * repl fields, body, then buttons, and then closes three end tags. CreateField picks an AlertField
 * subclass from the repl type attribute and calls its (Alert, XmlReader) constructor by reflection
 * with a null parent. Those constructors consume their own element, so the caller's loop can test
 * the next one. GetMarkupString substitutes each field's escaped markup into Body, and
 * ToAlertRecord/FromAlertRecord keep Values and Buttons as JSON strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace LanlaNia.MobileApp
{
	/// <summary>
	/// One alert with its body template, its typed field values keyed by placeholder, and the
	/// buttons offered for it.
	/// </summary>
	public class Alert
	{
		/// <summary>
		/// Zero here is written to the record as a null Id by ToAlertRecord.
		/// </summary>
		public int Id;
		public Guid Guid;
		public DateTime Created;
		public DateTime Sent;
		public string DbId;
		public string DbName;
		public string Color;
		public AlertState State;
		public string Error;

		public int IconId;
		public bool NeedGPS;
		public string Body;
		public Dictionary<string, AlertField> Values;

		/// <summary>
		/// Zero when no button is set; ReadFromApiXml also uses it to decide the Sent state.
		/// </summary>
		public int ButtonId;
		public List<AlertButton> Buttons;

		/// <summary>
		/// ReadFromApiXml sets ButtonId to 1 for an alert that arrives with no buttons, so such
		/// alerts report true here.
		/// </summary>
		public bool IsReplacedByLaterInstance => ButtonId == 1;

		/// <summary>
		/// Not copied by ToAlertRecord or FromAlertRecord.
		/// </summary>
		public object FormattedString;

		/// <summary>
		/// A '[' placeholder ends at the next ']' and a '%' placeholder ends at the next '%'.
		/// </summary>
		static readonly char[] placeholderStart = new char[] { '[', '%' };

		/// <summary>
		/// Copies Body and replaces each placeholder, delimiters included, with the markup of the
		/// field stored under that exact key. For example, "Hi [name] 50%" with a "[name]" field
		/// gives "Hi " + markup + " 50%": the last '%' has no closer, so the loop breaks and the
		/// tail is copied as it stands. An unknown key is copied verbatim, and a null field adds
		/// nothing.
		/// </summary>
		public string GetMarkupString()
		{
			var text = new StringBuilder();
			int pos = 0, nextPos;
			while ((nextPos = Body.IndexOfAny(placeholderStart, pos)) >= 0)
			{
				text.Append(Body, pos, nextPos - pos);
				// pos now points at the closing delimiter, or is -1 when there is none.
				pos = Body.IndexOf(Body[nextPos] == '%' ? '%' : ']', nextPos + 1);
				if (pos < 0)
					break;
				// Step past the closer so the substring and the next search both start after it.
				pos++;

				var placeholder = Body.Substring(nextPos, pos - nextPos);
				AlertField value;
				if (Values.TryGetValue(placeholder, out value))
				{
					text.Append(value?.GetMarkupValue());
				}
				else
				{
					text.Append(placeholder);
				}
			}
			// A loop that ran out of openers copies the rest from pos, while a break on an
			// unclosed opener copies from that opener onward.
			if (nextPos < 0)
				text.Append(Body, pos, Body.Length - pos);
			else
				text.Append(Body, nextPos, Body.Length - nextPos);
			return text.ToString();
		}

		#region DB Read/Write

		/// <summary>
		/// Values and Buttons are flattened to JSON strings; each field is written through
		/// AlertField's JSON attributes.
		/// </summary>
		public AlertRecord ToAlertRecord()
		{
			return new AlertRecord()
			{
				Id = Id == default(int) ? default(int?) : Id,
				Guid = Guid,
				Created = Created,
				Sent = Sent,
				DbId = DbId,
				DbName = DbName,
				Color = Color,
				IconId = IconId,
				NeedGPS = NeedGPS,
				Body = Body,
				Values = JsonConvert.SerializeObject(Values),
				Button = ButtonId,
				Buttons = JsonConvert.SerializeObject(Buttons),
				Error = Error,
				State = State,
			};
		}

		/// <summary>
		/// Expects a record whose Id and State are set, because Nullable.Value throws on null. The
		/// JSON columns are read back into the dictionary and list.
		/// </summary>
		public static Alert FromAlertRecord(AlertRecord record)
		{
			return new Alert()
			{
				Id = record.Id.Value,
				Guid = record.Guid,
				Created = record.Created,
				Sent = record.Sent,
				DbId = record.DbId,
				DbName = record.DbName,
				Color = record.Color,
				IconId = record.IconId,
				NeedGPS = record.NeedGPS,
				Body = record.Body,
				Values = JsonConvert.DeserializeObject<Dictionary<string, AlertField>>(record.Values),
				ButtonId = record.Button,
				Buttons = JsonConvert.DeserializeObject<List<AlertButton>>(record.Buttons),
				Error = record.Error,
				State = record.State.Value,
			};
		}
		#endregion


		#region XML

		/// <summary>
		/// The reader must sit on the outer element, whose closing tag is matched last as rsp, and
		/// must carry guid and created attributes; Guid.Parse throws on a bad guid. On return the
		/// reader is past that outer end tag. A missing task, alert or body element throws
		/// InvalidOperationException.
		/// </summary>
		public static Alert ReadFromApiXml(XmlReader reader)
		{
			var result = new Alert { State = AlertState.Inbox };

			result.Guid = Guid.Parse(reader.GetAttribute("guid"));
			// The offset is applied by taking the UTC ticks of the parsed value.
			result.Created = new DateTime(XmlConvert.ToDateTimeOffset(reader.GetAttribute("created")).UtcTicks, DateTimeKind.Utc);
			// A positive button attribute marks an alert that was already answered, so it goes
			// straight to Sent with Sent equal to Created. A missing or unparsable attribute
			// leaves ButtonId at 0 and the state at Inbox.
			if (int.TryParse(reader.GetAttribute("button"), out result.ButtonId) && result.ButtonId > 0)
			{
				result.State = AlertState.Sent;
				result.Sent = result.Created;
			}
			result.Error = reader.GetAttribute("error");
			// IsStartElement first moves to content, so whitespace between elements is skipped.
			if (!reader.Read() || !reader.IsStartElement("task"))
			{
				throw new InvalidOperationException("No task element");
			}
			result.DbId = reader.GetAttribute("appid");
			result.DbName = reader.GetAttribute("appname");
			result.Color = reader.GetAttribute("color");
			// Any gps attribute, even an empty one, turns this on.
			result.NeedGPS = reader.GetAttribute("gps") != null;
			// A missing or bad icon leaves IconId at 0.
			int.TryParse(reader.GetAttribute("icon"), out result.IconId);

			result.Values = new Dictionary<string, AlertField>();
			result.Buttons = new List<AlertButton>();

			if (!reader.Read() || !reader.IsStartElement("alert"))
			{
				throw new InvalidOperationException("No alert element");
			}

			// Step inside alert. Each CreateField call consumes one repl element, which moves the
			// loop forward.
			reader.Read();
			while (reader.IsStartElement("repl"))
			{
				var fieldName = reader.GetAttribute("name");
				var field = CreateField(reader);
				// A repeated field name makes Dictionary.Add throw. Fields of unknown type are
				// stored as null.
				result.Values.Add(fieldName, field);
			}

			if (!reader.IsStartElement("body"))
			{
				throw new InvalidOperationException("Unexpected content (no body)");
			}
			// Reads the body text and moves past its end tag.
			result.Body = reader.ReadElementContentAsString();

			while (reader.IsStartElement("button"))
			{
				var button = new AlertButton();
				// Unparsable id or icon values leave 0.
				int.TryParse(reader.GetAttribute("id"), out button.Id);
				int.TryParse(reader.GetAttribute("icon"), out button.IconId);
				button.Color = reader.GetAttribute("color");
				button.Confirmation = reader.GetAttribute("confirmation");
				// The button element's content becomes its label; the attributes above must be
				// read before this call moves the reader on.
				button.Text = reader.ReadElementContentAsString();
				result.Buttons.Add(button);
			}
			// An alert with no buttons gets ButtonId 1 and is treated as already sent.
			if (result.Buttons.Count == 0)
			{
				result.ButtonId = 1;
				result.State = AlertState.Sent;
				result.Sent = result.Created;
			}

			// These end tags must follow in this order; any other content left here makes
			// ReadEndElement throw.
			reader.ReadEndElement();  // alert
			reader.ReadEndElement();  // task
			reader.ReadEndElement();  // rsp

			return result;
		}

		/// <summary>
		/// Returns null and skips the whole element when the type attribute names no known field,
		/// so the reader still ends up after it.
		/// </summary>
		static AlertField CreateField(XmlReader reader)
		{
			AlertField result = null;
			var fieldType = AlertField.FieldTypeFromTypeString(reader.GetAttribute("type"));
			if (fieldType != null)
			{
				result = (AlertField) Activator.CreateInstance(fieldType, null, reader);
			}
			else
			{
				reader.Skip();
			}
			return result;
		}

		#endregion
	}

	/// <summary>
	/// One selectable response of an alert, read from a button element.
	/// </summary>
	public class AlertButton
	{
		public int Id;
		public int IconId;
		public string Color;
		public string Confirmation;
		public string Text;
	}

	/// <summary>
	/// Opt-in, camelCase JSON: only members marked JsonProperty are written, and the class-level
	/// converter handles creating the right subclass.
	/// </summary>
	[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), MemberSerialization = MemberSerialization.OptIn),
	 JsonConverter(typeof(Json.AlertFieldCreationConverter))]
	public abstract class AlertField
	{
		/// <summary>
		/// Omitted from JSON when false.
		/// </summary>
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public bool Bold;

		/// <summary>
		/// Each subclass serializes this through SafeStringEnumConverter.
		/// </summary>
		public abstract FieldType Type { get; }

		public abstract string GetStringValue(System.Globalization.CultureInfo culture, System.TimeZoneInfo timeZone);

		protected AlertField()
		{
		}

		/// <summary>
		/// Formats with the current culture and the local time zone.
		/// </summary>
		public string GetStringValue()
		{
			return GetStringValue(System.Globalization.CultureInfo.CurrentCulture, TimeZoneInfo.Local);
		}

		/// <summary>
		/// Parses the name case-insensitively, so "TEL" or "tel" both give AlertPhoneField. Null,
		/// unknown names and enum members with no case here all return null.
		/// </summary>
		internal static Type FieldTypeFromTypeString(string typeString)
		{
			FieldType fieldType;
			if (Enum.TryParse(typeString, true, out fieldType))
			{
				switch (fieldType)
				{
					case FieldType.Text:
						return typeof(AlertTextField);
					case FieldType.Multiline:
						return typeof(AlertMultilineTextField);
					case FieldType.Tel:
						return typeof(AlertPhoneField);
					case FieldType.Email:
						return typeof(AlertEmailField);
					case FieldType.Url:
						return typeof(AlertUrlField);
					case FieldType.Checkbox:
						return typeof(AlertCheckboxField);
					case FieldType.Duration:
						return typeof(AlertDurationField);
					case FieldType.Number:
						return typeof(AlertNumericField);
					case FieldType.Date:
						return typeof(AlertDateField);
					case FieldType.Time:
						return typeof(AlertTimeField);
					case FieldType.Datetime:
						return typeof(AlertDateTimeField);
					case FieldType.Flags:
						return typeof(AlertFlagsField);
					case FieldType.File:
						return typeof(AlertFileField);
					case FieldType.Image:
						return typeof(AlertImageField);
					case FieldType.Barcode:
						return typeof(AlertBarcodeField);
					case FieldType.Location:
						return typeof(AlertLocationField);
				}
			}
			return null;
		}

		public string GetMarkupValue()
		{
			return GetMarkupValueImpl();
		}

		/// <summary>
		/// By default the plain string value is escaped; subclasses wrap or reformat it.
		/// </summary>
		protected virtual string GetMarkupValueImpl()
		{
			return Escape(GetStringValue());
		}

		/// <summary>
		/// Puts a backslash before every ASCII punctuation character, so "a.b" becomes "a\.b". Null
		/// and empty input come back unchanged.
		/// </summary>
		protected static string Escape(string value)
		{
			if (!string.IsNullOrEmpty(value))
			{
				const string escapedChars = @"!""#$%&'()*+,-./:;<=>?@[\]^_`{|}~";
				var builder = new StringBuilder(value);
				for (int i = 0; i < builder.Length; i++)
				{
					var c = builder[i];
					if (escapedChars.IndexOf(c) >= 0)
					{
						// After the insert the original character sits at i + 1; this i++ and the
						// loop's own step move past it, so it is not escaped twice.
						builder.Insert(i++, '\\');
					}
				}
				return builder.ToString();
			}
			return value;
		}

		/// <summary>
		/// Shared XML setup: any bold attribute, even an empty one, sets Bold.
		/// </summary>
		protected AlertField(Alert parent, XmlReader reader)
		{
			Bold = reader.GetAttribute("bold") != null;
		}
	}

	public class AlertTextField : AlertField
	{
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public string Color;

		[JsonProperty, JsonConverter(typeof(Json.SafeStringEnumConverter))]
		public override FieldType Type => FieldType.Text;

		[JsonProperty]
		public string Value { get; set; }

		public override string GetStringValue(System.Globalization.CultureInfo culture, System.TimeZoneInfo timeZone)
		{
			// Null is shown as an empty string.
			return Value ?? string.Empty;
		}

		public AlertTextField(){}

		public AlertTextField(Alert parent, XmlReader reader)
			: base(parent, reader)
		{
			// Attributes must be read first, because reading the content moves the reader off the
			// element.
			ReadXmlAttributes(reader);
			string value = reader.ReadElementContentAsString();
			// Empty content is stored as null.
			Value = value?.Length > 0 ? value : null;
		}

		/// <summary>
		/// Hook that subclasses extend to read extra attributes before the content is consumed.
		/// </summary>
		protected virtual void ReadXmlAttributes(XmlReader reader)
		{
			Color = reader.GetAttribute("color");
		}
	}

	public class AlertMultilineTextField : AlertField
	{
		[JsonProperty]
		public int Rows;

		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public bool Preformatted;

		[JsonProperty, JsonConverter(typeof(Json.SafeStringEnumConverter))]
		public override FieldType Type => FieldType.Multiline;

		[JsonProperty]
		public string Value { get; set; }

		public override string GetStringValue(System.Globalization.CultureInfo culture, System.TimeZoneInfo timeZone)
		{
			return Value ?? string.Empty;
		}

		/// <summary>
		/// Renders each line on its own, ending each with a newline. Bracketed lines that start
		/// with a timestamp become bold history entries with the time reformatted, and all other
		/// lines are just escaped. An empty Value falls back to the base, giving an empty string.
		/// </summary>
		protected override string GetMarkupValueImpl()
		{
			// poor man's format/time zone conversion
			var culture = System.Globalization.CultureInfo.CurrentCulture;
			// History timestamps are shown in the device's culture and local zone, not in a
			// caller-supplied one.
			var timeZone = TimeZoneInfo.Local;

			if (!string.IsNullOrEmpty(Value))
			{
				var result = new StringBuilder();
				foreach (var s in Value.Split('\n'))
				{
					// Splitting on '\n' leaves a '\r' on CRLF lines, which is removed here.
					var line = s.TrimEnd('\r');
					// A bracketed line is taken as a history entry stamped with a UTC or unzoned
					// timestamp. A bracketed line that matches neither format is a regular line.
					if (line.StartsWith("[") && line.EndsWith("]"))
					{
						// history line
						DateTime dt;
						// The 20 characters after '[' must match the UTC form ending in 'Z'. That
						// time is converted to the local zone, formatted as "g", and followed by
						// the rest of the line from index 21, including the final ']'. The whole
						// text is escaped, so that ']' becomes "\]".
						if (line.Length > 20 && DateTime.TryParseExact(line.Substring(1, 20), "yyyy-MM-ddTHH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt))
						{
							dt = TimeZoneInfo.ConvertTimeFromUtc(dt, timeZone);
							result.AppendLine("**\\[" + Escape(dt.ToString("g", culture) + line.Substring(21)) + "**");
						}
						else if (line.Length > 19 && DateTime.TryParseExact(line.Substring(1, 19), "yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt))
						{
							// Same handling for a 19-character stamp with no zone, which is shown
							// without conversion.
							result.AppendLine("**\\[" + Escape(dt.ToString("g", culture) + line.Substring(20)) + "**");
						}
						else
						{
							result.AppendLine(Escape(line));
						}
					}
					else
					{
						// a regular line
						result.AppendLine(Escape(line));
					}
				}
				return result.ToString();
			}
			return base.GetMarkupValueImpl();
		}

		public AlertMultilineTextField(){}

		/// <summary>
		/// Rows defaults to 5 when the attribute is missing or unparsable.
		/// </summary>
		public AlertMultilineTextField(Alert parent, XmlReader reader)
			: base(parent, reader)
		{
			if (!int.TryParse(reader.GetAttribute("rows"), out Rows))
			{
				Rows = 5;
			}
			Preformatted = reader.GetAttribute("pre") != null;
			// The non-short-circuit & makes Read run even for an empty element, moving past it.
			// For a non-empty element it steps inside, reads an optional text or history child,
			// and then closes the element.
			if (!reader.IsEmptyElement & reader.Read())
			{
				reader.MoveToContent();
				if (reader.IsStartElement("text") || reader.IsStartElement("history"))
				{
					string value = reader.ReadElementContentAsString();
					Value = value?.Length > 0 ? value : null;
				}

				reader.ReadEndElement();
			}
		}
	}

	public class AlertPhoneField : AlertTextField
	{
		[JsonProperty, JsonConverter(typeof(Json.SafeStringEnumConverter))]
		public override FieldType Type => FieldType.Tel;

		/// <summary>
		/// Wraps the escaped value in a tel: link, and the escaped text is also used as the link
		/// target.
		/// </summary>
		protected override string GetMarkupValueImpl()
		{
			var value = base.GetMarkupValueImpl();
			return string.IsNullOrEmpty(value) ? value : "[" + value + "](tel:" + value + ")";
		}

		public AlertPhoneField(){}

		public AlertPhoneField(Alert parent, XmlReader reader)
			: base(parent, reader){}
	}

	public class AlertEmailField : AlertTextField, IHrefField
	{
		[JsonProperty, JsonConverter(typeof(Json.SafeStringEnumConverter))]
		public override FieldType Type => FieldType.Email;

		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public string Href { get; set; }

		protected override string GetMarkupValueImpl()
		{
			var value = base.GetMarkupValueImpl();
			// The link text is escaped, while the mailto target is Href, or the raw Value when
			// Href is empty.
			return string.IsNullOrEmpty(value) ? value : "[" + value + "](mailto:" + (string.IsNullOrEmpty(Href) ? Value : Href) + ")";
		}

		public AlertEmailField(){}

		public AlertEmailField(Alert parent, XmlReader reader)
			: base(parent, reader){}

		protected override void ReadXmlAttributes(XmlReader reader)
		{
			base.ReadXmlAttributes(reader);
			Href = reader.GetAttribute("href");
		}
	}

	public class AlertUrlField : AlertTextField, IHrefField
	{
		[JsonProperty, JsonConverter(typeof(Json.SafeStringEnumConverter))]
		public override FieldType Type => FieldType.Url;

		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
		public string Href { get; set; }

		/// <summary>
		/// As with email, the link text is escaped and the target is Href or the raw Value.
		/// </summary>
		protected override string GetMarkupValueImpl()
		{
			var value = base.GetMarkupValueImpl();
			var href = string.IsNullOrEmpty(Href) ? Value : Href;
			return string.IsNullOrEmpty(value) ? value : "[" + value + "](" + href + ")";
		}

		public AlertUrlField(){}

		public AlertUrlField(Alert parent, XmlReader reader)
			: base(parent, reader)
		{
			// An href attribute that is present but empty is replaced with the text value; a
			// missing one stays null and falls back to Value when rendered.
			if (Href == string.Empty)
			{
				Href = Value;
			}
		}

		protected override void ReadXmlAttributes(XmlReader reader)
		{
			base.ReadXmlAttributes(reader);
			Href = reader.GetAttribute("href");
		}
	}

	public class AlertBarcodeField : AlertTextField
	{
		[JsonProperty, JsonConverter(typeof(Json.SafeStringEnumConverter))]
		public BarcodeType BarcodeType;

		[JsonProperty, JsonConverter(typeof(Json.SafeStringEnumConverter))]
		public override FieldType Type => FieldType.Barcode;

		public AlertBarcodeField(){}

		public AlertBarcodeField(Alert parent, XmlReader reader)
			: base(parent, reader){}

		protected override void ReadXmlAttributes(XmlReader reader)
		{
			base.ReadXmlAttributes(reader);
			// A missing or unknown barcode name leaves the enum at its default.
			Enum.TryParse<BarcodeType>(reader.GetAttribute("barcode"), true, out this.BarcodeType);
		}
	}

	public class AlertCheckboxField : AlertField
	{
		[JsonProperty("yesLabel", DefaultValueHandling = DefaultValueHandling.Ignore)]
		public string YesLabel;

		[JsonProperty, JsonConverter(typeof(Json.SafeStringEnumConverter))]
		public override FieldType Type => FieldType.Checkbox;

		[JsonProperty]
		public bool Value { get; set; }

		public override string GetStringValue(System.Globalization.CultureInfo culture, System.TimeZoneInfo timeZone)
		{
			// Checked shows YesLabel and unchecked shows an empty string.
			return true.Equals(this.Value) ? YesLabel : "";
		}

		public AlertCheckboxField(){}

		public AlertCheckboxField(Alert parent, XmlReader reader)
			: base(parent, reader)
		{
			// Read before the content call, which moves the reader off the attributes. With
			// graphics present only "1" means checked; without it, any non-empty label means
			// checked.
			var graphics = reader.GetAttribute("graphics");
			YesLabel = reader.ReadElementContentAsString();
			if (graphics != null)
			{
				Value = graphics == "1";
			}
			else
			{
				Value = YesLabel != "";
			}
		}
	}

	public class AlertDurationField : AlertField
	{
		public const string HourMinuteFormat = "hh:mm";
		public const string HourMinuteSecondFormat = "hh:mm:ss";
		public const string MinuteFormat = ":mm";
		public const string MinuteSecondFormat = ":mm:ss";
		public const string SmartFormat = "G";
		public const string DaysFormat = "d";
		public const string HoursFormat = "h";
		public const string MinutesFormat = "m";
		public const string SecondsFormat = "s";

		[JsonProperty]
		public string Format;

		[JsonProperty]
		public int Precision;

		[JsonProperty, JsonConverter(typeof(Json.SafeStringEnumConverter))]
		public override FieldType Type => FieldType.Duration;

		[JsonProperty]
		public TimeSpan? Value { get; set; }

		public override string GetStringValue(System.Globalization.CultureInfo culture, System.TimeZoneInfo timeZone)
		{
			// Formatting is delegated to DurationField with the stored format and precision.
			return DurationField.FormatValue(Value, Format, Precision, culture);
		}

		public AlertDurationField() {}

		public AlertDurationField(Alert parent, XmlReader reader)
			: base(parent, reader)
		{
			Format = reader.GetAttribute("format");
			// A missing precision leaves 0; parsing the content uses InvariantCulture with that
			// precision and format.
			int.TryParse(reader.GetAttribute("precision"), out Precision);
			TimeSpan? durationValue;
			DurationField.ParseImpl(reader.ReadElementContentAsString(), Precision, Format, System.Globalization.CultureInfo.InvariantCulture, out durationValue);
			Value = durationValue;
		}
	}

	public class AlertNumericField : AlertField
	{
		[JsonProperty]
		public decimal? Value;

		[JsonProperty]
		public bool UseThousandsSeparator;

		[JsonProperty]
		public int Precision;

		[JsonProperty]
		public string Unit;

		[JsonProperty]
		public UnitPosition UnitPosition;

		[JsonProperty]
		public NumericValueType ValueType;

		[JsonProperty, JsonConverter(typeof(Json.SafeStringEnumConverter))]
		public override FieldType Type => FieldType.Number;

		public override string GetStringValue(System.Globalization.CultureInfo culture, System.TimeZoneInfo timeZone)
		{
			// Formatting is delegated to NumericField with the stored options.
			return NumericField.ToString(Value, ValueType, Precision, UseThousandsSeparator, true, UnitPosition, Unit, culture);
		}

		public AlertNumericField() { }

		public AlertNumericField(Alert parent, XmlReader reader)
			: base(parent, reader)
		{
			// Only the exact value "1" turns the separator on; unparsable unit_position or
			// value_type values keep their enum defaults.
			UseThousandsSeparator = reader.GetAttribute("use1000separator") == "1";
			int.TryParse(reader.GetAttribute("precision"), out Precision);
			Unit = reader.GetAttribute("unit");
			Enum.TryParse<UnitPosition>(reader.GetAttribute("unit_position"), true, out this.UnitPosition);
			Enum.TryParse<NumericValueType>(reader.GetAttribute("value_type"), true, out ValueType);
			decimal? value;
			NumericField.ParseDecimal(reader.ReadElementContentAsString(), Precision, System.Globalization.CultureInfo.InvariantCulture, out value);
			Value = value;
		}
	}

	public abstract class AlertDateTimeFieldBase : AlertField
	{
		protected AlertDateTimeFieldBase() { }
		/// <summary>
		/// Invariant short and long time patterns, so both HH:mm and HH:mm:ss are accepted.
		/// </summary>
		protected static string[] proxyValueTimeInputFormats = { "t", "T" };

		[JsonProperty]
		public DateTimeOffset? Value { get; set; }

		protected AlertDateTimeFieldBase(Alert parent, XmlReader reader)
			: base(parent, reader){}
	}

	public class AlertDateField : AlertDateTimeFieldBase
	{
		public const string DisplayFormat = "D";
		public const string EditFormat = "d";

		[JsonProperty, JsonConverter(typeof(Json.SafeStringEnumConverter))]
		public override FieldType Type => FieldType.Date;

		public override string GetStringValue(System.Globalization.CultureInfo culture, System.TimeZoneInfo timeZone)
		{
			// Shown in long date form; a null value gives an empty string.
			return Value?.ToString(DisplayFormat, culture) ?? string.Empty;
		}

		public AlertDateField() { }

		public AlertDateField(Alert parent, XmlReader reader)
			: base(parent, reader)
		{
			DateTimeOffset dateTime;
			// Content must match the invariant short date pattern; anything else leaves Value
			// null.
			Value = DateTimeOffset.TryParseExact(reader.ReadElementContentAsString(), EditFormat, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dateTime) ?
				dateTime :
				default(DateTimeOffset?);
		}
	}

	public class AlertTimeField : AlertDateTimeFieldBase
	{
		public const string DisplayFormat = "t";
		public const string EditFormat = "t";

		[JsonProperty, JsonConverter(typeof(Json.SafeStringEnumConverter))]
		public override FieldType Type => FieldType.Time;

		public override string GetStringValue(System.Globalization.CultureInfo culture, System.TimeZoneInfo timeZone)
		{
			return Value?.ToString(DisplayFormat, culture) ?? string.Empty;
		}

		public AlertTimeField() { }

		public AlertTimeField(Alert parent, XmlReader reader)
			: base(parent, reader)
		{
			DateTimeOffset dateTime;
			// Accepts either invariant time pattern; otherwise Value is null.
			Value = DateTimeOffset.TryParseExact(reader.ReadElementContentAsString(), proxyValueTimeInputFormats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dateTime) ?
				dateTime :
				default(DateTimeOffset?);
		}
	}

	public class AlertDateTimeField : AlertDateTimeFieldBase
	{
		public const string DisplayFormat = "f";
		public const string EditFormat = "g";

		[JsonProperty, JsonConverter(typeof(Json.SafeStringEnumConverter))]
		public override FieldType Type => FieldType.Datetime;

		/// <summary>
		/// Converts to the given zone before formatting with the full date/time pattern.
		/// </summary>
		public override string GetStringValue(System.Globalization.CultureInfo culture, System.TimeZoneInfo timeZone)
		{
			if (!Value.HasValue)
			{
				return string.Empty;
			}

			var localValue = TimeZoneInfo.ConvertTime(Value.Value, timeZone);
			return localValue.ToString(DisplayFormat, culture);
		}

		public AlertDateTimeField() { }

		/// <summary>
		/// Expects a date child and an optional time child. The date is parsed as UTC midnight, and
		/// the time's time-of-day ticks are added, so 14:30 gives 14:30 UTC on that date. Without a
		/// date child Value stays null. An unparsable date leaves dateValue at its default and an
		/// unparsable time adds nothing.
		/// </summary>
		public AlertDateTimeField(Alert parent, XmlReader reader)
			: base(parent, reader)
		{
			DateTimeOffset? value = null;
			// As in the multiline field, & makes Read run even for an empty element so the reader
			// moves past it.
			if (!reader.IsEmptyElement & reader.Read())
			{
				reader.MoveToContent();
				if (reader.IsStartElement("date"))
				{
					DateTimeOffset dateValue;
					DateTimeOffset timeValue = default(DateTimeOffset);
					DateTimeOffset.TryParseExact(reader.ReadElementContentAsString(), AlertDateField.EditFormat, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out dateValue);
					if (reader.IsStartElement("time"))
					{
						DateTimeOffset.TryParseExact(reader.ReadElementContentAsString(), proxyValueTimeInputFormats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out timeValue);
					}
					value = dateValue.AddTicks(timeValue.TimeOfDay.Ticks);
				}

				reader.ReadEndElement();
			}

			Value = value;
		}
	}

	public class AlertFlagsField : AlertField
	{
		[JsonProperty]
		public SelectFieldBase.Option[] Options;

		[JsonProperty, JsonConverter(typeof(Json.SafeStringEnumConverter))]
		public override FieldType Type => FieldType.Flags;

		public override string GetStringValue(System.Globalization.CultureInfo culture, System.TimeZoneInfo timeZone)
		{
			if (Options != null)
			{
				// Option texts are joined with the culture's list separator.
				return string.Join(culture.TextInfo.ListSeparator, Options.Select(option => option.Text));
			}
			return string.Empty;
		}

		public AlertFlagsField() { }

		/// <summary>
		/// Each selected child becomes an option whose Value and Text are both its content; an
		/// empty color becomes null. An empty element yields an empty array.
		/// </summary>
		public AlertFlagsField(Alert parent, XmlReader reader)
			: base(parent, reader)
		{
			if (!reader.IsEmptyElement & reader.Read())
			{
				reader.MoveToContent();
				var options = new List<SelectFieldBase.Option>();
				while (reader.IsStartElement("selected"))
				{
					string color = reader.GetAttribute("color");
					if (color != null && color.Length == 0) color = null;
					string value = reader.ReadElementContentAsString();
					options.Add(new SelectFieldBase.Option { Color = color, Value = value, Text = value });
				}
				Options = options.ToArray();
				reader.ReadEndElement();
			}
			else
			{
				Options = new SelectFieldBase.Option[0];
			}
		}
	}

	public class AlertFileField : AlertField
	{
		[JsonProperty, JsonConverter(typeof(Json.SafeStringEnumConverter))]
		public override FieldType Type => FieldType.File;

		[JsonProperty]
		public FileField.FileDescriptor Value { get; set; }

		/// <summary>
		/// Null when there is no descriptor.
		/// </summary>
		public override string GetStringValue(System.Globalization.CultureInfo culture, System.TimeZoneInfo timeZone)
		{
			return this.Value?.FileName;
		}

		public AlertFileField() { }

		public AlertFileField(Alert parent, XmlReader reader)
			: base(parent, reader)
		{
			FileField.FileDescriptor descriptor = null;
			Guid guid;
			// A file needs a valid guid attribute; otherwise the content is still consumed so the
			// reader moves on, and Value stays null. An unparsable size gives 0.
			if (Guid.TryParse(reader.GetAttribute("guid"), out guid))
			{
				int size;
				int.TryParse(reader.GetAttribute("size"), out size);
				// The initializer reads mimetype before FileName consumes the content, and that
				// order is needed to get the attribute.
				descriptor = new FileField.FileDescriptor
				{
					StorageGuid = guid,
					MimeType = reader.GetAttribute("mimetype"),
					Size = size,
					FileName = reader.ReadElementContentAsString()
				};
			}
			else
			{
				reader.ReadElementContentAsString();
			}

			Value = descriptor;
		}
	}

	/// <summary>
	/// Parsed like a file field; only the reported Type differs.
	/// </summary>
	public class AlertImageField : AlertFileField
	{
		[JsonProperty, JsonConverter(typeof(Json.SafeStringEnumConverter))]
		public override FieldType Type => FieldType.Image;

		public AlertImageField() { }

		public AlertImageField(Alert parent, XmlReader reader)
			: base(parent, reader){}
	}
}
