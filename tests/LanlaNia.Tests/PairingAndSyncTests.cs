/*
 * Drives the app end to end through the Phone and Server harnesses. Each test starts a task
 * server, runs a script of device commands such as "tap", "type", "offline", "refresh" and "wait",
 * and then checks the "screen" dumps in the returned text together with the files that the server
 * and the device leave behind. Server.Pair is the command sequence that pairs the device, Put
 * gives the server a new document that later syncs pick up, and Devices reads the server's device
 * records.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace LanlaNia.Tests
{
	// Pairing, unpairing and the ways a sync starts, through the device and the task server.
	public class PairingAndSyncTests
	{
		/// <summary>
		/// The label "Read meter: 5 Elm St" shows in the inbox as "Read meter | 5 Elm St", split at
		/// the colon into title and subtitle.
		/// </summary>
		static string Job(string label) => "<job><task><form label=\"" + label + "\"><field type=\"text\" id=\"a\" label=\"A\"/></form></task></job>";
		static string Alert(string body) => "<alert><task><alert><body>" + body + "</body><button id=\"2\">OK</button></alert></task></alert>";
		/// <summary>
		/// Returns the text of each device record on the server, or an empty array when there is no
		/// devices folder, so a test can assert that no device is left.
		/// </summary>
		static string[] Devices(Server server) => Directory.Exists(Path.Combine(server.Data, "devices")) ? Directory.GetFiles(Path.Combine(server.Data, "devices")).Select(File.ReadAllText).ToArray() : [];

		[Fact]
		public async Task LoginPairsOnTheChosenSite()
		{
			using var server = await Server.Start(443);
			// The script fails once offline, once with a wrong password and then logs in with the
			// right one and picks the second of two sites. Each "screen" adds a dump to the
			// returned text, so the asserts below find both errors and the site dialog in one
			// string.
			var screen = await Phone.Fresh("offline", "tap loginButton", "type emailText ann@taskserver.example", "type passwordText wrong", "tap loginButton", "screen", "back", "online",
				"tap loginButton", "type emailText ann@taskserver.example", "type passwordText wrong", "tap loginButton", "screen",
				"type passwordText field-work", "tap loginButton", "screen", "tap tasks2.taskserver.example", "wait", "screen", "drawer");
			Assert.Contains("passwordLayout TextInputLayout hint \"Password\" error \"The e-mail address or password is incorrect.\"", screen);
			Assert.Contains("error \"No connection to the server. Check the network and try again.\"", screen);
			Assert.Contains("dialog \"Select a site\"\n  item 1: www.taskserver.example\n  item 2: tasks2.taskserver.example", screen);
			Assert.Contains("row 1: Service visit | 12 Main St, Springfield", screen);
			// The drawer of the second site is expected not to list the "Report a defect" entry
			// that appears after the usual pairing.
			Assert.DoesNotContain("Report a defect", screen);
			// Exactly one device record exists, and it carries the domain that was picked.
			Assert.Contains("domain=\"tasks2.taskserver.example\"", Devices(server).Single());
		}

		[Fact]
		public async Task PairingFailsOfflineRetryRegistersTheDeviceKey()
		{
			using var server = await Server.Start();
			var phone = new Phone();
			// The spread puts server.Pair after the "offline" command, so pairing starts without a
			// connection, fails and is retried once online.
			var screen = await phone.Run(["offline", .. server.Pair, "screen", "online", "tap retryButton", "wait", "screen"]);
			Assert.Contains("title \"Pairing\"\n  progressLabel TextView \"The device could not be paired.\"\n  retryButton Button \"Retry\"", screen);
			Assert.Contains("activity MainActivity\ntitle \"Inbox\"", screen);
			// Reads the private key that the app keeps in secure storage, derives its Ed25519
			// public key and expects it in lowercase hex in the server's device record, so the
			// device registered the key it keeps.
			var stored = JsonDocument.Parse(File.ReadAllText(Path.Combine(phone.Storage, "secure_storage.json"))).RootElement.GetProperty("SignaturePrivateKey").GetString();
			var key = new Rebex.Security.Cryptography.Ed25519();
			key.FromPrivateKey(Convert.FromBase64String(stored));
			Assert.Contains("key=\"" + Convert.ToHexStringLower(key.GetPublicKey()) + "\"", Devices(server).Single());
		}

		[Fact]
		public async Task UnpairForgetsTheDeviceAndOpensTheWizard()
		{
			using var server = await Server.Start();
			var phone = new Phone();
			var screen = await phone.Run([.. server.Pair, "drawer", "tap menu_unpair", "screen", "tap Unpair", "wait", "screen"]);
			Assert.Contains("dialog \"Unpair\"\n  message \"Unpair this device? Unsent tasks will be lost.\"", screen);
			Assert.Contains("activity UnpairActivity\ntitle \"Pair this device\"", screen);
			// Unpairing removes the server's device record, the local SQLite cache and the private
			// key entry.
			Assert.Empty(Devices(server));
			Assert.False(File.Exists(Path.Combine(phone.Storage, "files/cache.sqlite3")));
			Assert.DoesNotContain("SignaturePrivateKey", File.ReadAllText(Path.Combine(phone.Storage, "secure_storage.json")));
		}

		[Fact]
		public async Task PullToRefreshFetchesTasksAndAlerts()
		{
			using var server = await Server.Start();
			var phone = new Phone();
			await phone.Run(server.Pair);
			server.Put("meter.xml", Job("Read meter: 5 Elm St"));
			await phone.Run("refresh", "wait");
			var inbox = await phone.Run("screen");
			server.Put("gate.xml", Alert("Gate code changed:\n\n    4711"));
			// The alert board is opened, the connection dropped and restored, then refreshed. The
			// row shows the body's newlines escaped as "\n" and the indented "    4711" line
			// without its leading spaces.
			var alerts = await phone.Run("drawer", "tap menu_sticky_board", "offline", "online", "refresh", "wait", "screen");
			Assert.Contains("RecyclerView, 2 rows\n    row 1: Read meter | 5 Elm St", inbox);
			Assert.Contains("title \"Alerts\"\n  table RecyclerView, 2 rows\n    row 1: Gate code changed:\\n\\n4711\\n | ", alerts);
		}

		[Fact]
		public async Task WithdrawnTaskLeavesAndAForgottenDeviceIsUnpaired()
		{
			using var server = await Server.Start();
			var phone = new Phone();
			await phone.Run(server.Pair);
			// Deleting the job file withdraws the task, so the next refresh empties the inbox.
			// Deleting the device record makes the server forget the device, and the refresh after
			// that opens PairActivity and deletes the cache.
			File.Delete(Path.Combine(server.Data, "jobs/ann@taskserver.example/visit.xml"));
			await phone.Run("refresh", "wait");
			var inbox = await phone.Run("screen");
			File.Delete(Directory.GetFiles(Path.Combine(server.Data, "devices")).Single());
			var wizard = await phone.Run("refresh", "wait", "screen");
			Assert.Contains("RecyclerView, 0 rows", inbox);
			Assert.Contains("activity PairActivity", wizard);
			Assert.False(File.Exists(Path.Combine(phone.Storage, "files/cache.sqlite3")));
		}

		[Fact]
		public async Task StartSyncsWhenTheLastRefreshIsOld()
		{
			using var server = await Server.Start();
			var phone = new Phone();
			await phone.Run(server.Pair);
			// Batteries_V2.Init sets up the SQLite provider before the test opens the app's cache
			// database directly.
			SQLitePCL.Batteries_V2.Init();
			using (var db = new SQLite.SQLiteConnection(Path.Combine(phone.Storage, "files/cache.sqlite3")))
				db.Execute("update devices set lastRefresh = ?", DateTime.UtcNow.AddMinutes(-11));
			server.Put("meter.xml", Job("Read meter: 5 Elm St"));
			Assert.Contains("row 1: Read meter | 5 Elm St", await phone.Run("screen"));
		}

		[Fact]
		public async Task PeriodicSyncFetchesNewTasksAfterARestart()
		{
			using var server = await Server.Start();
			var phone = new Phone();
			await phone.Run(server.Pair);
			server.Put("meter.xml", Job("Read meter: 5 Elm St"));
			// The first dump shows one row. The "sync" command runs the periodic sync, after which
			// the second dump lists the new task first and a notification reports it.
			var screen = await phone.Run("screen", "sync", "wait", "screen", "notifications");
			Assert.Contains("RecyclerView, 1 rows", screen);
			Assert.Contains("RecyclerView, 2 rows\n    row 1: Read meter | 5 Elm St", screen);
			Assert.Contains("1: A new task has arrived.", screen);
		}

		[Fact]
		public async Task PushSyncsAndItsNotificationOpensTheAlerts()
		{
			using var server = await Server.Start();
			var phone = new Phone();
			// Pairing alone raises one notification for a task and an alert, with actions for both
			// boxes, and the new push token has to reach the server's device record.
			var paired = await phone.Run([.. server.Pair, "notifications", "token push-token-2"]);
			server.Put("gate.xml", Alert("Gate code changed"));
			// A content-available push starts a sync, and opening its notification lands on the
			// Alerts board.
			var screen = await phone.Run("push content-available=1", "wait", "notifications", "open-notification 1", "screen");
			Assert.Contains("1: A new task and a new alert have arrived. |  [Inbox] [Alerts]", paired);
			Assert.Contains("token=\"push-token-2\"", Devices(server).Single());
			Assert.Contains("1: A new alert has arrived.", screen);
			Assert.Contains("title \"Alerts\"\n  table RecyclerView, 2 rows\n    row 1: Gate code changed", screen);
		}

		[Fact]
		public async Task DrawerSwitchesBoxesAndCountsThem()
		{
			using var server = await Server.Start();
			var screen = await Phone.Fresh([.. server.Pair, "drawer", "tap menu_outbound", "screen", "drawer", "tap menu_sticky_board", "screen"]);
			// Empty boxes show no count, while Alerts and Inbox show 1 and the current box is
			// marked checked.
			Assert.Contains("menu_sticky_board \"Alerts\" (1)\n  menu_inbound \"Inbox\" (1) checked\n  menu_outbound \"Outbox\"\n", screen);
			Assert.Contains("title \"Outbox\"\n  RecyclerView RecyclerView, 0 rows", screen);
			Assert.Contains("title \"Alerts\"\n  table RecyclerView, 1 rows\n    row 1: Overdue: ACME Ltd.", screen);
		}

		[Fact]
		public async Task UpdateBannerOpensTheUpdate()
		{
			using var server = await Server.Start();
			// The trailing newline in updateURL.txt is not part of the URL the app opens.
			File.WriteAllText(Path.Combine(server.Data, "updateURL.txt"), "https://updates.taskserver.example/lanlania.apk\n");
			var screen = await Phone.Fresh([.. server.Pair, "screen", "tap Banner", "screen", "back", "drawer", "tap menu_sticky_board", "refresh", "wait", "tap alertBanner", "back", "screen"]);
			Assert.Contains("Banner TextView \"A new version of the app is available. Tap to update.\"", screen);
			Assert.Contains("activity ExternalActivity\ntitle \"android.intent.action.VIEW https://updates.taskserver.example/lanlania.apk\"", screen);
			// One tap on the alerts board's banner opens the update once, however often the state changed.
			Assert.StartsWith("> screen\nactivity MainActivity\ntitle \"Alerts\"", screen[screen.LastIndexOf("> screen")..]);
		}

		[Fact]
		public async Task FailedAlertAnswerIsLoggedAndUploaded()
		{
			using var server = await Server.Start();
			var phone = new Phone();
			await phone.Run(server.Pair);
			// With the alert's job file deleted on the server, answering the alert fails with
			// NotFound, and a non-fatal error report naming AppContext.SubmitAlerts is expected to
			// be uploaded.
			File.Delete(Path.Combine(server.Data, "jobs/ann@taskserver.example/overdue.xml"));
			await phone.Run("drawer", "tap menu_sticky_board", "tap row 1 AppCompatButton", "wait");
			var report = File.ReadAllText(Directory.GetFiles(Path.Combine(server.Data, "errors")).Single());
			Assert.Contains("fatal=\"0\" platform=\"Android\"", report);
			Assert.Contains("<message>Server responded with NotFound</message>", report);
			Assert.Contains("AppContext.SubmitAlerts", report);
		}

		[Fact]
		public async Task OfflineBannerAndSyncToasts()
		{
			using var server = await Server.Start();
			var screen = await Phone.Fresh([.. server.Pair, "screen", "offline", "screen", "online", "screen"]);
			// The output is split at the echoed "> offline" and "> online" commands, so each
			// assertion sees only its part: sync toasts from pairing, the offline banner, and no
			// banner once back online.
			var parts = screen.Split("> offline");
			Assert.Contains("toast \"Downloading...\"", parts[0]);
			Assert.Contains("toast \"Sending...\"", parts[0]);
			Assert.Contains("toast \"Last updated ", parts[0]);
			Assert.Contains("Banner TextView \"No Internet connection\"", parts[1].Split("> online")[0]);
			Assert.DoesNotContain("Banner", parts[1].Split("> online")[1]);
		}

		[Fact]
		public async Task DeniedCameraShowsTheRationaleAndSettings()
		{
			// Runs without pairing: a denied camera shows the rationale with a Settings button,
			// and once the camera is granted the scanner opens.
			var screen = await Phone.Fresh("deny camera", "tap scanQrButton", "screen", "tap Settings", "screen", "grant camera", "back", "tap scanQrButton", "screen");
			Assert.Contains("dialog \"Camera access\"\n  message \"The camera is needed to scan codes and take photos.\"\n  button \"Settings\"", screen);
			Assert.Contains("title \"android.settings.APPLICATION_DETAILS_SETTINGS package:lanlania.mobileapp.droid\"", screen);
			Assert.Contains("title \"Scan QR code\"", screen);
			Assert.Contains("scanner open", screen);
		}
	}
}
