// Stand-in for Android.Content, Android.Content.PM, Android.Content.Res and Android.Accounts (no Android SDK here): only the members the app uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Accounts;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.Database;
using Android.OS;
using Android.Runtime;
using Android.Stubs;
using Android.Util;
using Uri = Android.Net.Uri;

namespace Android.Content
{
	public interface IComponentCallbacks : IJavaObject { }

	public interface IDialogInterface : IJavaObject
	{
		void Cancel();
		void Dismiss();
	}

	public interface IDialogInterfaceOnClickListener : IJavaObject
	{
		void OnClick(IDialogInterface dialog, int which);
	}

	public enum DialogButtonType { Neutral = -3, Negative = -2, Positive = -1 }

	public class DialogClickEventArgs : EventArgs
	{
		public DialogClickEventArgs(int which) { Which = which; }
		public int Which { get; }
	}

	[Flags]
	public enum ActivityFlags
	{
		GrantReadUriPermission = 1, ClearTask = 32768, ResetTaskIfNeeded = 2097152, ClearTop = 67108864,
		NewTask = 268435456, SingleTop = 536870912, NoHistory = 1073741824
	}

	public abstract class Context : Java.Lang.Object
	{
		public const string InputMethodService = "input_method", LocationService = "location", NotificationService = "notification",
			WindowService = "window", LayoutInflaterService = "layout_inflater", AccountService = "account";
		static readonly Dictionary<string, Java.Lang.Object> services = new Dictionary<string, Java.Lang.Object>();

		public virtual Context ApplicationContext { get { return Application.Context; } }
		public virtual string PackageName { get { return AppManifest.PackageName; } }
		public virtual PackageManager PackageManager { get { return PackageManager.Instance; } }
		public virtual Android.Content.PM.ApplicationInfo ApplicationInfo { get { return PackageManager.Instance.AppInfo; } }
		public virtual ContentResolver ContentResolver { get { return ContentResolver.Instance; } }
		public virtual Resources Resources { get { return Resources.Instance; } }
		public virtual Resources.Theme Theme { get { return Resources.Instance.GetTheme(AppManifest.ThemeName); } }
		public virtual AssetManager Assets { get { return AssetManager.Instance; } }
		public virtual Java.IO.File CacheDir { get { return Dir("cache"); } }
		static Java.IO.File Dir(string name)
		{
			var p = Path.Combine(DeviceHost.StoragePath, name);
			Directory.CreateDirectory(p);
			return new Java.IO.File(p);
		}
		public string GetString(int resId) { return Resources.GetString(resId); }
		/// <summary>
		/// The attribute set is ignored here, so values come only from the theme; on Android,
		/// values given in the set take precedence over the theme's.
		/// </summary>
		public TypedArray ObtainStyledAttributes(IAttributeSet set, int[] attrs) { return Theme.ObtainStyledAttributes(attrs); }
		public TypedArray ObtainStyledAttributes(int[] attrs) { return Theme.ObtainStyledAttributes(attrs); }

		public virtual Java.Lang.Object GetSystemService(string name)
		{
			lock (services)
			{
				Java.Lang.Object s;
				if (services.TryGetValue(name, out s)) return s;
				switch (name)
				{
					case NotificationService: s = new NotificationManager(); break;
					case LocationService: s = new Android.Locations.LocationManager(); break;
					case AccountService: s = AccountManager.Get(this); break;
					case InputMethodService: s = (Java.Lang.Object)HostFactory.Create("Android.Views.InputMethods.InputMethodManager", this); break;
					case WindowService: s = (Java.Lang.Object)HostFactory.Create("Android.Views.IWindowManager", this); break;
					case LayoutInflaterService: return (Java.Lang.Object)HostFactory.Create("Android.Views.LayoutInflater", this);
					default: return null;
				}
				services[name] = s;
				return s;
			}
		}

