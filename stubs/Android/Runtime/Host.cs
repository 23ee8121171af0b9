// Host side of the Android stand-in (no Android SDK here): manifest, activity stack, services, theme values, factories for the device program.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;

namespace Android.Stubs
{
	public static partial class DeviceHost
	{
		static IEnumerable<Type> AppTypes
		{
			get { try { return AppAssembly?.GetTypes() ?? new Type[0]; } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } }
		}
		public static Type FindAppType(string className)
		{
			return AppAssembly?.GetType(className) ?? AppTypes.FirstOrDefault(t => t.FullName == className || t.Name == className);
		}
		// The activity marked MainLauncher = true.
		public static Type LauncherActivity
		{
			get { return AppTypes.FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t) && t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true); }
		}

		// Starts the app as Android does: the Application (IntPtr, JniHandleOwnership) constructor, content providers, OnCreate, the launcher activity.
		public static Application Boot(bool launch = true)
		{
			if (uiThread == null) Start();
			Directory.CreateDirectory(StoragePath);
			// The phone's language and country ("de_DE", set by the device), kept in its storage.
			var locale = Path.Combine(StoragePath, "locale");
			if (File.Exists(locale))
			{
				var l = File.ReadAllText(locale).Trim().Split('_');
				Java.Util.Locale.Default = new Java.Util.Locale(l[0], l.Length > 1 ? l[1] : "");
			}
			var appType = AppTypes.FirstOrDefault(t => typeof(Application).IsAssignableFrom(t) && t.GetCustomAttribute<ApplicationAttribute>() != null);
			var app = appType == null ? new Application() : (Application)Activator.CreateInstance(appType, IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
			foreach (var t in AppTypes.Where(t => typeof(ContentProvider).IsAssignableFrom(t) && !t.IsAbstract))
			{
				var attr = t.GetCustomAttribute<ContentProviderAttribute>();
				if (attr == null) continue;
				var p = (ContentProvider)Activator.CreateInstance(t);
				p.Context = app;
				p.OnCreate();
				foreach (var a in attr.Authorities) providers[AppManifest.Resolve(a)] = p;
			}
			app.OnCreate();
			if (launch && LauncherActivity != null)
				StartActivity(app, new Intent(app, LauncherActivity).SetAction(Intent.ActionMain).AddCategory(Intent.CategoryLauncher).AddFlags(ActivityFlags.NewTask));
			return app;
		}

		static readonly Dictionary<string, ContentProvider> providers = new Dictionary<string, ContentProvider>();
		internal static ContentProvider Provider(string authority) { ContentProvider p; return authority != null && providers.TryGetValue(authority, out p) ? p : null; }

		// Running services by class, created (attached, OnCreate) on first use.
		static readonly Dictionary<Type, Service> services = new Dictionary<Type, Service>();
		public static Service CreateService(Type type)
		{
			lock (services)
			{
				Service s;
				if (services.TryGetValue(type, out s)) return s;
				s = (Service)Activator.CreateInstance(type, true);
				s.HostAttach(Application.Context);
				services[type] = s;
				s.OnCreate();
				return s;
			}
		}
		internal static void StopService(Service s)
		{
			lock (services) { if (!services.Remove(s.GetType())) return; }
			s.OnDestroy();
		}
		// The app's sync adapter: the service whose intent filter names android.content.SyncAdapter, bound.
		public static AbstractThreadedSyncAdapter SyncAdapter()
		{
			const string action = "android.content.SyncAdapter";
			var type = AppTypes.FirstOrDefault(t => typeof(Service).IsAssignableFrom(t) && t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(action)));
			if (type == null) return null;
			return (CreateService(type).OnBind(new Intent(action)) as Android.OS.Binder)?.Owner as AbstractThreadedSyncAdapter;
		}
		// Runs the periodic syncs the app scheduled, now.
		public static void RunPeriodicSyncs() { ContentResolver.HostRunPeriodicSyncs(); }

		// The device's back key: the top dialog, else the top activity.
		public static void Back()
		{
			Post(() =>
			{
				Dialog d;
				lock (Dialogs) d = Dialogs.LastOrDefault();
				if (d != null) d.OnBackPressed(); else TopActivity?.OnBackPressed();
			});
		}
		// Taps notification n (its action a, or the notification itself when a < 0).
		public static void OpenNotification(int n, int a = -1)
		{
			Notification x;
			lock (Notifications) x = n >= 0 && n < Notifications.Count ? Notifications[n] : null;
			if (x != null) Post(() => x.HostOpen(a));
		}
		// Turns the device: activities without ConfigurationChanges = Orientation are recreated through their saved state.
		public static void Rotate()
		{
			Post(() =>
			{
				var a = TopActivity;
				// Only the top activity is recreated in this stub; Android also recreates the
				// activities below when they are shown again. An activity that declares
				// Orientation gets no callback here, whereas Android calls its
				// OnConfigurationChanged.
				if (a != null && (a.GetType().GetCustomAttribute<ActivityAttribute>()?.ConfigurationChanges & Android.Content.PM.ConfigChanges.Orientation) == 0) ActivityStack.Recreate(a);
			});
		}
	}

	// Another app's screen (viewer, chooser, file picker, dialer, settings) started by the app; the device answers a picker with Pick(path), back cancels.
	public class ExternalActivity : Activity
	{
		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			var target = Intent.Action == Intent.ActionChooser ? Intent.GetParcelableExtra(Intent.ExtraIntent) as Intent ?? Intent : Intent;
			Title = (Intent.GetStringExtra(Intent.ExtraTitle) ?? target.Action) + (target.Data != null ? " " + target.Data : "") + (target.Type != null ? " (" + target.Type + ")" : "");
			if (target.Action == Intent.ActionGetContent)
				DeviceHost.WaitForPick(this, "file " + (target.Type ?? "*/*"), path =>
				{
					SetResult(Result.Ok, new Intent().SetData(Android.Net.Uri.FromFile(new Java.IO.File(path))));
					Finish();
				});
		}
	}

	public static partial class DeviceHost
	{
		static Activity pickOwner;
		// Registers the picker waiting for the device's Pick(path); it is dropped when its activity goes.
		public static void WaitForPick(Activity owner, string kind, Action<string> answer)
		{
			pickOwner = owner;
			PendingPickKind = kind;
			PendingPick = answer;
		}
		internal static void DropPick(Activity owner)
		{
			if (pickOwner != owner) return;
			pickOwner = null; PendingPick = null; PendingPickKind = null;
		}
	}

	// The activity stack: launches, finishes, results, recreation, in Android's callback order.
	static class ActivityStack
	{
		static List<Activity> Stack { get { return DeviceHost.Activities; } }

		// The activity class an intent starts (another app's screen: ExternalActivity); throws as startActivity does when none.
		public static Type Resolve(Intent intent)
		{
			var type = intent.HostComponentType;
			if (type == null && intent.Component != null && intent.Component.PackageName == AppManifest.PackageName) type = DeviceHost.FindAppType(intent.Component.ClassName);
			if (type != null) return type;
			// An implicit intent is resolved only against the external actions listed here and
			// never against the app's own intent filters, so an app activity reached only through
			// its filter throws or opens ExternalActivity in this stub, whereas Android would
			// start that activity.
			if (intent.Component != null || intent.Action == null || !Android.Content.PM.PackageManager.HostExternalActions.Contains(intent.Action))
				throw new ActivityNotFoundException("No Activity found to handle " + intent);
			return typeof(ExternalActivity);
		}

		/// <summary>
		/// All activities share the one list in DeviceHost.Activities: NewTask alone and the
		/// SingleTask and SingleInstance launch modes change nothing here, whereas Android can
		/// start or reuse a separate task for them.
		/// </summary>
		public static void Launch(Context from, Intent intent, Type type, int requestCode)
		{
			var caller = from as Activity ?? (from as ContextWrapper)?.BaseContext as Activity;
			if (caller != null && (caller.IsFinishing || caller.IsDestroyed) && requestCode >= 0) caller = null;
			var attr = type.GetCustomAttribute<ActivityAttribute>();
			var top = DeviceHost.TopActivity;
			var flags = intent.Flags;
			if ((flags & ActivityFlags.ClearTask) != 0 && (flags & ActivityFlags.NewTask) != 0)
				foreach (var a in Stack.ToList()) Destroy(a, false);
			else if ((flags & ActivityFlags.ClearTop) != 0)
			{
				var existing = Stack.LastOrDefault(a => a.GetType() == type && !a.IsFinishing);
				if (existing != null)
				{
					foreach (var a in Stack.Skip(Stack.IndexOf(existing) + 1).Reverse().ToList()) Destroy(a, false);
					if ((flags & ActivityFlags.SingleTop) != 0 || attr?.LaunchMode == Android.Content.PM.LaunchMode.SingleTop) { NewIntent(existing, intent); return; }
					Destroy(existing, false);
				}
			}
			top = DeviceHost.TopActivity;
			if (top != null && top.GetType() == type && !top.IsFinishing && ((flags & ActivityFlags.SingleTop) != 0 || attr?.LaunchMode == Android.Content.PM.LaunchMode.SingleTop))
			{
				NewIntent(top, intent);
				return;
			}
			if (top != null && top.HostResumed) top.HostPause();
			var act = (Activity)Activator.CreateInstance(type);
			act.HostAttach(Application.Context, intent);
			if (requestCode >= 0 && caller != null) { act.HostCaller = caller; act.HostRequestCode = requestCode; }
			Stack.Add(act);
			Bring(act, null);
			if (top != null && !top.IsDestroyed) StopBelow(top);
		}

		static void Bring(Activity act, Bundle state)
		{
			act.HostCreate(state);
			if (act.IsFinishing) return;
			act.HostStart(false);
			act.HostPostCreate(state);
			act.HostResume();
			act.HostBuildMenu();
		}

		static void StopBelow(Activity a)
		{
			if (!a.HostStarted) return;
			a.HostStop();
			if (!a.IsFinishing) a.HostSavedState = a.HostSaveState();
			if (a.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true) Destroy(a, false);
		}

		static void NewIntent(Activity a, Intent intent)
		{
			var resumed = a.HostResumed;
			if (resumed) a.HostPause();
			a.Intent = intent;
			a.HostNewIntent(intent);
			if (a == DeviceHost.TopActivity) Resume(a);
		}

		static void Resume(Activity a)
		{
			if (a.IsFinishing || a.IsDestroyed || a.HostResumed) return;
			if (!a.HostStarted) a.HostStart(true);
			a.HostResume();
		}

		public static void Destroy(Activity a, bool deliverResult)
		{
			if (a.IsDestroyed || !Stack.Contains(a)) return;
			a.IsFinishing = true;
			var wasTop = a == DeviceHost.TopActivity;
			if (a.HostResumed) a.HostPause();
			Stack.Remove(a);
			DeviceHost.DropPick(a);
			var caller = a.HostCaller;
			if (caller != null && !caller.IsDestroyed && a.HostRequestCode >= 0)
			{
				int code = a.HostRequestCode; var result = a.HostResultCode; var data = a.HostResultData;
				caller.HostPendingResults.Add(() => caller.HostActivityResult(code, result, data));
			}
			var next = DeviceHost.TopActivity;
			if (wasTop && next != null) Resume(next);
			if (a.HostStarted) a.HostStop();
			lock (DeviceHost.Dialogs) foreach (var d in DeviceHost.Dialogs.Where(d => d.Context == a).ToList()) DeviceHost.Dialogs.Remove(d);
			a.HostDestroy();
		}

		public static void Recreate(Activity a)
		{
			if (a.IsDestroyed || !Stack.Contains(a)) return;
			var wasTop = a == DeviceHost.TopActivity;
			if (a.HostResumed) a.HostPause();
			if (a.HostStarted) a.HostStop();
			var state = a.HostSaveState();
			a.HostDestroy();
			var fresh = (Activity)Activator.CreateInstance(a.GetType());
			fresh.HostAttach(Application.Context, a.Intent);
			fresh.HostCaller = a.HostCaller; fresh.HostRequestCode = a.HostRequestCode;
			fresh.HostPendingResults.AddRange(a.HostPendingResults);
			Stack[Stack.IndexOf(a)] = fresh;
			foreach (var act in Stack.Where(x => x.HostCaller == a)) act.HostCaller = fresh;
			if (wasTop) Bring(fresh, state); else { fresh.HostCreate(state); fresh.HostSavedState = state; }
		}
	}

	// Builds stand-in objects of other parts by name (services and factories that must exist before their type is known).
	public static class HostFactory
	{
		public static object Create(string typeName, params object[] args)
		{
			var asm = typeof(HostFactory).Assembly;
			var type = asm.GetType(typeName);
			if (type == null) return null;
			if (type.IsAbstract || type.IsInterface)
				type = asm.GetTypes().Where(t => t.IsClass && !t.IsAbstract && type.IsAssignableFrom(t) && !t.IsNested)
					.OrderBy(t => t.Namespace == type.Namespace ? 0 : 1).FirstOrDefault()
					?? asm.GetTypes().FirstOrDefault(t => t.IsClass && !t.IsAbstract && type.IsAssignableFrom(t));
			if (type == null) return null;
			const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
			foreach (var c in type.GetConstructors(all).OrderByDescending(c => c.GetParameters().Length))
			{
				var ps = c.GetParameters();
				if (ps.Length <= args.Length && ps.Select((p, i) => args[i] == null || p.ParameterType.IsInstanceOfType(args[i])).All(b => b))
					return c.Invoke(args.Take(ps.Length).ToArray());
			}
			return null;
		}
	}

	// The manifest: AndroidManifest.xml under AppBase when present, else the app's attributes.
	public static class AppManifest
	{
		static readonly XNamespace A = "http://schemas.android.com/apk/res/android";
		static XElement root;
		static bool loaded;
		static XElement Root
		{
			get
			{
				if (!loaded)
				{
					loaded = true;
					var f = Path.Combine(DeviceHost.AppBase, "AndroidManifest.xml");
					if (File.Exists(f)) root = XDocument.Load(f).Root;
				}
				return root;
			}
		}
		static string AppAttr(string name) { return (string)Root?.Element("application")?.Attribute(A + name); }
		static ApplicationAttribute AppAttribute
		{
			get { try { return DeviceHost.AppAssembly?.GetTypes().Select(t => t.GetCustomAttribute<ApplicationAttribute>()).FirstOrDefault(a => a != null); } catch { return null; } }
		}
		public static string PackageName
		{
			get { return (string)Root?.Attribute("package") ?? DeviceHost.AppAssembly?.GetName().Name.ToLowerInvariant() ?? "app"; }
		}
		public static string VersionName
		{
			get { var v = DeviceHost.AppAssembly?.GetName().Version; return (string)Root?.Attribute(A + "versionName") ?? (v != null ? v.Major + "." + v.Minor + "." + v.Build : "1.0"); }
		}
		public static int VersionCode { get { int c; return int.TryParse((string)Root?.Attribute(A + "versionCode"), out c) ? c : 1; } }
		public static string ApplicationClass
		{
			get { try { return DeviceHost.AppAssembly?.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<ApplicationAttribute>() != null)?.FullName; } catch { return null; } }
		}
		public static string Label
		{
			get
			{
				var l = AppAttr("label") ?? AppAttribute?.Label;
				if (l != null) return Resolve(l);
				return DeviceHost.GetString("app_name") ?? DeviceHost.GetString("appname") ?? DeviceHost.AppAssembly?.GetName().Name;
			}
		}
		public static string ThemeName { get { return StyleName(AppAttr("theme") ?? AppAttribute?.Theme) ?? "AppTheme"; } }
		public static string ThemeOf(Type activity) { return StyleName(activity.GetCustomAttribute<ActivityAttribute>()?.Theme) ?? ThemeName; }
		public static string ActivityLabel(Type activity)
		{
			var l = activity.GetCustomAttribute<ActivityAttribute>()?.Label;
			return l != null ? Resolve(l) : Label;
		}
		// The android:resource of a <provider>'s <meta-data> ("@xml/file_paths"), by the provider's authority.
		public static string ProviderMetaData(string authority, string name)
		{
			var p = Root?.Element("application")?.Elements("provider").FirstOrDefault(x => ((string)x.Attribute(A + "authorities"))?.Split(';').Contains(authority) == true);
			return (string)p?.Elements("meta-data").FirstOrDefault(m => (string)m.Attribute(A + "name") == name)?.Attribute(A + "resource");
		}
		static string StyleName(string s) { return s == null ? null : s.StartsWith("@style/") ? s.Substring(7) : s.TrimStart('@'); }
		// "@string/x" -> its text; anything else unchanged.
		public static string Resolve(string s)
		{
			return s != null && s.StartsWith("@string/") ? DeviceHost.GetString(s.Substring(8)) ?? s : s;
		}
	}

	// Values of Resources/values*/ (styles, colors, dimens...) and theme attribute resolution.
	public static class ResourceValues
	{
		class Style { public string Parent; public Dictionary<string, string> Items = new Dictionary<string, string>(); }
		static Dictionary<string, Style> styles;
		static Dictionary<string, string> values;
		static readonly Dictionary<string, string> defaults = new Dictionary<string, string>
		{
			["colorPrimary"] = "#3F51B5", ["colorPrimaryDark"] = "#303F9F", ["colorAccent"] = "#FF4081", ["colorSecondary"] = "#FF4081",
			["colorOnPrimary"] = "#FFFFFF", ["colorOnSecondary"] = "#000000", ["colorControlNormal"] = "#8A000000",
			["colorControlHighlight"] = "#1F000000", ["android:textColorSecondary"] = "#8A000000", ["android:textColorPrimary"] = "#DE000000",
			["android:disabledAlpha"] = "0.5", ["MainIconColorAttr"] = "#8A000000", ["MenuIconColorAttr"] = "#FFFFFF",
			["android:colorBackground"] = "#FAFAFA", ["android:listDivider"] = "@android:drawable/divider_horizontal_bright"
		};
		static void Load()
		{
			if (styles != null) return;
			var st = new Dictionary<string, Style>();
			var vals = new Dictionary<string, string>();
			var res = Path.Combine(DeviceHost.AppBase, "Resources");
			var dirs = Directory.Exists(res) ? Directory.GetDirectories(res, "values*") : new string[0];
			foreach (var dir in dirs.Select(d => (d, v: Version(Path.GetFileName(d)))).Where(x => x.v >= 0 && x.v <= (int)Build.VERSION.SdkInt).OrderBy(x => x.v).Select(x => x.d))
				foreach (var f in Directory.GetFiles(dir, "*.xml"))
					foreach (var e in XDocument.Load(f).Root.Elements())
					{
						var name = (string)e.Attribute("name");
						if (name == null) continue;
						if (e.Name.LocalName == "style")
						{
							var s = new Style { Parent = (string)e.Attribute("parent") };
							if (s.Parent == null && name.Contains('.')) s.Parent = name.Substring(0, name.LastIndexOf('.'));
							foreach (var i in e.Elements("item")) s.Items[(string)i.Attribute("name")] = i.Value.Trim();
							st[name] = s;
						}
						else if (e.Name.LocalName != "string" && e.Name.LocalName != "declare-styleable")
							vals[(e.Name.LocalName == "item" ? (string)e.Attribute("type") ?? "item" : e.Name.LocalName) + "/" + name] = e.Value.Trim();
					}
			values = vals;
			styles = st;
		}
		/// <summary>
		/// Folders with any qualifier other than vN, such as values-de or values-night, give -1 and
		/// are skipped, whereas Android picks them by locale or night mode.
		/// </summary>
		static int Version(string folder)
		{
			if (folder == "values") return 0;
			int v;
			return folder.StartsWith("values-v") && int.TryParse(folder.Substring(8), out v) ? v : -1;
		}
		// A value of kind "color", "dimen", "bool", "integer"... by name.
		public static string Value(string kind, string name) { Load(); string v; return values.TryGetValue(kind + "/" + name, out v) ? v : null; }

		public static bool ResolveAttribute(string style, string attr, TypedValue outValue)
		{
			Load();
			var raw = Find(style, attr, 0);
			if (raw == null && !defaults.TryGetValue(attr, out raw)) return false;
			return ResolveValue(raw, outValue, style, 0);
		}
		static string Find(string style, string attr, int depth)
		{
			Style s;
			if (style == null || depth > 20 || !styles.TryGetValue(style.StartsWith("@style/") ? style.Substring(7) : style, out s)) return null;
			string v;
			var alt = attr.StartsWith("android:") ? attr.Substring(8) : "android:" + attr;
			if (s.Items.TryGetValue(attr, out v) || s.Items.TryGetValue(alt, out v)) return v;
			return Find(s.Parent, attr, depth + 1);
		}
		public static bool ResolveValue(string raw, TypedValue tv, string style, int depth = 0)
		{
			if (raw == null || depth > 20) return false;
			if (raw.StartsWith("?"))
			{
				var a = raw.Substring(1).Replace("attr/", "");
				var v = Find(style, a, 0);
				if (v == null) defaults.TryGetValue(a, out v);
				return ResolveValue(v, tv, style, depth + 1);
			}
			if (raw.StartsWith("@"))
			{
				var slash = raw.IndexOf('/');
				if (slash < 0) { tv.Type = DataType.Null; return false; }
				var kind = raw.Substring(1, slash - 1).Replace("android:", "").Replace("+", "");
				var name = raw.Substring(slash + 1);
				if (raw.StartsWith("@android:color/"))
				{
					// Only white, black and transparent are known among the platform colors; any
					// other @android:color name resolves to false here, whereas Android defines
					// many more.
					var known = name == "white" ? "#FFFFFF" : name == "black" ? "#000000" : name == "transparent" ? "#00000000" : null;
					return ResolveValue(known, tv, style, depth + 1);
				}
				var v = Value(kind, name);
				var id = DeviceHost.IdOf(char.ToUpperInvariant(kind[0]) + kind.Substring(1), name);
				if (v != null && ResolveValue(v, tv, style, depth + 1)) { tv.ResourceId = id; return true; }
				tv.Type = DataType.String;
				tv.String = "res/" + kind + "/" + name + ".xml";
				tv.ResourceId = id;
				tv.Data = 0;
				return true;
			}
			tv.ResourceId = 0;
			if (raw.StartsWith("#"))
			{
				tv.Data = ParseColor(raw);
				// A three-digit #RGB or four-digit #ARGB value is reported as an 8-bit color type
				// here, whereas Android's resource compiler stores these short forms as the 4-bit
				// types IntColorRgb4 and IntColorArgb4.
				tv.Type = raw.Length == 9 || raw.Length == 5 ? DataType.IntColorArgb8 : DataType.IntColorRgb8;
				return true;
			}
			float f; int n;
			if (raw == "true" || raw == "false") { tv.Type = DataType.IntBoolean; tv.Data = raw == "true" ? -1 : 0; return true; }
			if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) { tv.Type = DataType.IntDec; tv.Data = n; return true; }
			if (float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) { tv.Type = DataType.Float; tv.Data = BitConverter.SingleToInt32Bits(f); return true; }
			foreach (var unit in new[] { "dp", "dip", "sp", "px" })
				if (raw.EndsWith(unit) && float.TryParse(raw.Substring(0, raw.Length - unit.Length), NumberStyles.Float, CultureInfo.InvariantCulture, out f))
				{
					// Data keeps only the number, truncated, with the unit dropped: "12.5dp" gives
					// 12. Android instead packs the value and its unit together in the complex
					// dimension format.
					tv.Type = DataType.Dimension; tv.Data = (int)f; return true;
				}
			tv.Type = DataType.String;
			tv.String = raw;
			return true;
		}
		// "#RGB", "#ARGB", "#RRGGBB" or "#AARRGGBB" as an ARGB int.
		public static int ParseColor(string s)
		{
			var h = s.TrimStart('#');
			if (h.Length == 3 || h.Length == 4) h = string.Concat(h.Select(c => new string(c, 2)));
			var v = uint.Parse(h, NumberStyles.HexNumber);
			return (int)(h.Length == 6 ? 0xFF000000u | v : v);
		}
	}
}

namespace Android.Content
{
	/// <summary>
	/// Derives from AndroidException here, whereas on Android it is an unchecked RuntimeException.
	/// </summary>
	public class ActivityNotFoundException : Android.Util.AndroidException
	{
		public ActivityNotFoundException(string message) : base(message) { }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ContentProviderAttribute : Attribute
	{
		public ContentProviderAttribute(string[] authorities) { Authorities = authorities; }
		public string[] Authorities { get; }
		public bool Exported { get; set; }
		public bool Syncable { get; set; }
		public bool GrantUriPermissions { get; set; }
		public string Name { get; set; }
	}
}
