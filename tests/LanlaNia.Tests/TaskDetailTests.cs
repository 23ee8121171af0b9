/*
 * Tests the task detail screens on the device, each against a server holding one extra task built
 * from field XML. The script types, taps, picks files and scans, and the tests then check the
 * screen dumps and the result document the server received for that job. Start adds the task, F
 * writes one field element, Send is the command pair that sends the open task and waits for it,
 * and Plain makes times comparable using ordinary spaces.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace LanlaNia.Tests
{
	// The task detail on the device: opening a task, its field cells, pickers, scanner, camera, signature pad, location and attachments.
	public class TaskDetailTests
	{
		/// <summary>
		/// The guid of the extra job, used both in its XML and to fetch its result with s.Result.
		/// </summary>
		const string Job = "aa000000000000000000000000000001";
		static readonly string[] Send = { "menu sendTaskActionButton", "wait" };

		// The server with one more task "Fields: edit" made of these fields.
		static async Task<Server> Start(string fields, string task = "")
		{
			var s = await Server.Start();
			// The task string is inserted straight into the task element, so it has to bring its
			// own leading space, as in " gps='1'". The label "Fields: edit" shows as title
			// "Fields" and subtitle "edit".
			s.Put("fields.xml", $"<job guid='{Job}'><task appid='1' appname='Field Service'{task}><form label='Fields: edit'>{fields}</form></task></job>");
			return s;
		}
		/// <summary>
		/// An empty content still gives an opening and a closing tag, not a self-closing element.
		/// </summary>
		static string F(string type, string id, string attrs = "", string content = "") => $"<field type='{type}' id='{id}' label='{id}' {attrs}>{content}</field>";
		// Times as "8:00 AM" (ICU puts a narrow no-break space before AM/PM).
		static string Plain(string screen) => screen.Replace('\u202f', ' ');

		[Fact]
		public async Task InboxOpensATaskReadOnlyWithLinksAndDuration()
		{
			using var s = await Start(F("text", "cu", "mode='readonly' color='#D32F2F'", "ACME") + F("tel", "tel", "mode='readonly'", "+1 555 0100")
				+ F("email", "mail", "mode='readonly'", "ops@acme.example") + F("url", "web", "mode='readonly' href='https://acme.example/o/1'", "Portal")
				+ F("multiline", "notes", "mode='readonly'", "<text>Done.</text><history>[2025-01-14T08:00:00 Office]\nFirst visit.\n</history>") + F("duration", "time", "format='hh:mm'", "1:30:00"));
			// Each link tap opens an external activity and "back" returns from it, and the final
			// back leads from the task to the inbox.
			var screen = Plain(await Phone.Fresh([.. s.Pair, "screen", "tap Fields", "screen", "tap +1 555 0100", "screen", "back", "tap ops@acme.example", "screen", "back", "tap Portal", "screen", "back", "back", "screen"]));
			Assert.Contains("row 1: Fields | edit | ", screen);
			// The notes row shows the history before the current text, with 2025-01-14T08:00:00
			// rendered as "1/14/2025 8:00 AM", and the duration "1:30:00" with format hh:mm shows
			// as "1:30".
			Assert.Contains("subtitle \"edit\"\n  - RecyclerView, 6 rows\n    row 1: cu |  ACME \n    row 2: tel | +1 555 0100\n    row 3: mail | ops@acme.example\n    row 4: web | Portal\n"
				+ "    row 5: notes | [1/14/2025 8:00 AM Office]\\nFirst visit.\\nDone.\n    row 6: time | 1:30\n", screen);
			foreach (var link in new[] { "DIAL tel:+1 555 0100", "SENDTO mailto:", "VIEW https://acme.example/o/1" })
				Assert.Contains("activity ExternalActivity\ntitle \"android.intent.action." + link + "\"", screen);
			Assert.StartsWith("> screen\nactivity MainActivity\ntitle \"Inbox\"", screen[screen.LastIndexOf("> screen")..]);
		}

		[Fact]
		public async Task TypedTextNumberAndCheckboxAreKeptAcrossRestartAndSent()
		{
			using var s = await Start(F("text", "ref", "length='5'") + F("tel", "tel") + F("email", "mail") + F("url", "web")
				+ F("multiline", "notes", "dataentry='large'", "<history>[2025-01-14T08:00:00 Office]\nFirst visit.\n</history>") + F("number", "num", "precision='2'") + F("checkbox", "done", "", "0"));
			var phone = new Phone();
			// Values are typed in one run, and the task is reopened and sent in a second run on
			// the same phone.
			await phone.Run([.. s.Pair, "tap Fields", "type row 1 AB-1234", "type row 2 555 0199", "type row 3 bob@example.org", "type row 4 example.org/x", "type row 5 Fixed it.", "type row 6 1234.567", "tap row 7 Switch", "back"]);
			var screen = Plain(await phone.Run(["tap Fields", "screen", .. Send]));
			Assert.Contains("row 4: web [- AppCompatEditText \"http://example.org/x\"]\n    row 5: notes | [1/14/2025 8:00 AM Office]\\nFirst visit.\\n [- AppCompatEditText \"Fixed it.\"]\n    row 6: num [editText AppCompatEditText \"1234.57\"]\n    row 7: done [- Switch \"\" checked]", screen);
			var result = s.Result(Job);
			foreach (var v in new[] { "ref\">AB-12<", "tel\">555 0199<", "mail\">bob@example.org<", "web\">http://example.org/x<", "notes\">Fixed it.<", "num\">1234.57<", "done\">1<" })
				Assert.Contains("<value id=\"" + v, result);
		}

		[Fact]
		public async Task PickedDateTimeAndDateTimeAreKeptAndSent()
		{
			using var s = await Start(F("date", "day") + F("time", "at") + F("datetime", "next"));
			var screen = Plain(await Phone.Fresh([.. s.Pair, "tap Fields", "tap row 1 AppCompatTextView", "screen", "type picker 2025-02-03", "tap Done", "tap row 2 AppCompatTextView", "type picker 14:05", "tap Done",
				"tap row 3 cell_data_datetime_date", "type picker 2025-03-04", "tap Done", "tap row 3 cell_data_datetime_time", "type picker 09:30", "tap Done", "back", "tap Fields", "screen", .. Send]));
			// The picker dialog offers Today, Clear and Done.
			Assert.Contains("dialog \"\"\n  button \"Today\"\n  button \"Clear\"\n  button \"Done\"", screen);
			Assert.Contains("row 1: day | Monday, February 3, 2025\n    row 2: at | 2:05 PM\n    row 3: next | 3/4/2025 | 9:30 AM", screen);
			// The date-time is sent in UTC: local 2025-03-04 09:30 is converted with the host's
			// zone and formatted MM/dd/yyyy HH:mm, while the date and the time fields are sent as
			// typed, as 02/03/2025 and 14:05.
			var utc = new DateTime(2025, 3, 4, 9, 30, 0, DateTimeKind.Local).ToUniversalTime().ToString("MM/dd/yyyy HH:mm", CultureInfo.InvariantCulture);
			Assert.Contains("<value id=\"day\">02/03/2025</value>\n  <value id=\"at\">14:05</value>\n  <value id=\"next\">" + utc + "</value>", s.Result(Job));
		}

		[Fact]
		public async Task OptionsAreChosenFilteredAndSearchedThenSent()
		{
			using var s = await Start(F("select", "brand", "", "<option value='acme'>ACME</option><option value='globex'>Globex</option>")
				+ F("select", "model", "match1='brand'", "<option value='a1' match1='acme'>A-1</option><option value='g7' match1='globex'>G-7</option>")
				+ F("radio", "pay", "selected='card'", "<option value='cash'>Cash</option><option value='card'>Card</option>")
				+ F("flags", "parts", "", string.Concat(Enumerable.Range(1, 9).Select(i => $"<option value='p{i}'>Part {i}</option>"))) + F("flags", "none"));
			// After Globex is picked, the model list holds only "(none)" and G-7. Searching "9"
			// narrows nine parts to Part 9, and after the search is cleared Part 2 is added, so
			// the field shows "Part 2, Part 9" and sends two value elements. Cash replaces the
			// preselected card, and the empty flags field is closed after a rotation.
			var screen = await Phone.Fresh([.. s.Pair, "tap Fields", "tap row 1 AppCompatTextView", "tap Globex", "tap row 2 AppCompatTextView", "screen", "tap G-7", "tap row 3 AppCompatTextView", "tap Cash",
				"tap row 4 AppCompatTextView", "type action_search 9", "screen", "tap Part 9", "type action_search", "tap Part 2", "menu action_done", "tap row 5 AppCompatTextView", "rotate", "menu action_done",
				"back", "tap Fields", "screen", .. Send]);
			Assert.Contains("title \"Select model\"\n  - RecyclerView, 2 rows\n    row 1:  [- AppCompatCheckedTextView \"(none)\" checked]\n    row 2:  [- AppCompatCheckedTextView \"G-7\" unchecked]", screen);
			Assert.Contains("title \"Select parts\"\n  - RecyclerView, 1 rows\n    row 1:  [- AppCompatCheckedTextView \"Part 9\" unchecked]", screen);
			Assert.Contains("row 4: parts | Part 2, Part 9", screen);
			Assert.Contains("<value id=\"brand\">globex</value>\n  <value id=\"model\">g7</value>\n  <value id=\"pay\">cash</value>\n  <value id=\"parts\">p2</value>\n  <value id=\"parts\">p9</value>", s.Result(Job));
		}

		[Fact]
		public async Task ScannedBarcodeIsCheckedAndATypedOneKeptAndSent()
		{
			// A scanned "SN12" fails the pattern and shows msg next to an editable box holding the
			// scan, while the typed SN654321 matches and is sent.
			using var s = await Start(F("barcode", "serial", "barcode='code128' pattern='^SN\\d{6}$' msg='Serial numbers look like SN123456'"));
			var screen = await Phone.Fresh([.. s.Pair, "tap Fields", "tap scanButton", "screen", "scan SN12", "screen", "type row 1 SN654321", "back", "tap Fields", .. Send]);
			Assert.Contains("scanner open", screen);
			Assert.Contains("row 1: serial | Serial numbers look like SN123456 [editText EditText \"SN12\"]", screen);
			Assert.Contains("<value id=\"serial\">SN654321</value>", s.Result(Job));
		}

		[Fact]
		public async Task PickedFilePhotoAndSignatureAreUploadedWithTheLocation()
		{
			// With gps='1' sending waits in LocationActivity until the "gps" command supplies 52.1
			// 4.3, which appears in the result with six decimals. Sizes 9 and 4 are the byte
			// counts of "boiler ok" and "jpeg", and the picked image is sent as photo.jpg with the
			// signature as a PNG.
			using var s = await Start(F("file", "doc") + F("image", "photo") + F("signature", "sig"), " gps='1'");
			File.WriteAllText(Path.Combine(s.Data, "note.txt"), "boiler ok");
			File.WriteAllText(Path.Combine(s.Data, "shot.jpg"), "jpeg");
			var screen = await Phone.Fresh([.. s.Pair, "tap Fields", "tap row 1 cell_data_file_open", "pick " + s.Data + "/note.txt", "wait", "tap row 2 cell_data_file_open", "pick " + s.Data + "/shot.jpg", "wait",
				"tap row 3 signButton", "sign", "menu action_done", "wait", "screen", "menu sendTaskActionButton", "screen", "gps 52.1 4.3 12", "wait", "screen"]);
			Assert.Contains("row 1: doc | note.txt [", screen);
			Assert.Contains("row 3: sig [buttonClear ImageButton]", screen);
			Assert.Contains("activity LocationActivity\ntitle \"LanlaNia\"\n  text_status TextView \"Acquiring location...\"", screen);
			var result = s.Result(Job);
			foreach (var v in new[] { "latitude=\"52.100000\" longitude=\"4.300000\"", "mimetype=\"text/plain\" size=\"9\">note.txt<", "mimetype=\"image/jpeg\" size=\"4\">photo.jpg<", "mimetype=\"image/png\"" })
				Assert.Contains(v, result);
			Assert.Equal("boiler ok", File.ReadAllText(Directory.GetFiles(Path.Combine(s.Data, "files"), "note.txt", SearchOption.AllDirectories).Single()));
			Assert.Single(Directory.GetFiles(Path.Combine(s.Data, "files"), "signature.png", SearchOption.AllDirectories));
		}

		[Fact]
		public async Task DownloadedAttachmentOpensInAViewerApp()
		{
			using var s = await Server.Start();
			var phone = new Phone();
			var screen = await phone.Run([.. s.Pair, "tap Service visit", "tap checklist.txt", "screen"]);
			// The attachment is cached under its guid with its original extension, and opening it
			// offers an app chooser for a file-provider content URI typed text/plain.
			Assert.Contains("activity ExternalActivity\ntitle \"Select App content://lanlania.mobileapp.droid.fileprovider/downloads/0a6e8c1f2b3d4e5f8a9b0c1d2e3f4a5b.txt (text/plain)\"", screen);
			Assert.Equal(File.ReadAllText(Path.Combine(s.Data, "files/0a6e8c1f2b3d4e5f8a9b0c1d2e3f4a5b/checklist.txt")), File.ReadAllText(Path.Combine(phone.Storage, "cache/DownloadedFiles/0a6e8c1f2b3d4e5f8a9b0c1d2e3f4a5b.txt")));
		}
	}
}
