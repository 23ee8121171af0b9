/*
 * Turns an exception into an XML string for error reporting. PublishErrorToXml writes an error
 * element, marked fatal when asked, holding the exception's type, message and full text. It then
 * adds the Data entries of that exception and each inner one, followed by any custom pairs from
 * the caller. Transform and WriteCollection turn each dictionary into one keyed element per entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;

namespace LanlaNia.MobileApp
{
	public static class Error
	{
		public static string PublishErrorToXml(bool fatal, Exception e, params KeyValuePair<string, object>[] customData)
		{
			var sb = new StringBuilder();
			using (var writer = XmlWriter.Create(sb))
			{
				writer.WriteStartElement("error");

				if (fatal)
					writer.WriteAttributeString("fatal", "");

				writer.WriteStartElement("exception");
				writer.WriteElementString("type", e.GetType().FullName);
				writer.WriteElementString("message", e.Message);
				// Breaking the line after each arrow puts every nested exception of the chain on
				// its own line.
				writer.WriteElementString("stringdata", e.ToString().Replace(" ---> ", " --->\r\n"));

				// Data from every level of the InnerException chain is written as flat data
				// elements, with nothing to show which level it came from.
				for (var current = e; current != null; current = current.InnerException)
					WriteCollection(writer, "data", Transform(current.Data));

				writer.WriteEndElement();

				// Custom pairs go after the exception element but still inside error. Disposing
				// the writer closes error before the builder is read.
				WriteCollection(writer, "custom", customData);
			}

			return sb.ToString();
		}

		private static IEnumerable<KeyValuePair<string, object>> Transform(System.Collections.IDictionary collection)
		{
			if (collection == null || collection.Count == 0)
				return null;

			return collection.Cast<System.Collections.DictionaryEntry>().Select(entry => new KeyValuePair<string, object>(entry.Key.ToString(), entry.Value));
		}

		private static void WriteCollection(XmlWriter writer, string element, IEnumerable<KeyValuePair<string, object>> collection)
		{
			if (collection != null)
				foreach (var pair in collection)
				{
					writer.WriteStartElement(element);
					writer.WriteAttributeString("key", pair.Key);
					// Invariant culture keeps numbers the same on every device locale, so 1.5
					// never becomes "1,5". A null value is written as the text (null).
					writer.WriteString(pair.Value != null ? Convert.ToString(pair.Value, CultureInfo.InvariantCulture) : "(null)");
					writer.WriteEndElement();
				}
		}
	}
}