		public virtual void StartActivity(Intent intent) { DeviceHost.StartActivity(this, intent); }
		public void StartActivity(Type type) { StartActivity(new Intent(this, type)); }
		/// <summary>
		/// Any permission not listed in DeviceHost.DeniedPermissions is reported as granted, even
		/// one the manifest never declares; Android grants only declared permissions that the
		/// system or the user has granted.
		/// </summary>
		public virtual Permission CheckSelfPermission(string permission)
		{
			return DeviceHost.DeniedPermissions.Contains(permission) ? Permission.Denied : Permission.Granted;
		}
	}

	public class ContextWrapper : Context
	{
		public ContextWrapper() { }
		public ContextWrapper(Context @base) { BaseContext = @base; }
		public Context BaseContext { get; private set; }
		protected virtual void AttachBaseContext(Context @base) { BaseContext = @base; }
		internal void HostAttach(Context @base) { AttachBaseContext(@base); }
		public override Context ApplicationContext { get { return BaseContext != null ? BaseContext.ApplicationContext : base.ApplicationContext; } }
		public override Java.Lang.Object GetSystemService(string name) { return BaseContext != null ? BaseContext.GetSystemService(name) : base.GetSystemService(name); }
		public override Resources.Theme Theme { get { return BaseContext != null ? BaseContext.Theme : base.Theme; } }
	}

	public class ComponentName : Java.Lang.Object
	{
		public ComponentName(string pkg, string cls) { PackageName = pkg; ClassName = cls; }
		public ComponentName(Context pkg, Type cls) : this(pkg.PackageName, cls.FullName) { }
		public string PackageName { get; }
		public string ClassName { get; }
		public override string ToString() { return "ComponentInfo{" + PackageName + "/" + ClassName + "}"; }
	}

	public class Intent : Java.Lang.Object, IParcelable
	{
		public const string ActionDial = "android.intent.action.DIAL", ActionGetContent = "android.intent.action.GET_CONTENT",
			ActionSendto = "android.intent.action.SENDTO", ActionView = "android.intent.action.VIEW", ActionMain = "android.intent.action.MAIN",
			ActionChooser = "android.intent.action.CHOOSER", CategoryOpenable = "android.intent.category.OPENABLE",
			CategoryLauncher = "android.intent.category.LAUNCHER", ExtraEmail = "android.intent.extra.EMAIL",
			ExtraInitialIntents = "android.intent.extra.INITIAL_INTENTS", ExtraIntent = "android.intent.extra.INTENT",
			ExtraTitle = "android.intent.extra.TITLE";
		Bundle extras;
		readonly List<string> categories = new List<string>();

		public Intent() { }
		public Intent(string action) { Action = action; }
		public Intent(string action, Uri uri) { Action = action; Data = uri; }
		public Intent(Context packageContext, System.Type type) { SetClass(packageContext, type); }
		public Intent(Intent o)
		{
			Action = o.Action; Data = o.Data; Type = o.Type; Flags = o.Flags; Component = o.Component;
			HostComponentType = o.HostComponentType; categories.AddRange(o.categories);
			if (o.extras != null) extras = new Bundle(o.extras);
		}

		public string Action { get; private set; }
		public Uri Data { get; private set; }
		public string Type { get; private set; }
		public ActivityFlags Flags { get; private set; }
		public ComponentName Component { get; private set; }
		// The CLR class of the target component (activity or service), when the intent names one.
		public System.Type HostComponentType { get; private set; }
		public Bundle Extras { get { return extras == null ? null : new Bundle(extras); } }
		Bundle X { get { return extras ?? (extras = new Bundle()); } }

		public Intent SetAction(string action) { Action = action; return this; }
		public Intent SetData(Uri data) { Data = data; Type = null; return this; }
		public Intent SetType(string type) { Type = type; Data = null; return this; }
		public Intent SetDataAndType(Uri data, string type) { Data = data; Type = type; return this; }
		public Intent AddCategory(string category) { if (!categories.Contains(category)) categories.Add(category); return this; }
		public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
		public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
		public Intent SetClass(Context packageContext, System.Type type)
		{
			HostComponentType = type;
			Component = new ComponentName(packageContext?.PackageName ?? AppManifest.PackageName, type.FullName);
			return this;
		}
		public Intent SetComponent(ComponentName component)
		{
			Component = component;
			HostComponentType = component == null || component.PackageName != AppManifest.PackageName ? null : DeviceHost.FindAppType(component.ClassName);
			return this;
		}

