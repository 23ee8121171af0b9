/*
 * Runs whole task flows on the device through the Phone and Server harnesses: sending with
 * validation, drafts across rotation and navigation, sticky templates, simple scan-and-send tasks,
 * alert answers, background attachment downloads and the device locale. Last cuts the combined
 * output down to its final screen dump, so an assertion can't match an earlier screen.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace LanlaNia.Tests
{
	// Through the device: sending, drafts, deleting, sticky and simple tasks, alerts, downloads, locale and navigation.
	public class TaskFlowTests
	{
		/// <summary>
		/// If the text holds no "&gt; screen", LastIndexOf gives -1 and the range throws.
		/// </summary>
		static string Last(string screen) => screen[screen.LastIndexOf("> screen")..];

		[Fact]
		public async Task SendShowsMissingFieldsThenUploadsResultAndPhoto()
		{
			using var server = await Server.Start();
			var photo = Path.Combine(server.Data, "p.png");
			// These bytes must reach the server unchanged: its stored photo.jpg is compared with
			// them byte for byte, and the result records a size of 70.
			File.WriteAllBytes(photo, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg=="));
			// The first send, with the required reference empty, shows the Errors dialog. After OK
			// the reference is typed, an option chosen and a picture picked, and the second send
			// lands the task in Sent items.
			var screen = await Phone.Fresh([.. server.Pair, "tap row 1", "menu sendTaskActionButton", "screen", "tap OK", "type row 2 WO-7",
				"tap row 6 (none)", "tap Fixed", "tap row 8 cell_data_file_open", "pick " + photo, "menu sendTaskActionButton", "wait", "drawer", "tap menu_incomplete", "screen"]);
			Assert.Contains("dialog \"Errors\"", screen);
			Assert.Contains("row 2: Work order reference * | This field is required.", screen);
			Assert.Contains("menu_incomplete \"Sent items\" (1)", screen);
			Assert.Contains("title \"Sent items\"\n  RecyclerView RecyclerView, 1 rows\n    row 1: Service visit", screen);
			var result = server.Result("8b1f2e3d4c5a46b7a8c9d0e1f2a3b4c5");
			Assert.Contains("<value id=\"ref\">WO-7</value>", result);
			Assert.Contains("<value id=\"result\">fixed</value>", result);
			Assert.Contains("mimetype=\"image/jpeg\" size=\"70\">photo.jpg</value>", result);
			Assert.Equal(File.ReadAllBytes(photo), File.ReadAllBytes(Directory.GetFiles(Path.Combine(server.Data, "files"), "photo.jpg", SearchOption.AllDirectories).Single()));
		}

		[Fact]
		public async Task DraftSurvivesRotationBackAndRestartNavigationKeepsTheDrawer()
		{
			using var server = await Server.Start();
			var phone = new Phone();
			// The typed value must survive a rotation, back and up, and it shows again when the
			// task is reopened.
			var screen = await phone.Run([.. server.Pair, "tap row 1", "type row 2 WO-7", "rotate", "screen", "back", "up", "screen"]);
			Assert.Contains("title \"Service visit\" subtitle \"12 Main St, Springfield\"\n  - RecyclerView, 8 rows\n    row 1: Customer | ACME Ltd.\n    row 2: Work order reference * [- AppCompatEditText \"WO-7\"]", screen);
			Assert.Contains("title \"Inbox\"\n  RecyclerView RecyclerView, 1 rows\n    row 1: Service visit", screen);
			Assert.Contains("  drawer navigation_view\n    menu_sticky_board \"Alerts\" (1)\n    menu_inbound \"Inbox\" (1) checked\n    menu_outbound \"Outbox\"\n    menu_incomplete \"Sent items\"\n", screen);
			Assert.Contains("row 2: Work order reference * [- AppCompatEditText \"WO-7\"]", await phone.Run("tap row 1", "screen"));
		}

		[Fact]
		public async Task StickyTemplateOpensAnEditableCopyThatSwipesAway()
		{
			using var server = await Server.Start();
			// A sticky template opens as an editable copy with a send action, back lists that copy
			// in the inbox as a second row, and swiping it left leaves one row.
			var screen = await Phone.Fresh([.. server.Pair, "drawer", "tap Report a defect", "screen", "back", "screen", "swipe 1 left", "screen"]);
			Assert.Contains("title \"Report a defect\"\n  - RecyclerView, 3 rows\n    row 1: Site or address * [- AppCompatEditText \"\"]", screen);
			Assert.Contains("menu: sendTaskActionButton", screen);
			Assert.Contains("2 rows\n    row 1: Report a defect", screen);
			Assert.Contains("RecyclerView, 1 rows\n    row 1: Service visit", Last(screen));
		}

		[Fact]
		public async Task SimpleTaskSendsEachValidScanAndDeleteAllEmptiesSentItems()
		{
			using var server = await Server.Start();
			// The parcel job is sticky and has saveAndNew="1", and opening it is expected to go
			// straight to the scanner.
			server.Put("parcel.xml", "<job guid=\"2d9e9d5c6e20416abc3f4e5d6c7b8a93\" sticky=\"1\"><task appid=\"77\" appname=\"Warehouse\" saveAndNew=\"1\"><form label=\"Scan incoming parcel\">"
				+ "<field type=\"barcode\" id=\"parcel\" label=\"Parcel code\" mode=\"required\" barcode=\"ean13\" pattern=\"^\\d{13}$\" msg=\"Scan a 13-digit EAN code\"></field></form></task></job>");
			// A three-digit scan breaks the pattern and shows msg, while after OK a 13-digit scan
			// is sent on the next refresh. DeleteAll asks before it empties Sent items.
			var screen = await Phone.Fresh([.. server.Pair, "drawer", "tap Scan incoming parcel", "scan 123", "screen", "tap OK", "scan 4006381333931", "back",
				"drawer", "tap menu_outbound", "refresh", "wait", "drawer", "tap menu_incomplete", "screen", "menu DeleteAll", "screen", "tap OK", "screen"]);
			Assert.Contains("title \"Scan incoming parcel\" subtitle \"Parcel code\"\n  menu: itemToggleTorch\nscanner open\n", screen);
			Assert.Contains("message \"Scan a 13-digit EAN code\"", screen);
			Assert.Contains("<value id=\"parcel\">4006381333931</value>", server.Result("2d9e9d5c6e20416abc3f4e5d6c7b8a93"));
			Assert.Contains("title \"Sent items\"\n  RecyclerView RecyclerView, 1 rows\n    row 1: Scan incoming parcel", screen);
			Assert.Contains("message \"Delete all sent items?\"", screen);
			Assert.Contains("RecyclerView, 0 rows", Last(screen));
		}

		[Fact]
		public async Task AlertListsTheMessageAndAButtonAsksBeforeItIsSent()
		{
			using var server = await Server.Start();
			// The first Decline is cancelled, the second is confirmed with OK, and the row then
			// shows the chosen answer while the server's result records button="3".
			var screen = await Phone.Fresh([.. server.Pair, "drawer", "tap menu_sticky_board", "screen", "tap \uF00D Decline", "tap Cancel", "tap \uF00D Decline", "screen", "tap OK", "wait", "screen"]);
			Assert.Contains("title \"Alerts\"\n  table RecyclerView, 1 rows\n    row 1: Overdue: ACME Ltd. owes $1250.50, due Thursday, January 16, 2025. Visit today?\\n | ", screen);
			Assert.Contains("[- AppCompatButton \"\uF00C Accept\"] [- AppCompatButton \"\uF00D Decline\"]", screen);
			Assert.Contains("message \"Decline this visit?\"", screen);
			Assert.Matches("row 1: Overdue: .* \\| \uF00D Decline\n", Last(screen));
			Assert.Contains("button=\"3\"", server.Result("ad3b4a5f6e7c48d9a0e1f2a3b4c5d6e7"));
		}

		[Fact]
		public async Task AttachmentDownloadsInTheBackgroundAndSyncIsLoggedWithoutSimulatorAids()
		{
			using var server = await Server.Start();
			var phone = new Phone();
			// A "screen" is placed right after the first pairing command, where the scanner is
			// expected to be open with its torch toggle.
			var screen = await phone.Run([server.Pair[0], "screen", .. server.Pair[1..], "tap row 1", "screen"]);
			Assert.Contains("  menu: itemToggleTorch\nscanner open\n", screen);
			Assert.Contains("row 7: Checklist | checklist.txt", screen);
			Assert.Equal(File.ReadAllText(Path.Combine(server.Data, "files/0a6e8c1f2b3d4e5f8a9b0c1d2e3f4a5b/checklist.txt")),
				File.ReadAllText(Path.Combine(phone.Storage, "cache/DownloadedFiles/0a6e8c1f2b3d4e5f8a9b0c1d2e3f4a5b.txt")));
			// The device log has to carry the "DoSendReceive complete" line with its source file,
			// written without any simulator help.
			Assert.Matches(@"I/lanlania\.mobileapp\.droid: AppContext\.cs\(\d+\): DoSendReceive complete", File.ReadAllText(Path.Combine(phone.Storage, "logcat.txt")));
		}

		[Fact]
		public async Task DeviceLocaleSetsNumberAndDateFormats()
		{
			using var server = await Server.Start();
			var phone = new Phone();
			// The locale is set before pairing, so the reading shows a decimal comma and the visit
			// date a German long date.
			await phone.Run("locale de_DE");
			var screen = await phone.Run([.. server.Pair, "tap row 1", "screen"]);
			Assert.Contains("row 3: Meter reading |  kWh [editText AppCompatEditText \"12345,67\"]", screen);
			Assert.Contains("row 4: Visit date | Mittwoch, 15. Januar 2025", screen);
		}
	}
}
