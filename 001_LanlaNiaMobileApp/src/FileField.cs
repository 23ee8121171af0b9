/*
 * Stores a reference to an attached file as a task field value and converts it between three
 * forms: a colon-separated edit string, an XML element with guid, mimetype and size attributes,
 * and a FileDescriptor object. ParseValue reads the edit string through FromValueString, and
 * GetEditStringValue writes it back through ToValueString. The display string is only the file
 * name. The XML constructor builds a descriptor only when the element carries a parseable guid.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;
using Newtonsoft.Json;
using LanlaNia.MobileApp.Json;

namespace LanlaNia.MobileApp
{
	public class FileField : TaskField
	{
		public FileField()
		{
		}

		[JsonProperty, JsonConverter(typeof(SafeStringEnumConverter))]
		public override FieldType Type => FieldType.File;

		protected override bool ParseValue(string input, CultureInfo culture, TimeZoneInfo timeZone)
		{
			var file = FileDescriptor.FromValueString(input);
			// An empty input is accepted and clears the value. A non-empty string that
			// FromValueString rejects is reported through SetError and leaves Value unchanged.
			if (file == null && input.Length != 0)
			{
				SetError("Invalid input", input);
				return false;
			}
			this.Value = file;
			return true;
		}

		public override string GetStringValue(CultureInfo culture, TimeZoneInfo timeZone)
		{
			return this.Value?.FileName;
		}

		public override string GetEditStringValue(CultureInfo culture, TimeZoneInfo timeZone)
		{
			return this.Value?.ToValueString();
		}

		public new FileDescriptor Value
		{
			get => (FileDescriptor)base.Value;
			set => base.Value = value;
		}

		public FileField(Task parent, XmlReader reader) : base(parent, reader)
		{
			FileDescriptor file = null;
			// Int32.TryParse sets size to 0 when the size attribute is missing or malformed, so
			// such a descriptor gets Size 0.
			if (Guid.TryParse(reader.GetAttribute("guid"), out var guid))
			{
				Int32.TryParse(reader.GetAttribute("size"), out var size);
				file = new FileDescriptor
				{
					StorageGuid = guid,
					MimeType = reader.GetAttribute("mimetype"),
					Size = size,
					FileName = reader.ReadElementContentAsString(),
				};
			}
			else
			{
				// The content is still consumed, so the reader moves past this element whether or
				// not a descriptor was built.
				reader.ReadElementContentAsString();
			}
			AddValue(file);
		}

		[JsonObject(MemberSerialization.OptIn)]
		public class FileDescriptor
		{
			[JsonProperty("guid")]
			public Guid StorageGuid;
			[JsonProperty]
			public string MimeType;
			[JsonProperty]
			public int Size;
			[JsonProperty("value")]
			public string FileName;
			[JsonProperty("path")]
			public string LocalPath;

			public string Extension
			{
				get
				{
					// The result keeps the dot: "report.pdf" gives ".pdf". A null name or a name
					// without a dot gives "".
					int separator = FileName != null ? FileName.LastIndexOf('.') : -1;
					if (separator < 0)
						return "";
					return FileName.Substring(separator);
				}
			}

			public static FileDescriptor FromValueString(string input)
			{
				if (string.IsNullOrEmpty(input))
				{
					return null;
				}
				// Fields are taken from the end: the last part is the size, then the MIME type,
				// then the name. For "C:\tmp\a.pdf:a.pdf:application/pdf:10" there are five parts,
				// no guid is parsed, and parts 0 to 1 are rejoined into the path "C:\tmp\a.pdf".
				var parts = input.Split(':');
				// Input with fewer than four parts, or whose last part is not an integer, yields
				// null.
				if (parts.Length > 3 && Int32.TryParse(parts[parts.Length - 1], out var size))
				{
					var guid = new Guid();
					if (parts.Length == 4)
						Guid.TryParseExact(parts[0], "N", out guid);
					// LocalPath is filled only when no guid was parsed, so a descriptor read here
					// never has both a storage guid and a local path.
					return new FileDescriptor
					{
						StorageGuid = guid,
						LocalPath = guid == Guid.Empty ? string.Join(":", parts, 0, parts.Length - 3) : null,
						FileName = parts[parts.Length - 3],
						MimeType = parts[parts.Length - 2],
						Size = size,
					};
				}
				else
					return null;
			}

			public string ToValueString()
			{
				// LocalPath wins over the guid. The guid is written in "N" format (32 hex digits,
				// no hyphens), which is the format the four-part branch of FromValueString parses.
				return new System.Text.StringBuilder()
						.Append(LocalPath ?? StorageGuid.ToString("N"))
						.Append(':')
						.Append(FileName)
						.Append(':')
						.Append(MimeType)
						.Append(':')
						.Append(Size)
						.ToString();
			}
		}

		public enum FileDescriptorState
		{
			Unchanged,
			New,
			Deleted
		}
	}
}