		public Intent PutExtra(string name, int value) { X.PutInt(name, value); return this; }
		public Intent PutExtra(string name, string value) { X.PutString(name, value); return this; }
		public Intent PutExtra(string name, bool value) { X.PutBoolean(name, value); return this; }
		public Intent PutExtra(string name, double value) { X.PutDouble(name, value); return this; }
		public Intent PutExtra(string name, string[] value) { X.PutStringArray(name, value); return this; }
		public Intent PutExtra(string name, IParcelable value) { X.PutParcelable(name, value); return this; }
		public Intent PutExtra(string name, IParcelable[] value) { X.PutParcelableArray(name, value); return this; }
		public int GetIntExtra(string name, int defaultValue) { return extras == null ? defaultValue : extras.GetInt(name, defaultValue); }
		public double GetDoubleExtra(string name, double defaultValue) { return extras == null ? defaultValue : extras.GetDouble(name, defaultValue); }
		public string GetStringExtra(string name) { return extras?.GetString(name); }
		public Java.Lang.Object GetParcelableExtra(string name) { return extras?.GetParcelable(name); }

		public static Intent CreateChooser(Intent target, string title)
		{
			return new Intent(ActionChooser).PutExtra(ExtraIntent, target).PutExtra(ExtraTitle, title);
		}
		public ActivityInfo ResolveActivityInfo(PackageManager pm, PackageInfoFlags flags)
		{
			return pm.QueryIntentActivities(this, flags).FirstOrDefault()?.ActivityInfo;
		}
		public override string ToString()
		{
			return "Intent { " + (Action != null ? "act=" + Action + " " : "") + (Data != null ? "dat=" + Data + " " : "") + (Type != null ? "typ=" + Type + " " : "")
				+ (Component != null ? "cmp=" + Component.ClassName + " " : "") + (extras != null ? "(has extras) " : "") + "}";
		}
	}

	public class IntentFilter : Java.Lang.Object
	{
		readonly List<string> actions = new List<string>();
		public IntentFilter() { }
		public IntentFilter(string action) { actions.Add(action); }
		public void AddAction(string action) { actions.Add(action); }
		public bool HasAction(string action) { return actions.Contains(action); }
	}

	public abstract class BroadcastReceiver : Java.Lang.Object
	{
		public abstract void OnReceive(Context context, Intent intent);
	}

	/// <summary>
	/// Has no members in this stub, so it can carry no values; Android's class stores key-value
	/// pairs through its Put and Get methods.
	/// </summary>
	public class ContentValues : Java.Lang.Object, IParcelable
	{
	}

	public class ContentProviderClient : Java.Lang.Object { }

	public class SyncResult : Java.Lang.Object, IParcelable
	{
		public bool TooManyDeletions, TooManyRetries, DatabaseError, FullSyncRequested, PartialSyncUnavailable, MoreRecordsToGet;
		public long DelayUntil;
	}

	public abstract class ContentProvider : Java.Lang.Object, IComponentCallbacks
	{
		public Context Context { get; internal set; }
		public abstract bool OnCreate();
		public abstract string GetType(Uri uri);
		public abstract ICursor Query(Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder);
		public abstract Uri Insert(Uri uri, ContentValues values);
		public abstract int Update(Uri uri, ContentValues values, string selection, string[] selectionArgs);
		public abstract int Delete(Uri uri, string selection, string[] selectionArgs);
	}

	public abstract class AbstractThreadedSyncAdapter : Java.Lang.Object
	{
		readonly Binder binder;
		public AbstractThreadedSyncAdapter(Context context, bool autoInitialize) : this(context, autoInitialize, false) { }
		/// <summary>
		/// Both flags are ignored here. On Android, autoInitialize makes the adapter handle
		/// initialization requests itself, and allowParallelSyncs lets syncs for different accounts
		/// run at once.
		/// </summary>
		public AbstractThreadedSyncAdapter(Context context, bool autoInitialize, bool allowParallelSyncs) { Context = context; binder = new Binder(this); }
		public Context Context { get; }
		public IBinder SyncAdapterBinder { get { return binder; } }
		public abstract void OnPerformSync(Account account, Bundle extras, string authority, ContentProviderClient provider, SyncResult syncResult);
	}

