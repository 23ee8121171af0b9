/*
 * Implements a multi-select field whose value is a string array of selected option values. The
 * edit string is those values joined by commas, and ParseValue splits it back on commas. The
 * display string maps each value to its option text. The XML constructor reads the selected
 * entries first, then the option list. The selection is cleared when a field listed in Matches
 * changes.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using Newtonsoft.Json;
using LanlaNia.MobileApp.Json;

namespace LanlaNia.MobileApp
{
	public class FlagsField : SelectFieldBase
	{
		public FlagsField()
		{
		}

		[JsonProperty, JsonConverter(typeof(SafeStringEnumConverter))]
		public override FieldType Type => FieldType.Flags;

		protected override bool ParseValue(string input, CultureInfo culture, TimeZoneInfo timeZone)
		{
			// Empty input gives null rather than an array holding one empty string.
			Value = input.Length != 0 ? input.Split(',') : null;
			return true;
		}

		public override string GetStringValue(CultureInfo culture, TimeZoneInfo timeZone)
		{
			var value = (string[])Value;
			if (value != null && value.Length != 0)
			{
				var sb = new StringBuilder();
				for (int i = 0; i < value.Length; i++)
				{
					// The option's Text is shown, or the raw value when Text is null. Items are
					// joined with the culture's list separator plus a space: in en-US, ["a","b"]
					// becomes "Alpha, Beta".
					var op = Array.Find(Options, o => o.Value == value[i]);
					if (i != 0) sb.Append(culture.TextInfo.ListSeparator).Append(' ');
					sb.Append(op.Text ?? value[i]);
				}
				return sb.ToString();
			}
			else
				return string.Empty;
		}

		public override string GetEditStringValue(CultureInfo culture, TimeZoneInfo timeZone)
		{
			var value = (string[])Value;
			if (value == null || value.Length == 0)
				return string.Empty;
			else
				return string.Join(",", value);
		}

		public override SelectedOption[] GetRuntimeOptions()
		{
			var value = (string[])Value;
			return GetRuntimeOptions(false, true, value);
		}

		protected override void DependentValueChanged(TaskField field)
		{
			// A change in any field whose id is in Matches drops the whole selection and notifies
			// the parent task of this field's new value.
			if (Array.Exists(this.Matches, (id) => id == field.Id))
			{
				this.Value = null;
				Parent.SendNotifyValueChanged(this);
			}
		}

		public FlagsField(Task parent, XmlReader reader) : base(parent, reader)
		{
			string[] values = null;
			// The non-short-circuit & makes Read run even for an empty element, so the reader
			// always moves past this field's start tag.
			if (!reader.IsEmptyElement & reader.Read())
			{
				reader.MoveToContent();

				var list = new System.Collections.Generic.List<Option>();
				while (reader.IsStartElement("selected"))
				{
					string color = reader.GetAttribute("color");
					// An empty color attribute is treated the same as a missing one.
					if (color != null && color.Length == 0) color = null;
					string value = reader.ReadElementContentAsString();
					list.Add(new Option()
					{
						Color = color,
						Value = value,
						Text = value
					});
				}
				if (list.Count != 0)
				{
					values = list.Select(o => o.Value).ToArray();
				}
				// Read-only fields build their options from the selected entries, so each option's
				// text equals its value. Editable fields read the option list that follows the
				// selected entries.
				Options = this.ReadOnly ? list.ToArray() : ReadOptions(reader);
				reader.ReadEndElement();
			}
			else
				Options = Array.Empty<Option>();
			// When no selected entries were read, the stored value is null.
			AddValue(values);
		}

	}
}
