/*
 * A task form made of fields, built either from the server's XML or from a stored TaskRecord, and
 * turned back into a TaskRecord for storage. Field values and errors live in a shared ValueBag
 * that each field reaches through its Parent, so a field needs its Parent set before its value is
 * used. The JSON description written by ToTaskRecord holds only Errors and Fields, the two opt-in
 * members. All other task data goes through the record's own properties. Value changes pass from a
 * field up to NotifyValueChanged here.
 */
namespace LanlaNia.MobileApp
{
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;
    using LanlaNia.MobileApp.Properties;

    [JsonObject(MemberSerialization.OptIn, NamingStrategyType = typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy))]
    public class Task
    {
        public int Id;
        public string DbId;
        public string DbName;
        public Guid Guid;
        public DateTime Created;
        public DateTime Modified;
        public bool SaveAndNew;
        public bool Sticky;
        public int IconId;
        public string Color;
        public string Title;
        public string Subtitle;
        public bool NeedGPS;
        public bool HasErrors;
        public string SendError;

        protected ValueBag valueBag;

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string[] Errors;
        [JsonProperty]
        public TaskField[] Fields;

        /// <summary>
        /// GetField fills this lazily with ids it has found, and misses are not cached.
        /// </summary>
        private Dictionary<string, TaskField> _fieldLookup;

        public NotifyValueChangedDelegate NotifyValueChanged;


        private Task()
        {
            // A fresh bag lets fields built from XML call AddValue at once. FromTaskRecord
            // replaces it with the stored values.
            valueBag = new ValueBag();
        }


        public ValueBag ValueBag
        {
            get { return valueBag; }
        }


        public Location Location
        {
            get { return valueBag?.Location; }
            set { valueBag.Location = value; }
        }


        /// <summary>
        /// Marks each required field that has no value and returns true when it marked one, so the
        /// caller knows to redraw. A field that already carries an error keeps that message instead
        /// of being overwritten.
        /// </summary>
        public bool VerifyFields()
        {
            bool hasErrors = false;
            foreach (TaskField field in Fields)
            {
                if (field.Mode == FieldMode.Required && field.Value == null && field.ErrorMessage == null)
                {
                    field.SetError(Res.ErrorRequired, "");
                    hasErrors = true;
                }
            }
            return hasErrors;
        }


        /// <summary>
        /// Returns the first field whose Id equals name, or null for a null, empty or unknown name.
        /// A hit is remembered, so later lookups for that id skip the linear scan.
        /// </summary>
        public TaskField GetField(string name)
        {
            TaskField field = null;
            if (!string.IsNullOrEmpty(name))
            {
                if (_fieldLookup == null)
                    _fieldLookup = new Dictionary<string, TaskField>();

                if (!_fieldLookup.TryGetValue(name, out field))
                {
                    field = Fields.FirstOrDefault(f => f.Id == name);
                    if (field != null)
                        _fieldLookup[name] = field;
                }
            }
            return field;
        }


        /// <summary>
        /// Fields come back from the JSON description, and the record's other properties are copied
        /// over. record.Id must have a value, or reading Id.Value throws. A null record gives null.
        /// </summary>
        public static Task FromTaskRecord(TaskRecord record)
        {
            Task task = null;
            if (record != null)
            {
                task = JsonConvert.DeserializeObject<Task>(record.Description);
                // A null result from ValueBag.FromJson falls back to an empty bag.
                task.valueBag = ValueBag.FromJson(record.Values) ?? new ValueBag();
                task.Id = record.Id.Value;
                task.DbId = record.DbId;
                task.DbName = record.DbName;
                task.Guid = record.Guid;
                task.NeedGPS = record.NeedGPS;
                task.IconId = record.IconId;
                task.SaveAndNew = record.SaveAndNew;
                task.Title = record.Title;
                task.Subtitle = record.Subtitle;
                task.Color = record.Color;
                task.Created = record.Created;
                task.Modified = record.Modified;
                task.HasErrors = record.HasErrors;
                task.SendError = record.SendError;

                // Parent is set only here, after the bag is in place. Until then the fields cannot
                // reach any value.
                foreach (TaskField field in task.Fields)
                    field.JsonDeserializationFinished(task);
            }
            return task;
        }


        /// <summary>
        /// The record gets no Id. Sticky tasks are stored with state Sticky and others with state
        /// Pending. Field values go into Values, separate from the field definitions in
        /// Description.
        /// </summary>
        public TaskRecord ToTaskRecord()
        {
            return new TaskRecord()
            {
                Guid = Guid,
                Sticky = Sticky,
                DbId = DbId,
                DbName = DbName,
                Title = Title,
                Subtitle = Subtitle,
                SaveAndNew = SaveAndNew,
                SimpleTask = IsSimpleTask(),
                NeedGPS = NeedGPS,
                HasErrors = HasErrors,
                IconId = IconId,
                Color = Color,
                State = Sticky ? TaskState.Sticky : TaskState.Pending,
                Created = Created,
                Modified = Modified,
                Description = JsonConvert.SerializeObject(this),
                Values = ValueBag.ToJson()
            };
        }


        internal void SendNotifyValueChanged(TaskField field)
        {
            NotifyValueChanged?.Invoke(field);
        }


        /// <summary>
        /// Reads an outer element with guid, created and sticky attributes, then a task element, a
        /// form element and its fields, and ends past the outer end tag. Invalid elements may sit
        /// before the form start and right after it. Those without an id become task-level Errors,
        /// and the rest are attached to fields once all fields exist.
        /// </summary>
        public static Task ReadFromApiXml(XmlReader reader)
        {
            Task task = new Task();
            task.Guid = Guid.Parse(reader.GetAttribute("guid"));
            // The offset is applied by taking the UTC ticks of the parsed value.
            task.Created = new DateTime(XmlConvert.ToDateTimeOffset(reader.GetAttribute("created")).UtcTicks, DateTimeKind.Utc);
            // Modified starts equal to Created. A created value of 10:00 at offset +02:00 gives
            // 08:00 UTC for both.
            task.Modified = task.Created;
            task.Sticky = reader.GetAttribute("sticky") == "1";

            if (!reader.Read() || !reader.IsStartElement("task"))
                throw new InvalidOperationException("No task element");

            task.DbId = reader.GetAttribute("appid");
            task.DbName = reader.GetAttribute("appname");
            task.Color = reader.GetAttribute("color");
            int.TryParse(reader.GetAttribute("icon"), out task.IconId);
            task.SaveAndNew = reader.GetAttribute("saveAndNew") != null;
            task.NeedGPS = reader.GetAttribute("gps") != null;

            List<Tuple<string, string>> errors = new List<Tuple<string, string>>();

            if (!reader.Read())
                throw new InvalidOperationException("Unexpected content (no form)");

            while (reader.IsStartElement("invalid"))
                errors.Add(Tuple.Create(reader.GetAttribute("id"), reader.ReadElementContentAsString()));

            if (!reader.IsStartElement("form"))
                throw new InvalidOperationException("No form element");

            task.Title = reader.GetAttribute("label");
            if (!task.Sticky)
            {
                // Only non-sticky titles are split, at the first colon: "Order: 42" becomes title
                // "Order" and subtitle "42". A colon at position zero leaves the title whole.
                int pos = task.Title.IndexOf(':');
                if (pos > 0)
                {
                    task.Subtitle = task.Title.Substring(pos + 1).Trim();
                    task.Title = task.Title.Substring(0, pos).Trim();
                }
            }

            reader.Read();
            while (reader.IsStartElement("invalid"))
                errors.Add(Tuple.Create(reader.GetAttribute("id"), reader.ReadElementContentAsString()));

            string[] taskErrors = errors.Where(e => e.Item1 == null).Select(e => e.Item2).ToArray();
            task.Errors = taskErrors.Length != 0 ? taskErrors : null;

            List<TaskField> fields = new List<TaskField>();
            // Each field constructor consumes its own element, and CreateField skips elements of
            // unknown type, so the loop always advances.
            while (reader.IsStartElement("field"))
            {
                TaskField field = task.CreateField(reader);
                if (field != null)
                    fields.Add(field);
            }
            task.Fields = fields.ToArray();

            if (reader.IsStartElement("values"))
                reader.Skip();

            reader.ReadEndElement();    // </form>
            reader.ReadEndElement();    // </task>
            // Closes the outer element whose attributes were read first.
            reader.ReadEndElement();

            foreach (Tuple<string, string> error in errors.Where(e => e.Item1 != null))
            {
                TaskField field = task.GetField(error.Item1);
                // An error naming no existing field is dropped, yet it still counts toward
                // HasErrors below.
                if (field != null)
                    field.SetError(error.Item2, null);
            }

            task.HasErrors = errors.Count != 0;
            return task;
        }


        /// <summary>
        /// True only when there is exactly one field and it is a BarcodeField or a subclass of it.
        /// </summary>
        public bool IsSimpleTask()
        {
            return Fields.Length == 1 && Fields[0] is BarcodeField;
        }


        /// <summary>
        /// Builds the field through its (Task, XmlReader) constructor, so every mapped field type
        /// needs one. A read-only image field holding a PNG named signature.png is wrapped as a
        /// SignatureField.
        /// </summary>
        private TaskField CreateField(XmlReader reader)
        {
            TaskField field = null;
            Type fieldType = TaskField.FieldTypeFromTypeString(reader.GetAttribute("type"));
            if (fieldType != null)
            {
                field = (TaskField)Activator.CreateInstance(fieldType, new object[] { this, reader });
                if (field.Mode == FieldMode.ReadOnly)
                {
                    ImageField image = field as ImageField;
                    if (image != null && image.Value?.MimeType == "image/png" && image.Value?.FileName == "signature.png")
                        field = new SignatureField(image);
                }
            }
            else
            {
                reader.Skip();
            }
            return field;
        }
    }
}