	// The content resolver: files the device picked (file://), and the sync framework that drives the app's sync adapter.
	public abstract class ContentResolver : Java.Lang.Object
	{
		internal static readonly ContentResolver Instance = new Resolver();
		class Resolver : ContentResolver { }

		public string GetType(Uri url) { return url?.Scheme == "file" ? MimeOf(url.Path) : Provider(url)?.GetType(url); }
		public ICursor Query(Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
		{
			if (uri?.Scheme != "file") return Provider(uri)?.Query(uri, projection, selection, selectionArgs, sortOrder);
			var fi = new FileInfo(uri.Path);
			if (!fi.Exists) return null;
			var c = new MatrixCursor(new[] { Android.Provider.IOpenableColumns.DisplayName, Android.Provider.IOpenableColumns.Size });
			c.AddRow(new object[] { fi.Name, fi.Length });
			return c;
		}
		public Stream OpenInputStream(Uri uri)
		{
			if (uri?.Scheme == "file") return File.OpenRead(uri.Path);
			throw new Java.IO.FileNotFoundException("No content provider: " + uri);
		}
		static ContentProvider Provider(Uri uri) { return uri == null ? null : DeviceHost.Provider(uri.Authority); }

		public static string MimeOf(string path)
		{
			switch (Path.GetExtension(path ?? "").ToLowerInvariant())
			{
				case ".jpg": case ".jpeg": return "image/jpeg";
				case ".png": return "image/png";
				case ".gif": return "image/gif";
				case ".bmp": return "image/bmp";
				case ".webp": return "image/webp";
				case ".pdf": return "application/pdf";
				case ".txt": return "text/plain";
				case ".csv": return "text/csv";
				case ".html": case ".htm": return "text/html";
				case ".xml": return "text/xml";
				case ".json": return "application/json";
				case ".zip": return "application/zip";
				case ".doc": return "application/msword";
				case ".docx": return "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
				case ".xls": return "application/vnd.ms-excel";
				case ".xlsx": return "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
				case ".ppt": return "application/vnd.ms-powerpoint";
				case ".pptx": return "application/vnd.openxmlformats-officedocument.presentationml.presentation";
				case ".mp4": return "video/mp4";
				case ".mp3": return "audio/mpeg";
				default: return "application/octet-stream";
			}
		}

		// Sync framework: one sync at a time per account and authority, deferred while the device is offline.
		class SyncState
		{
			public int Syncable = -1;
			public bool Automatic, Running;
			public Bundle Pending;
			public long PeriodSeconds;
			public Action Periodic;
		}
		static readonly Dictionary<(Account, string), SyncState> syncs = new Dictionary<(Account, string), SyncState>();
		static bool listening, restored;
		static SyncState State(Account account, string authority)
		{
			RestorePeriodicSyncs();
			SyncState s;
			if (!syncs.TryGetValue((account, authority), out s)) syncs[(account, authority)] = s = new SyncState();
			return s;
		}
		// Periodic syncs outlive the app, as Android's sync manager keeps them: a line "account name, type, authority, seconds" each, under the device's storage (their extras are not kept).
		static string PeriodicFile { get { return Path.Combine(DeviceHost.StoragePath, "periodic_syncs"); } }
		static void RestorePeriodicSyncs()
		{
			if (restored) return;
			restored = true;
			if (!File.Exists(PeriodicFile)) return;
			foreach (var f in File.ReadAllLines(PeriodicFile).Select(l => l.Split('\t')))
				if (f.Length == 4 && long.TryParse(f[3], out var seconds)) AddPeriodicSync(new Account(f[0], f[1]), f[2], Bundle.Empty, seconds);
		}
		static void SavePeriodicSyncs()
		{
			File.WriteAllLines(PeriodicFile, syncs.Where(kv => kv.Value.Periodic != null).Select(kv => string.Join("\t", kv.Key.Item1.Name, kv.Key.Item1.Type, kv.Key.Item2, kv.Value.PeriodSeconds)));
		}
		public static void SetIsSyncable(Account account, string authority, int syncable) { lock (syncs) State(account, authority).Syncable = syncable; }
		public static void SetSyncAutomatically(Account account, string authority, bool sync) { lock (syncs) State(account, authority).Automatic = sync; }
		public static void RequestSync(Account account, string authority, Bundle extras)
		{
			lock (syncs) State(account, authority).Pending = new Bundle(extras ?? Bundle.Empty);
			Pump();
		}
		/// <summary>
		/// Only a pending request is dropped here: a sync already running goes on to its end.
		/// Android cancels active syncs as well as pending ones and notifies the adapter.
		/// </summary>
		public static void CancelSync(Account account, string authority)
		{
			lock (syncs) State(account, authority).Pending = null;
		}
		public static void AddPeriodicSync(Account account, string authority, Bundle extras, long pollFrequency)
		{
			lock (syncs)
			{
				var s = State(account, authority);
				if (s.Periodic != null) DeviceHost.RemoveCallbacks(s.Periodic);
				var copy = new Bundle(extras ?? Bundle.Empty);
				s.PeriodSeconds = pollFrequency;
				s.Periodic = null;
				Action tick = null;
				tick = () =>
				{
					lock (syncs)
					{
						if (s.Periodic != tick) return;
						if (s.Automatic && s.Pending == null) s.Pending = new Bundle(copy);
						DeviceHost.PostDelayed(tick, s.PeriodSeconds * 1000);
					}
					Pump();
				};
				s.Periodic = tick;
				DeviceHost.PostDelayed(tick, pollFrequency * 1000);
				SavePeriodicSyncs();
			}
		}
		// The periodic sync the app scheduled, in seconds (0: none).
		public static long HostPeriodSeconds(Account account, string authority) { lock (syncs) return State(account, authority).Periodic != null ? State(account, authority).PeriodSeconds : 0; }
		// Runs every scheduled periodic sync now (the device's "time passes").
		public static void HostRunPeriodicSyncs()
		{
			lock (syncs)
			{
				RestorePeriodicSyncs();
				foreach (var s in syncs.Values) if (s.Periodic != null && s.Automatic && s.Pending == null) s.Pending = new Bundle(Bundle.Empty);
			}
			Pump();
		}

		static void Pump()
		{
			lock (syncs)
			{
				if (!listening) { listening = true; DeviceHost.OnlineChanged += Pump; }
				if (!DeviceHost.Online) return;
				foreach (var kv in syncs)
				{
					var s = kv.Value;
					if (s.Running || s.Pending == null) continue;
					var extras = s.Pending;
					s.Pending = null;
					s.Running = true;
					var account = kv.Key.Item1;
					var authority = kv.Key.Item2;
					DeviceHost.RunBackground(() =>
					{
						try
						{
							var adapter = DeviceHost.SyncAdapter();
							if (adapter != null) adapter.OnPerformSync(account, extras, authority, new ContentProviderClient(), new SyncResult());
						}
						finally
						{
							lock (syncs) s.Running = false;
							Pump();
						}
					});
				}
			}
		}
	}
}

namespace Android.Content.PM
{
	public enum Permission { Denied = -1, Granted = 0 }
	[Flags]
	public enum ConfigChanges { Orientation = 128, KeyboardHidden = 32, ScreenSize = 1024 }
	public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }
	[Flags]
	public enum PackageInfoFlags { Activities = 1, MetaData = 128 }

