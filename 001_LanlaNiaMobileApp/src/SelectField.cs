/*
 * Choice fields whose options can be filtered by the current values of other fields. After JSON
 * loading, the base subscribes to change notices from the fields it depends on. When it builds
 * runtime options, it hides each option whose match list has the same length but differs, ignoring
 * case and position by position, from those fields' current edit text. SelectField stores one
 * option value as a string, clears it when a dependent field changes, and offers a "none" entry.
 * RadioField leaves that entry out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;
using Newtonsoft.Json;
using LanlaNia.MobileApp;
using Res = LanlaNia.MobileApp.Properties.Res;

namespace LanlaNia.MobileApp
{
   public abstract class SelectFieldBase : TaskField
   {
      [JsonProperty]
      public Option[] Options;

      [JsonObject(MemberSerialization.OptIn, NamingStrategyType = typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy))]
      public struct Option
      {
         [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
         public string Color;
         [JsonProperty]
         public string Value;
         [JsonProperty]
         public string Text;
         [JsonProperty]
         public string[] Matches;
      }

      /// <summary>
      /// These are ids of fields whose values filter the options; each option's own Matches lines
      /// up with them by position.
      /// </summary>
      [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
      public string[] Matches;

      protected abstract void DependentValueChanged(TaskField field);

      public class SelectedOption
      {
         public string Color;
         public string Value;
         public string Text;
         public bool Selected;
      }

      public abstract SelectedOption[] GetRuntimeOptions();

      protected SelectFieldBase()
      {
      }

      public override void JsonDeserializationFinished(Task parent)
      {
         base.JsonDeserializationFinished(parent);

         // Ids that name no field in the parent are skipped without error.
         if (Matches != null)
         {
            foreach (string cln in Matches)
            {
               TaskField fiDep = parent.GetField(cln);
               if (fiDep != null)
                  fiDep.NotifyValueChanged += DependentValueChanged;
            }
         }

         // Options is guaranteed non-null from here on, so GetRuntimeOptions can loop over it.
         if (Options == null)
            Options = new Option[] { };
      }

      protected SelectedOption[] GetRuntimeOptions(bool addNone, bool allowMultiple, string[] selectedValues)
      {
         string[] matches = null;
         if (Matches != null)
         {
            matches = new string[Matches.Length];
            // Each dependent field's value is taken in invariant edit form; a missing field gives
            // "", which matches only an empty option entry.
            for (int i = 0; i < Matches.Length; i++)
               matches[i] = Parent.GetField(Matches[i])?.GetEditStringValue(CultureInfo.InvariantCulture, TimeZoneInfo.Local) ?? "";
         }

         bool isSelected = false;
         var options = new List<SelectedOption>();

         if (addNone)
         {
            // "None" is selected when there is no value or a single empty one; SelectField passes
            // {null} when empty, which the IsNullOrEmpty test covers.
            isSelected = selectedValues == null || (selectedValues.Length == 1 && string.IsNullOrEmpty(selectedValues[0]));
            options.Add(new SelectedOption() { Value = "", Text = Res.ChoiceNone, Selected = isSelected });
         }

         bool allowOptionSelect = !isSelected;

         for (int i = 0; i < Options.Length; i++)
         {
            var op = Options[i];
            bool restricted = true;
            // An option stays visible when it has no match list, when the lengths differ, or when
            // every entry equals the matching field value.
            if (op.Matches != null && op.Matches.Length == matches?.Length)
            {
               for (int r = 0; r < op.Matches.Length; r++)
                  if (!op.Matches[r].Equals(matches[r], StringComparison.OrdinalIgnoreCase))
                  {
                     restricted = false;
                     break;
                  }
            }

            if (restricted)
            {
               // Option values are compared with the selected values case-insensitively in the
               // current culture.
               isSelected = selectedValues != null && Array.Exists(selectedValues, valueItem => op.Value.Equals(valueItem, StringComparison.CurrentCultureIgnoreCase));
               allowOptionSelect &= !isSelected;
               options.Add(new SelectedOption() { Color = op.Color, Value = op.Value, Text = op.Text, Selected = isSelected });
            }
         }
         return options.ToArray();
      }

      protected SelectFieldBase(Task parent, XmlReader reader) : base(parent, reader)
      {
         var lsMatches = new List<string>();
         // Attributes match1, match2, … are read until the first one missing, so match1 and match3
         // yield only match1.
         for (int i = 1; ; i++)
         {
            string s = reader.GetAttribute("match" + i);
            if (s == null)
               break;

            lsMatches.Add(s);
         }

         Matches = lsMatches.Count == 0 ? null : lsMatches.ToArray();
      }

      protected Option[] ReadOptions(XmlReader reader)
      {
         var options = new List<Option>();

         while (reader.IsStartElement("option"))
         {
            var lsMatches = new List<string>();
            for (int i = 1; ; i++)
            {
               string s = reader.GetAttribute("match" + i);
               if (s == null)
                  break;

               lsMatches.Add(s);
            }

            // Text is set last because ReadElementContentAsString moves past the element, after
            // which its attributes can no longer be read.
            options.Add(new Option()
            {
               Color = reader.GetAttribute("color"), Value = reader.GetAttribute("value"), Matches = lsMatches.Count == 0 ? null : lsMatches.ToArray(), Text = reader.ReadElementContentAsString()
            });
         }

         return options.ToArray();
      }
   }

   public class SelectField : SelectFieldBase
   {
      public SelectField()
      {
      }

      [JsonConverter(typeof(Json.SafeStringEnumConverter)), JsonProperty]
      public override FieldType Type => FieldType.Select;

      protected override bool ParseValue(string input, CultureInfo culture, TimeZoneInfo timeZone)
      {
         Value = input.Length > 0 ? input : null;
         return true;
      }

      public override string GetStringValue(CultureInfo culture, TimeZoneInfo timeZone)
      {
         string val = (string)Value;
         // Array.Find returns a default Option with null Text when no value matches, so the raw
         // value is shown instead.
         return val == null ? Res.ChoiceNone : Array.Find(Options, op => op.Value == val).Text ?? val;
      }

      public override string GetEditStringValue(CultureInfo culture, TimeZoneInfo timeZone)
      {
         return (string)Value ?? "";
      }

      public override SelectedOption[] GetRuntimeOptions()
      {
         return GetRuntimeOptions(true, false, new string[] { (string)Value });
      }

      protected override void DependentValueChanged(TaskField field)
      {
         // The selection is cleared only for fields listed in Matches, since the old option may be
         // filtered out by the new value.
         if (Array.Exists(Matches, id => id == field.Id))
         {
            Value = null;
            Parent.SendNotifyValueChanged(this);
         }
      }

      public override object Value
      {
         get => base.Value;

         set
         {
            // "" becomes null so that empty and null compare equal and no change notice is sent.
            if ("".Equals(value))
               value = null;

            if (!Object.Equals(Value, value))
            {
               base.Value = value;
               SendNotifyValueChanged();
            }
         }
      }

      public SelectField(Task parent, System.Xml.XmlReader reader) : base(parent, reader)
      {
         string attr = reader.GetAttribute("selected");
         AddValue(attr?.Length > 0 ? attr : null);

         // The single & reads past an empty element too; options are read only when there is
         // content.
         if (!reader.IsEmptyElement & reader.Read())
         {
            reader.MoveToContent();
            Options = ReadOptions(reader);
            reader.ReadEndElement();
         }
      }
   }

   public class RadioField : SelectField
   {
      public RadioField()
      {
      }

      [JsonConverter(typeof(Json.SafeStringEnumConverter)), JsonProperty]
      public override FieldType Type => FieldType.Radio;

      public override SelectedOption[] GetRuntimeOptions()
      {
         // With no "none" entry, a null value leaves every radio option unselected.
         return GetRuntimeOptions(false, false, new string[] { (string)Value });
      }

      public RadioField(Task parent, XmlReader reader) : base(parent, reader)
      {
      }
   }
}
