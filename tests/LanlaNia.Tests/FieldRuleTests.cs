/*
 * Exercises parsing, validation and display of single fields of the sample visit task, mostly with
 * en-US and UTC so the results don't depend on the host. SetValue returns false and fills
 * ErrorMessage on bad input, while GetStringValue and GetEditStringValue render the stored value
 * back. Further tests cover time zones east of UTC, a select that depends on another, negative
 * precision and required-field checks.
 */
using System;
using System.Globalization;
using LanlaNia.MobileApp;
using Xunit;

namespace LanlaNia.Tests
{
	public class FieldRuleTests
	{
		/// <summary>
		/// A fixed culture keeps expected strings such as "$7.00" and "1,234.57 kWh" stable
		/// whatever the host's locale.
		/// </summary>
		static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("en-US");

		[Theory]
		[InlineData("ref", "WO-1", "WO-1")]
		[InlineData("phone", "+1 555 0199", "+1 555 0199")]
		[InlineData("email", "a@b.example", "a@b.example")]
		[InlineData("site", "example.com/x", "http://example.com/x")]
		[InlineData("done", "1", null)]
		[InlineData("worktime", "2:15", "2:15")]
		[InlineData("reading", "1234.567", "1,234.57 kWh")]
		[InlineData("price", "7", "$7.00")]
		[InlineData("visitdate", "02/03/2025", "Monday, February 3, 2025")]
		[InlineData("arrival", "13:30", "1:30\u202fPM")]
		[InlineData("nextvisit", "02/03/2025 16:05", "Monday, February 3, 2025 4:05\u202fPM")]
		[InlineData("brand", "globex", "Globex")]
		[InlineData("serial", "SN123456", "SN123456")]
		public void ParsesAndDisplays(string id, string input, string display)
		{
			var field = JobsDocumentTests.Visit().GetField(id);
			// The error message is the assertion's text, so a failed parse reports why it failed.
			Assert.True(field.SetValue(input, Culture, TimeZoneInfo.Utc), field.ErrorMessage);
			Assert.Null(field.ErrorMessage);
			Assert.Equal(display, field.GetStringValue(Culture, TimeZoneInfo.Utc));
		}

		/// <summary>
		/// A rejected value leaves its message in ErrorMessage and keeps the raw text in UserInput,
		/// so what the user typed is not lost.
		/// </summary>
		[Theory]
		[InlineData("ref", "123456789012345678901", "The text is longer than 20 characters.")]
		[InlineData("site", "http://a b", "Invalid web address.")]
		[InlineData("worktime", "abc", "Invalid duration.")]
		[InlineData("reading", "12x", "Invalid number.")]
		[InlineData("visitdate", "31/31/2025", "Invalid date.")]
		[InlineData("arrival", "25:99", "Invalid time.")]
		[InlineData("nextvisit", "tomorrow", "Invalid time.")]
		[InlineData("payment", "", "This field is required.")]
		[InlineData("serial", "XX", "Serial numbers look like SN123456")]
		public void RejectsWithMessage(string id, string input, string message)
		{
			var field = JobsDocumentTests.Visit().GetField(id);
			Assert.False(field.SetValue(input, Culture, TimeZoneInfo.Utc));
			Assert.Equal(message, field.ErrorMessage);
			Assert.Equal(input, field.UserInput);
		}

		[Fact]
		public void TimeEastOfUtcKeepsItsClock()
		{
			// On Unix-like systems .NET reads TZ to pick the local zone. ClearCachedData makes
			// TimeZoneInfo.Local reload it, and the finally restores both the variable and the
			// cache.
			var tz = Environment.GetEnvironmentVariable("TZ");
			Environment.SetEnvironmentVariable("TZ", "Europe/Moscow");
			TimeZoneInfo.ClearCachedData();
			try
			{
				var field = JobsDocumentTests.Visit().GetField("arrival");
				// Moscow is UTC+3, so 01:30 local falls at 22:30 on the previous day in UTC, yet
				// the edit string must give back 01:30.
				Assert.True(field.SetValue("01:30", CultureInfo.InvariantCulture, TimeZoneInfo.Local));
				Assert.Equal("01:30", field.GetEditStringValue(CultureInfo.InvariantCulture, TimeZoneInfo.Local));
				// A date-time typed in another zone than the device's is read in that zone.
				var next = JobsDocumentTests.Visit().GetField("nextvisit");
				Assert.True(next.SetValue("02/03/2025 16:05", CultureInfo.InvariantCulture, TimeZoneInfo.Utc));
				Assert.Equal("02/03/2025 16:05", next.GetEditStringValue(CultureInfo.InvariantCulture, TimeZoneInfo.Utc));
			}
			finally
			{
				Environment.SetEnvironmentVariable("TZ", tz);
				TimeZoneInfo.ClearCachedData();
			}
		}

		[Fact]
		public void DependentSelectFollowsItsMaster()
		{
			// The dependent select is checked on a task rebuilt from its stored record, so the
			// link between the two fields has to survive that round trip.
			var task = Task.FromTaskRecord(JobsDocumentTests.Stored(JobsDocumentTests.Visit()));
			var model = (SelectField)task.GetField("model");
			Assert.True(model.SetValue("a100", Culture, TimeZoneInfo.Utc));
			// Choosing a new brand clears the earlier model "a100" and narrows the model's runtime
			// options to an empty choice plus the options matching that brand.
			Assert.True(task.GetField("brand").SetValue("globex", Culture, TimeZoneInfo.Utc));
			Assert.Null(model.Value);
			Assert.Equal(new[] { "", "g7" }, Array.ConvertAll(model.GetRuntimeOptions(), o => o.Value));
			// Options with a match list in a field without one are all offered.
			var free = (SelectField)JobsDocumentTests.Form("<field type=\"select\" id=\"s\" label=\"S\"><option value=\"a\" match1=\"x\">A</option></field>").GetField("s");
			Assert.Equal(new[] { "", "a" }, Array.ConvertAll(free.GetRuntimeOptions(), o => o.Value));
		}

		[Fact]
		public void NegativePrecisionKeepsUpToSixDecimals()
		{
			// With precision -1 the content 2.5 is read as the initial value, and 1.23456789
			// displays as 1.234568, rounded at the sixth decimal.
			var field = JobsDocumentTests.Form("<field type=\"number\" id=\"n\" label=\"N\" precision=\"-1\">2.5</field>").GetField("n");
			Assert.Equal(2.5m, field.Value);
			Assert.True(field.SetValue("1.23456789", Culture, TimeZoneInfo.Utc));
			Assert.Equal("1.234568", field.GetStringValue(Culture, TimeZoneInfo.Utc));
		}

		[Fact]
		public void RequiredFieldsAreVerified()
		{
			var task = JobsDocumentTests.Visit();
			// VerifyFields is expected to return true while it marks the empty required fields
			// with their message. "payment" gets no message here, though an empty SetValue on it
			// is rejected in RejectsWithMessage.
			Assert.True(task.VerifyFields());
			Assert.Equal("This field is required.", task.GetField("ref").ErrorMessage);
			Assert.Equal("This field is required.", task.GetField("customer_sig").ErrorMessage);
			Assert.Null(task.GetField("payment").ErrorMessage);
		}
	}
}