	public class PackageItemInfo : Java.Lang.Object
	{
		public string Name { get; set; }
		public string PackageName { get; set; }
		public string Label { get; set; }
		public string LoadLabel(PackageManager pm) { return Label ?? Name; }
	}

	public class ApplicationInfo : PackageItemInfo { }

	public class ComponentInfo : PackageItemInfo
	{
		public ApplicationInfo ApplicationInfo { get; set; }
	}

	public class ActivityInfo : ComponentInfo { }

	public class ResolveInfo : Java.Lang.Object
	{
		public ActivityInfo ActivityInfo { get; set; }
	}

	public class PackageInfo : Java.Lang.Object
	{
		public string PackageName { get; set; }
		public string VersionName { get; set; }
		public int VersionCode { get; set; }
	}

	public abstract class PackageManager : Java.Lang.Object
	{
		public const string FeatureCamera = "android.hardware.camera", FeatureCameraFlash = "android.hardware.camera.flash", FeatureLocationGps = "android.hardware.location.gps";
		internal static readonly PackageManager Instance = new Manager();
		class Manager : PackageManager { }
		// System features the device has; the device program may remove some.
		public static HashSet<string> HostFeatures { get; } = new HashSet<string> { FeatureCamera, FeatureCameraFlash, FeatureLocationGps };
		// Actions that some installed app (outside this one) handles.
		public static HashSet<string> HostExternalActions { get; } = new HashSet<string>
		{
			Intent.ActionView, Intent.ActionGetContent, Intent.ActionDial, Intent.ActionSendto, Intent.ActionChooser,
			Android.Provider.MediaStore.ActionImageCapture, "android.settings.APPLICATION_DETAILS_SETTINGS"
		};
		internal ApplicationInfo AppInfo
		{
			get { return new ApplicationInfo { Name = AppManifest.ApplicationClass, PackageName = AppManifest.PackageName, Label = AppManifest.Label }; }
		}
		public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
		{
			// Any package but the app's own throws here; Android returns information for any
			// installed package.
			if (packageName != AppManifest.PackageName) throw new NameNotFoundException(packageName);
			return new PackageInfo { PackageName = packageName, VersionName = AppManifest.VersionName, VersionCode = AppManifest.VersionCode };
		}
		public bool HasSystemFeature(string name) { return HostFeatures.Contains(name); }
		public IList<ResolveInfo> QueryIntentActivities(Intent intent, PackageInfoFlags flags)
		{
			var list = new List<ResolveInfo>();
			if (intent.HostComponentType != null)
				list.Add(Resolve(intent.HostComponentType.FullName, AppInfo));
			else if (intent.Component == null && intent.Action != null && HostExternalActions.Contains(intent.Action))
				list.Add(Resolve("android.ResolverActivity", new ApplicationInfo { Name = "android", PackageName = "android", Label = "Android System" }));
			return list;
		}
		static ResolveInfo Resolve(string name, ApplicationInfo app)
		{
			return new ResolveInfo { ActivityInfo = new ActivityInfo { Name = name, PackageName = app.PackageName, ApplicationInfo = app } };
		}

