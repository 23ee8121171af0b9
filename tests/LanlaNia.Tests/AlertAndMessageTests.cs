/*
 * Checks three parts of the client: alerts read from a jobs document, notification wording, and
 * error reports. An alert must keep the same markup after a round trip through its stored record,
 * with each placeholder filled or dropped according to its type. The notification text must follow
 * the counts of new tasks and alerts. The error XML must carry the exception chain, its data and
 * the custom values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using LanlaNia.MobileApp;
using Xunit;

namespace LanlaNia.Tests
{
	public class AlertAndMessageTests
	{
		[Fact]
		public void AlertMarkupFillsPlaceholders()
		{
			// The example alert is turned into its stored record and back, and the markup must not
			// change; in the expected text, punctuation in values and plain text is escaped with a
			// backslash, but the mailto link target keeps its @ as it is.
			var alert = JobsDocumentTests.Read().Alerts.Single();
			var stored = alert.ToAlertRecord();
			stored.Id = 3;
			var markup = Alert.FromAlertRecord(stored).GetMarkupString();
			Assert.Equal(alert.GetMarkupString(), markup);
			Assert.StartsWith("**Overdue:** ACME Ltd\\. ([\\+1 555 0100](tel:\\+1 555 0100), [ops\\@acme\\.example](mailto:ops@acme.example))", markup);
			Assert.Contains("see [order 1234](https://portal.acme.example/orders/1234)", markup);
			Assert.Contains("Files: invoice\\-1234\\.pdf, meter\\.jpg.", markup);
			// No repl name and no %…% token may be left once the placeholders are filled.
			Assert.DoesNotContain("[Customer]", markup);
			Assert.DoesNotContain("%Email%", markup);
			Assert.Equal(AlertState.Inbox, alert.State);
			Assert.Equal(2, alert.Buttons.Count);
		}

		[Fact]
		public void UnknownPlaceholderTypeIsLeftOut()
		{
			var alert = TaskList.ReadFromApi("<jobs><alert guid=\"3eafae6d7f31427bcd405f6e7d8c9ba4\" created=\"2025-01-15T09:15:00Z\"><task><alert>"
				+ "<repl name=\"[X]\" type=\"hologram\">x</repl><repl name=\"[Y]\" type=\"text\">y</repl><body>[X] [Y] [Z] [open</body></alert></task></alert></jobs>").Alerts.Single();
			// This alert reads as Sent, while the example alert in the test above reads as Inbox.
			Assert.Equal(AlertState.Sent, alert.State);
			var stored = alert.ToAlertRecord();
			stored.Id = 1;
			var back = Alert.FromAlertRecord(stored);
			// A repl of an unknown type, here "hologram", comes back with a null value.
			Assert.Null(back.Values["[X]"]);
			// The trace for the body "[X] [Y] [Z] [open": [X] becomes empty and leaves its
			// following space, [Y] becomes "y", [Z] has no repl and stays, and the unclosed
			// "[open" stays as written.
			Assert.Equal(" y [Z] [open", back.GetMarkupString());
		}

		[Theory]
		[InlineData(0, 0, null)]
		[InlineData(1, 0, "A new task has arrived.")]
		[InlineData(3, 0, "3 new tasks have arrived.")]
		[InlineData(0, 1, "A new alert has arrived.")]
		[InlineData(0, 4, "4 new alerts have arrived.")]
		[InlineData(1, 1, "A new task and a new alert have arrived.")]
		[InlineData(1, 4, "A new task and 4 new alerts have arrived.")]
		[InlineData(3, 1, "3 new tasks and a new alert have arrived.")]
		[InlineData(3, 4, "3 new tasks and 4 new alerts have arrived.")]
		public void NotificationTextForCounts(int tasks, int alerts, string text)
		{
			// Zero tasks and zero alerts give null, a count of one reads "A new", and when both
			// kinds are present they are joined by "and" with a plural verb.
			Assert.Equal(text, LanlaNia.MobileApp.AppContext.GetNotificationText(Tuple.Create(tasks, alerts)));
		}

		[Fact]
		public void ErrorXmlCarriesExceptionDataAndCustomValues()
		{
			var inner = new InvalidOperationException("inner");
			inner.Data["job"] = 42;
			Exception e;
			try { throw new ApplicationException("outer", inner); } catch (Exception ex) { e = ex; }
			// A custom value of null must be written as "(null)"; the last line of the test shows
			// that fatal true adds the fatal attribute and false leaves it out.
			var xml = XElement.Parse(Error.PublishErrorToXml(true, e, new KeyValuePair<string, object>("domain", "www.taskserver.example"), new KeyValuePair<string, object>("none", null)));
			Assert.NotNull(xml.Attribute("fatal"));
			var exception = xml.Element("exception");
			Assert.Equal("System.ApplicationException", (string)exception.Element("type"));
			Assert.Equal("outer", (string)exception.Element("message"));
			// The inner exception follows " --->" and a newline in the stack text, and the entry
			// 42 that the test put in the inner exception's Data shows up in the data element.
			Assert.Contains(" --->\nSystem.InvalidOperationException: inner", exception.Element("stringdata").Value);
			Assert.Equal("42", (string)exception.Element("data"));
			Assert.Equal(new[] { "www.taskserver.example", "(null)" }, xml.Elements("custom").Select(c => c.Value));
			Assert.Null(XElement.Parse(Error.PublishErrorToXml(false, new Exception("x"))).Attribute("fatal"));
			// Without a debug log or a database the error is dropped, not thrown.
			LanlaNia.MobileApp.AppContext.LogError(e);
		}
	}
}
