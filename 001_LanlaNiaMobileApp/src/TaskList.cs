/*
 * Parses a <jobs> API response into a TaskList. The string and TextReader overloads wrap their
 * input and delegate to the XmlReader overload. When the guidnotfound attribute is absent, the
 * list is marked paired, the timestamp is read, and the children are read in a fixed order: job,
 * then goodjob, then alert. When guidnotfound is present, only UpdateURL is set and every list
 * stays null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace LanlaNia.MobileApp
{
	/// <summary>
	/// Коллекция задач - считанный из XML документ.
	/// </summary>
	public class TaskList
	{
		/// <summary>
		/// This date is assigned to LastUpdated when a paired response has no timestamp attribute.
		/// </summary>
		public static DateTime NoLastUpdate = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		public bool Paired;
		public DateTime LastUpdated;
		public List<Task> Tasks;
		public List<Alert> Alerts;
		public List<Guid> ActiveTaskGuids;
		public string UpdateURL;

		/// <summary>
		/// Считывает документ со списком задач.
		/// </summary>
		public static TaskList ReadFromApi(string apiData)
		{
			using (var sr = new StringReader(apiData))
				return ReadFromApi(sr);
		}

		public static TaskList ReadFromApi(TextReader apiData)
		{
			using (var reader = XmlReader.Create(apiData))
				return ReadFromApi(reader);
		}

		public static TaskList ReadFromApi(XmlReader reader)
		{
			var tasks = new TaskList();

			if (!reader.IsStartElement("jobs"))
				throw new InvalidOperationException("No <jobs> element");

			tasks.UpdateURL = reader.GetAttribute("updateURL");

			// Callers must check Paired before using Tasks, Alerts or ActiveTaskGuids, because all
			// three are null for an unpaired response.
			if (reader.GetAttribute("guidnotfound") == null)
			{
				tasks.Paired = true;
				var timestamp = reader.GetAttribute("timestamp");
				// A missing timestamp gives NoLastUpdate; a present one is converted to UTC.
				tasks.LastUpdated = timestamp != null ? new System.DateTime(XmlConvert.ToDateTimeOffset(timestamp).UtcTicks, DateTimeKind.Utc) : NoLastUpdate;
				tasks.Tasks = new List<Task>();
				tasks.Alerts = new List<Alert>();

				// Read enters the first child and MoveToContent skips whitespace. Each loop stops
				// at the first element of another name, so an element that appears after a later
				// kind is not read.
				reader.Read(); reader.MoveToContent();
				while (reader.IsStartElement("job"))
				{
					tasks.Tasks.Add(Task.ReadFromApiXml(reader));
				}
				tasks.ActiveTaskGuids = new List<Guid>();
				while (reader.IsStartElement("goodjob"))
				{
					// Guid.Parse throws on a missing or malformed guid attribute. A goodjob
					// element is read from its attributes only, and Read steps past its start tag.
					tasks.ActiveTaskGuids.Add(Guid.Parse(reader.GetAttribute("guid")));
					reader.Read();
				}
				while (reader.IsStartElement("alert"))
				{
					tasks.Alerts.Add(Alert.ReadFromApiXml(reader));
				}
			}

			return tasks;
		}
	}
}