		public class NameNotFoundException : Android.Util.AndroidException
		{
			public NameNotFoundException(string name) : base(name) { }
		}
	}
}

namespace Android.Util
{
	public class AndroidException : Java.Lang.Exception
	{
		public AndroidException(string message) : base(message) { }
	}
}

namespace Java.IO
{
	public class FileNotFoundException : IOException
	{
		public FileNotFoundException(string message) : base(message) { }
	}
}

namespace Android.Content.Res
{
	public class AssetManager : Java.Lang.Object
	{
		internal static readonly AssetManager Instance = new AssetManager();
		public Stream Open(string fileName) { return File.OpenRead(Path.Combine(DeviceHost.AppBase, "Assets", fileName)); }
	}

	public class ColorStateList : Java.Lang.Object, IParcelable
	{
		public ColorStateList(int[][] states, int[] colors) { States = states; Colors = colors; }
		public int[][] States { get; }
		public int[] Colors { get; }
		public static ColorStateList ValueOf(Android.Graphics.Color color) { return new ColorStateList(new[] { new int[0] }, new[] { (int)color }); }
	}

	public class TypedArray : Java.Lang.Object
	{
		readonly TypedValue[] values;
		internal TypedArray(TypedValue[] values) { this.values = values; }
		/// <summary>
		/// Only the ARGB8 and RGB8 colour types give a value here, and anything else gives
		/// defValue. Android also accepts the other integer and colour types and resolves colour
		/// state lists.
		/// </summary>
		public int GetColor(int index, int defValue)
		{
			var v = values[index];
			return v != null && (v.Type == DataType.IntColorArgb8 || v.Type == DataType.IntColorRgb8) ? v.Data : defValue;
		}
	}

