// Host of the Android stand-in (no Android SDK here): device state, UI loop, activity stack, resources; driven by the device program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.OS;

namespace Android.Stubs
{
	public static partial class DeviceHost
	{
		static string storage, appBase;
		static Assembly appAssembly;
		// Also the app's home: MyDocuments (Personal) is StoragePath/files and LocalApplicationData files/.local/share, as on Android.
		public static string StoragePath
		{
			get { if (storage == null) StoragePath = Path.Combine(Path.GetTempPath(), "android-device"); return storage; }
			set
			{
				storage = Path.GetFullPath(value);
				var files = Path.Combine(storage, "files");
				var config = Path.Combine(files, ".config");
				var data = Path.Combine(files, ".local", "share");
				Directory.CreateDirectory(config);
				Directory.CreateDirectory(data);
				File.WriteAllText(Path.Combine(config, "user-dirs.dirs"), "XDG_DOCUMENTS_DIR=\"" + files + "\"\n");
				Environment.SetEnvironmentVariable("HOME", files);
				Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
				Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
			}
		}
		public static string AppBase { get { return appBase ?? System.AppContext.BaseDirectory; } set { appBase = value; } }
		public static Assembly AppAssembly
		{
			get
			{
				if (appAssembly == null)
					appAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => ResourceClassOf(a) != null)
						?? Assembly.GetEntryAssembly()?.GetReferencedAssemblies().Select(n => { try { return Assembly.Load(n); } catch { return null; } }).FirstOrDefault(a => ResourceClassOf(a) != null)
						?? Directory.GetFiles(System.AppContext.BaseDirectory, "*.dll").Select(f => { try { return Assembly.LoadFrom(f); } catch { return null; } }).FirstOrDefault(a => ResourceClassOf(a) != null);
				return appAssembly;
			}
			set { appAssembly = value; resourceClass = null; }
		}

