/*
 * Reads jobs documents through TaskList.ReadFromApi and checks the pairing flag, the UTC
 * timestamps, task states, alerts and the field class chosen for each field type. The static
 * helpers Read, Visit, Form and Stored are shared with the other test classes to get the sample
 * task from data/jobs.xml, a task with a one-off form, or a stored record. The assembly attribute
 * turns off parallel runs for all tests in the assembly, which keeps tests that change the
 * process-wide locale, time zone or device state from seeing each other's changes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using LanlaNia.MobileApp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanlaNia.Tests
{
	public class JobsDocumentTests
	{
		/// <summary>
		/// The sample document is read from a data folder beside the test assembly, so it has to be
		/// copied to the build output.
		/// </summary>
		internal static TaskList Read() => TaskList.ReadFromApi(File.ReadAllText(Path.Combine(System.AppContext.BaseDirectory, "data", "jobs.xml")));

		internal static Task Visit() => Read().Tasks[0];

		// The one task of a jobs document whose form holds these fields.
		internal static Task Form(string fields) => TaskList.ReadFromApi("<jobs><job guid=\"0b7c7b3a4c0e4f5e9a1d2c3b4a596871\" created=\"2025-01-15T09:00:00Z\"><task><form label=\"x\">"
			+ fields + "</form></task></job></jobs>").Tasks.Single();

		/// <summary>
		/// Gives the record an Id of 1, as a saved record would have, before a caller rebuilds a
		/// task from it with Task.FromTaskRecord.
		/// </summary>
		internal static TaskRecord Stored(Task task)
		{
			var record = task.ToTaskRecord();
			record.Id = 1;
			return record;
		}

		[Fact]
		public void ReadsTasksGoodJobsAndAlerts()
		{
			var list = Read();
			Assert.True(list.Paired);
			Assert.Equal(new DateTime(2025, 1, 15, 9, 30, 0, DateTimeKind.Utc), list.LastUpdated);
			// The three tasks carry sticky flags false, true, true, while ActiveTaskGuids is
			// expected to hold four guids and the alerts list exactly one.
			Assert.Equal(new[] { false, true, true }, list.Tasks.Select(t => t.Sticky));
			Assert.Equal(4, list.ActiveTaskGuids.Count);
			Assert.Equal(Guid.Parse("3eafae6d7f31427bcd405f6e7d8c9ba4"), list.Alerts.Single().Guid);
			// A task's record state follows its sticky flag, Sticky for the second task and Inbox
			// for the first, and the third is expected to be stored as a simple task.
			Assert.Equal(TaskState.Sticky, list.Tasks[1].ToTaskRecord().State);
			Assert.Equal(TaskState.Inbox, list.Tasks[0].ToTaskRecord().State);
			Assert.True(list.Tasks[2].ToTaskRecord().SimpleTask);
		}

		[Fact]
		public void OffsetTimestampsAreConvertedToUtcAndLongColoursRead()
		{
			// Offsets are applied: 10:30+01:00 becomes 09:30 UTC and 10:00+01:00 becomes 09:00
			// UTC. The eight-digit colour #FF8000C0 yields R 255, G 128 and B 0, so the first six
			// hex digits give those three components.
			var list = TaskList.ReadFromApi("<jobs timestamp=\"2025-01-15T10:30:00+01:00\"><job guid=\"0b7c7b3a4c0e4f5e9a1d2c3b4a596871\" created=\"2025-01-15T10:00:00+01:00\"><task color=\"#FF8000C0\"><form label=\"x\">"
				+ "<field type=\"text\" id=\"t\" label=\"T\"/></form></task></job></jobs>");
			Assert.Equal(new DateTime(2025, 1, 15, 9, 30, 0, DateTimeKind.Utc), list.LastUpdated);
			Assert.Equal(new DateTime(2025, 1, 15, 9, 0, 0, DateTimeKind.Utc), list.Tasks[0].Created);
			var color = new RGBColor(list.Tasks[0].Color);
			Assert.Equal((255, 128, 0), (color.R, color.G, color.B));
		}

		[Fact]
		public void UnknownDeviceIsNotPaired()
		{
			// A document marked guidnotfound makes the list unpaired, and Tasks stays null rather
			// than empty.
			var list = TaskList.ReadFromApi("<jobs guidnotfound=\"1\"/>");
			Assert.False(list.Paired);
			Assert.Null(list.Tasks);
		}

		[Fact]
		public void EachFieldTypeGetsItsClass()
		{
			var task = Visit();
			var expected = new (string, Type)[]
			{
				("customer", typeof(TextField)), ("notes", typeof(MultilineTextField)), ("phone", typeof(PhoneField)),
				("email", typeof(EmailField)), ("site", typeof(UrlField)), ("done", typeof(CheckboxField)),
				("worktime", typeof(DurationField)), ("reading", typeof(NumericField)), ("visitdate", typeof(DateField)),
				("arrival", typeof(TimeField)), ("nextvisit", typeof(DateTimeField)), ("brand", typeof(SelectField)),
				("payment", typeof(RadioField)), ("parts", typeof(FlagsField)), ("manual", typeof(FileField)),
				("photo", typeof(ImageField)), ("customer_sig", typeof(SignatureField)), ("serial", typeof(BarcodeField)),
			};
			foreach (var (id, type) in expected)
				Assert.IsType(type, task.GetField(id));
			// Beyond the classes, attributes and initial content are parsed by type: an href,
			// read-only and required modes, a decimal reading, the selected flags as a string
			// array and a 90-minute duration.
			Assert.Equal("ops@acme.example", ((IHrefField)task.GetField("email")).Href);
			Assert.True(task.GetField("customer").ReadOnly);
			Assert.Equal(FieldMode.Required, task.GetField("ref").Mode);
			Assert.Equal(12345.67m, task.GetField("reading").Value);
			Assert.Equal(new[] { "filter", "gasket" }, (string[])task.GetField("parts").Value);
			Assert.Equal(TimeSpan.FromMinutes(90), task.GetField("worktime").Value);
		}

		[Fact]
		public void SelfClosingMultilineFieldHoldsAValue()
		{
			// A self-closing field has no content, so Value stays null, and VerifyFields still
			// marks it as required.
			var task = Form("<field type=\"multiline\" id=\"m\" label=\"M\" mode=\"required\"/>");
			Assert.Null(task.GetField("m").Value);
			Assert.True(task.VerifyFields());
			Assert.Equal("This field is required.", task.GetField("m").ErrorMessage);
		}
	}
}