	public class Resources : Java.Lang.Object
	{
		internal static readonly Resources Instance = new Resources();
		public DisplayMetrics DisplayMetrics { get; } = new DisplayMetrics();
		public string GetString(int id)
		{
			var name = DeviceHost.NameOf("String", id);
			var s = name == null ? null : DeviceHost.GetString(name);
			if (s == null) throw new NotFoundException("String resource ID #0x" + id.ToString("x"));
			return s;
		}
		internal Theme GetTheme(string styleName) { return new Theme(styleName); }

		public class NotFoundException : Android.Util.AndroidException
		{
			public NotFoundException(string message) : base(message) { }
		}

		// A theme: a style of Resources/values*/ with its parents; attributes resolve through its items.
		public class Theme : Java.Lang.Object
		{
			internal Theme(string styleName) { StyleName = styleName; }
			public string StyleName { get; }
			/// <summary>
			/// resolveRefs is not passed on here; on Android it decides whether a reference found
			/// in the theme is followed to its final value.
			/// </summary>
			public bool ResolveAttribute(int resid, TypedValue outValue, bool resolveRefs)
			{
				var name = DeviceHost.NameOf("Attribute", resid);
				if (name == null) return false;
				if (resid < 0x7f000000) name = "android:" + char.ToLowerInvariant(name[0]) + name.Substring(1);
				return ResourceValues.ResolveAttribute(StyleName, name, outValue);
			}
			public TypedArray ObtainStyledAttributes(int[] attrs)
			{
				return new TypedArray(attrs.Select(a => { var v = new TypedValue(); return ResolveAttribute(a, v, true) ? v : null; }).ToArray());
			}
		}
	}
}

namespace Android.Accounts
{
	public class Account : Java.Lang.Object, IParcelable
	{
		public Account(string name, string type) { Name = name; Type = type; }
		public string Name { get; }
		public string Type { get; }
		public override bool Equals(object o) { return o is Account a && a.Name == Name && a.Type == Type; }
		public override int GetHashCode() { return (Name ?? "").GetHashCode() ^ (Type ?? "").GetHashCode(); }
		public override string ToString() { return "Account {name=" + Name + ", type=" + Type + "}"; }
	}

	public class AccountAuthenticatorResponse : Java.Lang.Object, IParcelable { }

	public abstract class AbstractAccountAuthenticator : Java.Lang.Object
	{
		readonly Binder binder;
		public AbstractAccountAuthenticator(Android.Content.Context context) { binder = new Binder(this); }
		public IBinder IBinder { get { return binder; } }
		public abstract Bundle AddAccount(AccountAuthenticatorResponse response, string accountType, string authTokenType, string[] requiredFeatures, Bundle options);
		public abstract Bundle ConfirmCredentials(AccountAuthenticatorResponse response, Account account, Bundle options);
		public abstract Bundle EditProperties(AccountAuthenticatorResponse response, string accountType);
		public abstract Bundle GetAuthToken(AccountAuthenticatorResponse response, Account account, string authTokenType, Bundle options);
		public abstract string GetAuthTokenLabel(string authTokenType);
		public abstract Bundle HasFeatures(AccountAuthenticatorResponse response, Account account, string[] features);
		public abstract Bundle UpdateCredentials(AccountAuthenticatorResponse response, Account account, string authTokenType, Bundle options);
	}

	// Accounts are kept for the run (the device starts with none).
	public class AccountManager : Java.Lang.Object
	{
		static readonly AccountManager instance = new AccountManager();
		readonly List<Account> accounts = new List<Account>();
		public static AccountManager Get(Android.Content.Context context) { return instance; }
		public bool AddAccountExplicitly(Account account, string password, Bundle userdata)
		{
			lock (accounts)
			{
				if (accounts.Contains(account)) return false;
				accounts.Add(account);
				return true;
			}
		}
	}
}
