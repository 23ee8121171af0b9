/*
 * Tests that a task's field values, errors and raw input survive being stored and reloaded, and
 * that the result XML carries the expected values. Filled builds a visit task, feeds one text
 * input per field under invariant culture and UTC, and adds a location. Two tests round-trip it
 * through the JobsDocumentTests helpers, and the third renders its XML directly.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using LanlaNia.MobileApp;
using Xunit;

namespace LanlaNia.Tests
{
	public class ValueBagTests
	{
		static Task Filled()
		{
			var task = JobsDocumentTests.Visit();
			var inputs = new (string, string)[]
			{
				("ref", "WO-1"), ("done", "1"), ("worktime", "2:15"), ("reading", "1234.5"), ("visitdate", "02/03/2025"),
				("arrival", "13:30"), ("nextvisit", "02/03/2025 16:05"), ("brand", "globex"), ("serial", "SN123456"),
			};
			// Each input must be accepted, with the field id as the failure message, so a rejected
			// value fails before any test asserts.
			foreach (var (id, input) in inputs)
				Assert.True(task.GetField(id).SetValue(input, CultureInfo.InvariantCulture, TimeZoneInfo.Utc), id);
			task.Location = new Location { Latitude = 39.7817, Longitude = -89.6501 };
			return task;
		}

		[Fact]
		public void EveryValueComesBackWithItsType()
		{
			var before = Filled();
			var after = Task.FromTaskRecord(JobsDocumentTests.Stored(before));
			Assert.Equal(before.Fields.Select(f => f.GetType()), after.Fields.Select(f => f.GetType()));
			foreach (var field in before.Fields)
			{
				var value = after.GetField(field.Id).Value;
				Assert.Equal(field.Value?.GetType(), value?.GetType());
				// DateTimeOffset equality compares instants only, so the offset is checked
				// separately.
				if (field.Value is DateTimeOffset dto)
					Assert.Equal(dto.Offset, ((DateTimeOffset)value).Offset);
				// File values are compared only by StorageGuid.
				if (field.Value is FileField.FileDescriptor file)
					Assert.Equal(file.StorageGuid, ((FileField.FileDescriptor)value).StorageGuid);
				else
					Assert.Equal(field.Value, value);
			}
			Assert.Equal(-89.6501, after.Location.Longitude);
			Assert.True(after.GetField("customer").ReadOnly);
			Assert.Equal("Serial numbers look like SN123456", ((BarcodeField)after.GetField("serial")).ValidationMessage);
		}

		[Fact]
		public void ErrorsAndInputSurviveTheDatabase()
		{
			var before = Filled();
			// "12x" is not a number, so the field keeps an error and the raw text, which must both
			// reload.
			before.GetField("reading").SetValue("12x", CultureInfo.InvariantCulture, TimeZoneInfo.Utc);
			var after = Task.FromTaskRecord(JobsDocumentTests.Stored(before));
			Assert.True(after.ValueBag.HasErrors);
			Assert.Equal("Invalid number.", after.GetField("reading").ErrorMessage);
			Assert.Equal("12x", after.GetField("reading").UserInput);
		}

		[Fact]
		public void ResultXmlHasEachEditableValue()
		{
			// Version and timestamp are fixed so the attributes are predictable.
			var xml = XElement.Parse(Filled().ValueBag.AsXml("2.4.0", new DateTime(2025, 1, 15, 10, 0, 0, DateTimeKind.Utc)));
			string Value(string id) => (string)xml.Elements("value").Single(e => (string)e.Attribute("id") == id);
			Assert.Equal("2.4.0", (string)xml.Attribute("app_version"));
			// 39.7817 is written with six decimals as "39.781700".
			Assert.Equal("39.781700", (string)xml.Attribute("latitude"));
			Assert.Equal("WO-1", Value("ref"));
			Assert.Equal("1", Value("done"));
			// The input "2:15" comes back with seconds, as "2:15:00".
			Assert.Equal("2:15:00", Value("worktime"));
			Assert.Equal("1234.5", Value("reading"));
			Assert.Equal("02/03/2025", Value("visitdate"));
			Assert.Equal("13:30", Value("arrival"));
			Assert.Equal("02/03/2025 16:05", Value("nextvisit"));
			Assert.Equal("globex", Value("brand"));
			// Parts gives one value element per item, and their values come from the Visit
			// fixture, not Filled.
			Assert.Equal(new[] { "filter", "gasket" }, xml.Elements("value").Where(e => (string)e.Attribute("id") == "parts").Select(e => e.Value));
			Assert.Equal("", Value("photo"));
			Assert.DoesNotContain(xml.Elements("value"), e => (string)e.Attribute("id") == "customer" || (string)e.Attribute("id") == "manual");
		}
	}
}
