/*
 * Base for every form field. It holds the definition that is serialized to JSON and keeps no value
 * of its own: value, error and raw input are read and written through the parent task's ValueBag
 * under the field's Id. User text enters through SetValue, which trims it, applies the required
 * rule and hands it to the subclass's ParseValue. Fields are built either from XML, where the base
 * constructor reads only the shared attributes and subclasses consume the content, or from JSON,
 * after which JsonDeserializationFinished must attach the parent.
 */
namespace LanlaNia.MobileApp
{
    using Newtonsoft.Json;
    using System;
    using System.Globalization;
    using System.Xml;
     using LanlaNia.MobileApp.Json;
    

    [JsonObject(MemberSerialization.OptIn, NamingStrategyType = typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy))]
    [JsonConverter(typeof(TaskFieldCreationConverter))]
    public abstract class TaskField
    {
        [JsonProperty]
        public string Id;
        [JsonProperty]
        public string Label;
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Description;
        [JsonProperty]
        [JsonConverter(typeof(SafeStringEnumConverter))]
        public FieldMode Mode;
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        [JsonConverter(typeof(SafeStringEnumConverter))]
        public FieldAlign Align;
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool Bold;


        /// <summary>
        /// Raised for this field alone, before the parent task's own notification.
        /// </summary>
        public NotifyValueChangedDelegate NotifyValueChanged;


        public abstract FieldType Type { get; }


        protected TaskField()
        {
        }

        public Task Parent { get; protected set; }


        protected ValueBag ValueBag
        {
            get { return Parent.ValueBag; }
        }


        public bool ReadOnly {
            get { return Mode == FieldMode.ReadOnly; }
        }


        public virtual object Value
        {
            // Needs Parent to be set, since the value lives in the task's bag.
            get { return ValueBag.GetValue(Id); }
            set { ValueBag.SetValue(Id, value); }
        }


        protected void AddValue(object value) {
            // Passes the field type and read-only flag with the value. The XML constructors use
            // this to load the initial value.
            ValueBag.AddValue(Id, Type, Mode == FieldMode.ReadOnly, value);
        }


        protected void ClearError() {
            ValueBag.SetError(Id, null, null);
        }


        public void SetError(string error, string input)
        {
            ValueBag.SetError(Id, error, input);
        }


        public string ErrorMessage
        {
            get { return ValueBag.GetError(Id); }
        }


        public string UserInput
        {
            get { return ValueBag.GetUserInput(Id); }
        }


        /// <summary>
        /// Null becomes empty text and whitespace is trimmed first. A required field with empty
        /// input fails here without calling ParseValue. Otherwise the error is cleared only when
        /// ParseValue succeeds. On failure, the ParseValue overrides set their own error without
        /// touching Value.
        /// </summary>
        public bool SetValue(string input, CultureInfo culture, TimeZoneInfo timeZone) 
        {
            input = input?.Trim() ?? string.Empty;

            if (Mode == FieldMode.Required && input.Length == 0)
            {
                SetError(Properties.Res.ErrorRequired, input);
                return false;
            }

            if (ParseValue(input, culture, timeZone))
            {
                ClearError();
                return true;
            }
            return false;
        }


        /// <summary>
        /// Gets trimmed, non-null input. Returns true after storing the value, or false after
        /// setting an error.
        /// </summary>
        protected abstract bool ParseValue(string input, CultureInfo culture, TimeZoneInfo timeZone);


        public abstract string GetStringValue(CultureInfo culture, TimeZoneInfo timeZone);


        /// <summary>
        /// Uses the current culture and the local time zone.
        /// </summary>
        public string GetStringValue()
        {
            return GetStringValue(CultureInfo.CurrentCulture, TimeZoneInfo.Local);
        }

        public string GetEditStringValue()
        {
            return GetEditStringValue(CultureInfo.CurrentCulture, TimeZoneInfo.Local);
        }

        public virtual string GetEditStringValue(CultureInfo culture, TimeZoneInfo timeZone)
        {
            return GetStringValue(culture, timeZone);
        }

        /// <summary>
        /// Maps the XML type attribute, matched without regard to case, to the class to build.
        /// Enum.TryParse also accepts a numeric string. Anything unparsed or unmapped gives null,
        /// and CreateField then skips the element.
        /// </summary>
        internal static Type FieldTypeFromTypeString(string typeString)
        {
            Type result = null;

            if (Enum.TryParse<FieldType>(typeString, true, out FieldType fieldType))
            {
                switch (fieldType)
                {
                    case FieldType.Text: result = typeof(TextField); break;
                    case FieldType.Multiline: result = typeof(MultilineTextField); break;
                    case FieldType.Tel: result = typeof(PhoneField); break;
                    case FieldType.Email: result = typeof(EmailField); break;
                    case FieldType.Url: result = typeof(UrlField); break;
                    case FieldType.Checkbox: result = typeof(CheckboxField); break;
                    case FieldType.Duration: result = typeof(DurationField); break;
                    case FieldType.Number: result = typeof(NumericField); break;
                    case FieldType.Date: result = typeof(DateField); break;
                    case FieldType.Time: result = typeof(TimeField); break;
                    case FieldType.Datetime: result = typeof(DateTimeField); break;
                    case FieldType.Select: result = typeof(SelectField); break;
                    case FieldType.Radio: result = typeof(RadioField); break;
                    case FieldType.Flags: result = typeof(FlagsField); break;
                    case FieldType.File: result = typeof(FileField); break;
                    case FieldType.Image: result = typeof(ImageField); break;
                    case FieldType.Signature: result = typeof(SignatureField); break;
                    case FieldType.Barcode: result = typeof(BarcodeField); break;
                    default:
                        break;
                }
            }

            return result;
        }


        public virtual void JsonDeserializationFinished(Task parent)
        {
            this.Parent = parent;
        }


        /// <summary>
        /// A field without a Parent, such as one still being deserialized from JSON, sends nothing.
        /// </summary>
        protected void SendNotifyValueChanged()
        {
            if (Parent != null)
            {
                NotifyValueChanged?.Invoke(this);
                Parent.SendNotifyValueChanged(this);
            }
        }


        protected TaskField(Task parent, XmlReader reader)
        {
            this.Parent = parent;

            Id = reader.GetAttribute("id");
            Label = reader.GetAttribute("label");
            Description = reader.GetAttribute("description");
            // A missing or unknown mode or align leaves the enum's default value. Bold is set by
            // the attribute's presence alone.
            Enum.TryParse<FieldMode>(reader.GetAttribute("mode"), true, out Mode);
            Enum.TryParse<FieldAlign>(reader.GetAttribute("align"), true, out Align);
            Bold = reader.GetAttribute("bold") != null;
        }
    }
}