		// Resources: ids <-> names through the app's Resource class and the stand-in's Android.Resource.
		static Type resourceClass;
		static Type ResourceClassOf(Assembly a)
		{
			if (a == null || a.IsDynamic || a == typeof(DeviceHost).Assembly) return null;
			try { return a.GetTypes().FirstOrDefault(t => t.Name == "Resource" && t.Namespace == a.GetName().Name && !t.IsNested); } catch { return null; }
		}
		static IEnumerable<Type> KindClasses(string kind)
		{
			if (resourceClass == null) resourceClass = ResourceClassOf(AppAssembly);
			foreach (var root in new[] { resourceClass, typeof(Android.Resource) })
			{
				var t = root?.GetNestedType(kind, BindingFlags.Public | BindingFlags.NonPublic);
				if (t != null) yield return t;
			}
		}
		public static int IdOf(string kind, string name)
		{
			foreach (var t in KindClasses(kind))
			{
				var f = t.GetField(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
				if (f != null && f.FieldType == typeof(int)) return (int)f.GetValue(null);
			}
			// "@android:layout/simple_list_item_1" -> SimpleListItem1
			var n = name.Replace("_", "").Replace(".", "");
			foreach (var t in KindClasses(kind))
				foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.Static))
					if (f.FieldType == typeof(int) && string.Equals(f.Name.Replace("_", ""), n, StringComparison.OrdinalIgnoreCase)) return (int)f.GetValue(null);
			return 0;
		}
		public static string NameOf(string kind, int id)
		{
			foreach (var t in KindClasses(kind))
				foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.Static))
					if (f.FieldType == typeof(int) && (int)f.GetValue(null) == id) return f.Name;
			return null;
		}
		public static string ResourceFile(string folder, string name)
		{
			// Only the unqualified folder is searched and only .xml files match, so variants such
			// as layout-land are never chosen here, unlike Android, which picks them by device
			// configuration.
			var dir = Path.Combine(AppBase, "Resources", folder);
			if (!Directory.Exists(dir)) return null;
			return Directory.GetFiles(dir).FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase) && f.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));
		}
		static Dictionary<string, string> strings;
		public static string GetString(string name)
		{
			if (strings == null)
			{
				var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				// Only the unqualified Resources/values folder is read, so localized folders such
				// as values-de never supply a string here, whereas Android picks the folder that
				// matches the device locale.
				var dir = Path.Combine(AppBase, "Resources", "values");
				if (Directory.Exists(dir))
					foreach (var f in Directory.GetFiles(dir, "*.xml"))
						foreach (var e in XDocument.Load(f).Root.Elements("string"))
							d[(string)e.Attribute("name")] = e.Value.Replace("\\'", "'").Replace("\\\"", "\"").Replace("\\n", "\n");
				strings = d;
			}
			string s;
			return strings.TryGetValue(name, out s) ? s : null;
		}

		// UI loop: one thread, a queue of (due time, action), a SynchronizationContext posting to it.
		class Item { public Action A; public long Due; public long Seq; }
		static readonly object gate = new object();
		static readonly List<Item> queue = new List<Item>();
		static long seq;
		static int background, operations;
		static long lastActivity;
		static Thread uiThread;
		static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
		public static long Now { get { return clock.ElapsedMilliseconds; } }
		public static bool IsUiThread { get { return Thread.CurrentThread == uiThread; } }
		public static SynchronizationContext UiContext { get; } = new LoopContext();

		class LoopContext : SynchronizationContext
		{
			public override void Post(SendOrPostCallback d, object state) { DeviceHost.Post(() => d(state)); }
			public override void Send(SendOrPostCallback d, object state)
			{
				if (IsUiThread) { d(state); return; }
				var done = new ManualResetEventSlim();
				Exception error = null;
				DeviceHost.Post(() => { try { d(state); } catch (Exception e) { error = e; } finally { done.Set(); } });
				done.Wait();
				if (error != null) throw error;
			}
			public override void OperationStarted() { Interlocked.Increment(ref operations); Touch(); }
			public override void OperationCompleted() { Interlocked.Decrement(ref operations); Touch(); }
			public override SynchronizationContext CreateCopy() { return this; }
		}
		static void Touch() { Interlocked.Exchange(ref lastActivity, Now); }

		public static void Start()
		{
			uiThread = Thread.CurrentThread;
			SynchronizationContext.SetSynchronizationContext(UiContext);
		}
		public static void Post(Action a) { PostDelayed(a, 0); }
		public static void PostDelayed(Action a, long ms)
		{
			if (a == null) return;
			lock (gate)
			{
				queue.Add(new Item { A = a, Due = Now + Math.Max(0, ms), Seq = seq++ });
				Monitor.PulseAll(gate);
			}
			Touch();
		}
		public static void RemoveCallbacks(Action a)
		{
			lock (gate) queue.RemoveAll(i => Equals(i.A, a));
		}
		public static void RunBackground(Action a)
		{
			Interlocked.Increment(ref background);
			Touch();
			ThreadPool.QueueUserWorkItem(_ =>
			{
				try { a(); }
				catch (Exception e) { if (UnhandledException != null) UnhandledException(e); else Android.Util.Log.Error("AndroidRuntime", "FATAL EXCEPTION in background work: " + e); }
				finally { Interlocked.Decrement(ref background); Touch(); lock (gate) Monitor.PulseAll(gate); }
			});
		}
		// Work in flight off the UI loop that is not a thread of its own (an HTTP request): the device is not idle until it ends.
		internal static void BackgroundStarted() { Interlocked.Increment(ref background); Touch(); }
		internal static void BackgroundEnded() { Interlocked.Decrement(ref background); Touch(); lock (gate) Monitor.PulseAll(gate); }
		public static event Action<Exception> UnhandledException;

		static Item TakeDue()
		{
			lock (gate)
			{
				Item best = null;
				var now = Now;
				foreach (var i in queue)
					if (i.Due <= now && (best == null || i.Due < best.Due || (i.Due == best.Due && i.Seq < best.Seq))) best = i;
				if (best != null) queue.Remove(best);
				return best;
			}
		}
		static void RunItem(Item i)
		{
			try { i.A(); }
			catch (Exception e) { if (UnhandledException == null) throw; UnhandledException(e); }
			Touch();
		}
		public static bool RunPending()
		{
			if (uiThread == null) Start();
			var any = false;
			Item i;
			while ((i = TakeDue()) != null) { RunItem(i); any = true; }
			return any;
		}
		// Async void methods started on the UI loop and not yet finished (awaiting I/O, or a user answer).
		public static int PendingOperations { get { return Volatile.Read(ref operations); } }
		public static bool IsIdle
		{
			get
			{
				lock (gate)
					return !queue.Any(i => i.Due <= Now) && Volatile.Read(ref background) == 0 && Volatile.Read(ref operations) == 0;
			}
		}
		// Idle: no due UI work, no background work, and quiet for QuietMs; an unfinished async void method
		// (operation) is waited for until nothing at all has happened for OperationQuietMs.
		public static int QuietMs = 60, OperationQuietMs = 2000;
		public static bool RunUntilIdle(int timeoutMs = 30000)
		{
			var end = Now + timeoutMs;
			while (Now < end)
			{
				if (IsUiThread || uiThread == null) RunPending();
				var quiet = Now - Interlocked.Read(ref lastActivity);
				bool due;
				lock (gate) due = queue.Any(i => i.Due <= Now);
				if (!due && Volatile.Read(ref background) == 0 && quiet >= (Volatile.Read(ref operations) == 0 ? QuietMs : OperationQuietMs)) return true;
				lock (gate) Monitor.Wait(gate, 10);
			}
			return false;
		}
		public static void RunFor(int ms)
		{
			var end = Now + ms;
			while (Now < end)
			{
				RunPending();
				lock (gate) Monitor.Wait(gate, 10);
			}
		}
		public static void Loop(CancellationToken stop)
		{
			Start();
			while (!stop.IsCancellationRequested)
			{
				RunPending();
				lock (gate) Monitor.Wait(gate, 10);
			}
		}

		// Activities: started and not destroyed, top = last.
		public static List<Activity> Activities { get; } = new List<Activity>();
		public static Activity TopActivity { get { return Activities.Count > 0 ? Activities[Activities.Count - 1] : null; } }
		public static void StartActivity(Context from, Intent intent, int requestCode = -1)
		{
			var type = ActivityStack.Resolve(intent);
			Post(() => ActivityStack.Launch(from, intent, type, requestCode));
		}
		public static void Finish(Activity a) { Post(() => ActivityStack.Destroy(a, true)); }

		// Windows above the activity, and what the device shows.
		public static List<Dialog> Dialogs { get; } = new List<Dialog>();
		public static List<string> Toasts { get; } = new List<string>();
		public static List<Notification> Notifications { get; } = new List<Notification>();

		// Device inputs.
		static bool online = true;
		public static bool Online
		{
			get { return online; }
			set { if (online == value) return; online = value; OnlineChanged?.Invoke(); }
		}
		public static event Action OnlineChanged;
		public static void SetLocation(double lat, double lon, float accuracy)
		{
			Android.Locations.LocationManager.Deliver(lat, lon, accuracy);
		}
		// Permissions the device denies (by name, e.g. "android.permission.CAMERA"); everything else is granted.
		public static HashSet<string> DeniedPermissions { get; } = new HashSet<string>();
		// Push: deliver a message (data; false when the app is not registered for push) or a new token to Plugin.FirebasePushNotification.
		public static bool Push(IDictionary<string, object> data) { return Plugin.FirebasePushNotification.FirebasePushNotificationManager.Deliver(data); }
		public static void PushToken(string token) { Plugin.FirebasePushNotification.FirebasePushNotificationManager.DeliverToken(token); }
		// Picker (Plugin.Media camera, file pickers): the open request ("photo", "file <mime>") waiting for an existing file, answered by Pick.
		public static Action<string> PendingPick;
		public static string PendingPickKind;
		public static bool Pick(string path)
		{
			var p = PendingPick;
			if (p == null || !File.Exists(path)) return false;
			path = Path.GetFullPath(path);
			PendingPick = null; PendingPickKind = null;
			Post(() => p(path));
			return true;
		}
	}
}
