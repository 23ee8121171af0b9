// Stand-in for Android.App (no Android SDK here): activities, application, services, dialogs, notifications; only the members the app uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Stubs;
using Android.Views;
using Android.Widget;

namespace Android.App
{
	public enum Result { FirstUser = 1, Ok = -1, Canceled = 0 }
	public enum NotificationImportance { None = 0, Min = 1, Low = 2, Default = 3, High = 4 }
	[Flags]
	public enum NotificationDefaults { Sound = 1, Vibrate = 2, Lights = 4, All = -1 }
	public enum NotificationPriority { Min = -2, Low = -1, Default = 0, High = 1, Max = 2 }
	[Flags]
	public enum NotificationFlags { AutoCancel = 16, OngoingEvent = 2 }
	[Flags]
	public enum PendingIntentFlags { OneShot = 1073741824, NoCreate = 536870912, CancelCurrent = 268435456, UpdateCurrent = 134217728, Immutable = 67108864 }
	public enum ProgressDialogStyle { Spinner = 0, Horizontal = 1 }

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public ConfigChanges ConfigurationChanges { get; set; }
		public string Icon { get; set; }
		public string Label { get; set; }
		public LaunchMode LaunchMode { get; set; }
		public bool MainLauncher { get; set; }
		public bool NoHistory { get; set; }
		public string Theme { get; set; }
		public bool Exported { get; set; }
		public string Name { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ApplicationAttribute : Attribute
	{
		public bool Debuggable { get; set; }
		public string Label { get; set; }
		public string Icon { get; set; }
		public string Theme { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ServiceAttribute : Attribute
	{
		public bool Exported { get; set; }
		public string Permission { get; set; }
		public string Name { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class IntentFilterAttribute : Attribute
	{
		public IntentFilterAttribute(string[] actions) { Actions = actions; }
		public string[] Actions { get; }
		public string[] Categories { get; set; }
		public string DataScheme { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly, AllowMultiple = true)]
	public sealed class MetaDataAttribute : Attribute
	{
		public MetaDataAttribute(string name) { Name = name; }
		public string Name { get; }
		public string Resource { get; set; }
		public string Value { get; set; }
	}

	public class Application : ContextWrapper
	{
		static Application current;
		public Application() { current = current ?? this; }
		public Application(IntPtr javaReference, JniHandleOwnership transfer) { current = this; }
		public static Context Context { get { return current ?? (current = new Application()); } }
		internal static Application Current { get { return (Application)Context; } }
		public override Context ApplicationContext { get { return this; } }
		public virtual void OnCreate() { }
		public virtual void OnTerminate() { }
		public virtual void OnLowMemory() { }
	}

	public abstract class Service : ContextWrapper
	{
		public Service() { }
		public Application Application { get { return Application.Current; } }
		public abstract IBinder OnBind(Intent intent);
		public virtual void OnCreate() { }
		public virtual void OnDestroy() { }
		public void StopSelf() { DeviceHost.StopService(this); }
	}

	public class Activity : ContextThemeWrapper, IComponentCallbacks
	{
		Window window;
		bool menuQueued;
		internal Activity HostCaller;
		internal int HostRequestCode = -1;
		internal Result HostResultCode = Result.Canceled;
		internal Intent HostResultData;
		internal readonly List<Action> HostPendingResults = new List<Action>();
		internal bool HostCreated, HostStarted, HostResumed;
		internal Bundle HostSavedState;
		readonly HashSet<string> deniedOnce = new HashSet<string>();

		public Activity() { }
		public Intent Intent { get; set; }
		public Application Application { get { return Application.Current; } }
		public bool IsFinishing { get; internal set; }
		public bool IsDestroyed { get; internal set; }
		string title;
		public string Title { get { return title ?? (title = AppManifest.ActivityLabel(GetType())); } set { title = value; } }
		public override Android.Content.Res.Resources.Theme Theme { get { return Resources.GetTheme(AppManifest.ThemeOf(GetType())); } }
		public Window Window { get { return window ?? (window = (Window)HostFactory.Create("Android.Views.Window", this)); } }
		public IWindowManager WindowManager { get { return (IWindowManager)GetSystemService(WindowService); } }
		public LayoutInflater LayoutInflater { get { return LayoutInflater.From(this); } }
		public virtual MenuInflater MenuInflater { get { return new MenuInflater(this); } }
		public override void StartActivity(Intent intent) { DeviceHost.StartActivity(this, intent); }

		// What the device shows: the content view and the options menu.
		public View HostContentView { get; private set; }
		public IMenu HostMenu { get; private set; }

		public virtual void SetContentView(int layoutResID) { SetContentView(LayoutInflater.Inflate(layoutResID, null)); }
		public virtual void SetContentView(View view) { HostContentView = view; }
		public virtual View FindViewById(int id) { return HostContentView?.FindViewById(id); }
		public T FindViewById<T>(int id) where T : View { return (T)FindViewById(id); }
		public View CurrentFocus { get { return Focused(HostContentView); } }
		static View Focused(View v)
		{
			if (v == null) return null;
			if (v.GetType().GetProperty("IsFocused")?.GetValue(v) is bool f && f) return v;
			if (v is ViewGroup g)
				for (var i = 0; i < g.ChildCount; i++) { var r = Focused(g.GetChildAt(i)); if (r != null) return r; }
			return null;
		}

		public void RunOnUiThread(Action action) { if (DeviceHost.IsUiThread) action(); else DeviceHost.Post(action); }
		public virtual void StartActivityForResult(Intent intent, int requestCode) { DeviceHost.StartActivity(this, intent, requestCode); }
		public void StartActivityForResult(Type activityType, int requestCode) { StartActivityForResult(new Intent(this, activityType), requestCode); }
		public void SetResult(Result resultCode) { SetResult(resultCode, null); }
		public void SetResult(Result resultCode, Intent data) { HostResultCode = resultCode; HostResultData = data; }
		public virtual void Finish() { if (IsFinishing) return; IsFinishing = true; DeviceHost.Finish(this); }
		public void InvalidateOptionsMenu()
		{
			if (menuQueued) return;
			menuQueued = true;
			DeviceHost.Post(HostBuildMenu);
		}
		// Builds the options menu as Android does when the window shows it (after the first resume and on each invalidation).
		public void HostBuildMenu()
		{
			menuQueued = false;
			if (IsDestroyed) return;
			var menu = (IMenu)HostFactory.Create("Android.Views.IMenu", this);
			if (menu == null) return;
			HostMenu = OnCreatePanelMenu(0, menu) && OnPreparePanel(0, null, menu) ? menu : null;
		}
		// A tap on an options menu item (or the action bar's home button).
		public bool HostMenuItemSelected(IMenuItem item) { return OnMenuItemSelected(0, item); }

		public virtual bool OnCreatePanelMenu(int featureId, IMenu menu) { return OnCreateOptionsMenu(menu); }
		public virtual bool OnPreparePanel(int featureId, View view, IMenu menu) { return OnPrepareOptionsMenu(menu); }
		public virtual bool OnMenuItemSelected(int featureId, IMenuItem item) { return OnOptionsItemSelected(item); }
		public virtual bool OnCreateOptionsMenu(IMenu menu) { return true; }
		public virtual bool OnPrepareOptionsMenu(IMenu menu) { return true; }
		public virtual bool OnOptionsItemSelected(IMenuItem item) { return false; }

		public void RequestPermissions(string[] permissions, int requestCode)
		{
			// The result is posted at once with each permission's current state, and no prompt is
			// shown; on Android the user is asked before OnRequestPermissionsResult is called.
			DeviceHost.Post(() =>
			{
				var results = permissions.Select(p => CheckSelfPermission(p)).ToArray();
				foreach (var p in permissions.Where(p => CheckSelfPermission(p) != Permission.Granted)) deniedOnce.Add(p);
				OnRequestPermissionsResult(requestCode, permissions, results);
			});
		}
		public bool ShouldShowRequestPermissionRationale(string permission)
		{
			return deniedOnce.Contains(permission) && CheckSelfPermission(permission) != Permission.Granted;
		}

		protected virtual void OnCreate(Bundle savedInstanceState) { }
		protected virtual void OnPostCreate(Bundle savedInstanceState) { }
		protected virtual void OnStart() { }
		protected virtual void OnRestart() { }
		protected virtual void OnResume() { }
		protected virtual void OnPostResume() { }
		protected virtual void OnPause() { }
		protected virtual void OnStop() { }
		protected virtual void OnDestroy() { }
		protected virtual void OnNewIntent(Intent intent) { }
		protected virtual void OnSaveInstanceState(Bundle outState) { }
		protected virtual void OnRestoreInstanceState(Bundle savedInstanceState) { }
		protected virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data) { }
		public virtual void OnBackPressed() { Finish(); }
		public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults) { }

		// Lifecycle entry points for the host (ActivityStack) and for subclasses of the stand-in.
		internal void HostCreate(Bundle state) { HostCreated = true; OnCreate(state); if (state != null) OnRestoreInstanceState(state); }
		internal void HostPostCreate(Bundle state) { OnPostCreate(state); }
		internal void HostStart(bool restart) { if (restart) OnRestart(); HostStarted = true; OnStart(); }
		internal void HostResume()
		{
			foreach (var r in HostPendingResults.ToList()) { HostPendingResults.Remove(r); r(); }
			HostResumed = true;
			OnResume();
			OnPostResume();
		}
		internal void HostPause() { HostResumed = false; OnPause(); }
		internal void HostStop() { HostStarted = false; OnStop(); }
		internal void HostDestroy() { IsDestroyed = true; OnDestroy(); }
		internal void HostNewIntent(Intent intent) { OnNewIntent(intent); }
		internal Bundle HostSaveState() { var b = new Bundle(); OnSaveInstanceState(b); return b; }
		internal void HostActivityResult(int requestCode, Result resultCode, Intent data) { OnActivityResult(requestCode, resultCode, data); }
		internal void HostAttach(Context app, Intent intent) { base.HostAttach(app); Intent = intent; }
	}

	public class Dialog : Java.Lang.Object, IDialogInterface
	{
		bool created;
		public Dialog(Context context) : this(context, 0) { }
		public Dialog(Context context, int themeResId) { Context = context; }
		public Context Context { get; }
		public bool IsShowing { get; private set; }
		public bool Cancelable { get; private set; } = true;

		// What the device shows and answers.
		public string HostTitle { get; set; }
		public string HostMessage { get; set; }
		public IList<string> HostItems { get; set; }
		public Action<int> HostItemClick { get; set; }
		public IList<(string Text, Action Click)> HostButtons { get; set; } = new List<(string Text, Action Click)>();
		public View HostView { get; set; }
		// Typed input for dialogs without a view to type into (date "yyyy-MM-dd", time "HH:mm").
		public Action<string> HostInput { get; set; }

		public void SetTitle(string title) { HostTitle = title; }
		public virtual void SetContentView(View view) { HostView = view; }
		public void SetCancelable(bool flag) { Cancelable = flag; }
		protected virtual void OnCreate(Bundle savedInstanceState) { }
		protected virtual void OnStart() { }
		protected virtual void OnStop() { }
		public virtual void Show()
		{
			if (IsShowing) return;
			if (Context is Activity a && (a.IsFinishing || a.IsDestroyed))
				throw new WindowManagerBadTokenException();
			if (!created) { created = true; OnCreate(null); }
			IsShowing = true;
			lock (DeviceHost.Dialogs) DeviceHost.Dialogs.Add(this);
			OnStart();
		}
		public virtual void Dismiss()
		{
			if (!IsShowing) return;
			IsShowing = false;
			lock (DeviceHost.Dialogs) DeviceHost.Dialogs.Remove(this);
			OnStop();
		}
		public virtual void Cancel()
		{
			if (!IsShowing) return;
			// Cancel here only dismisses; on Android it also sends the cancel message to the
			// dialog's cancel listener before dismissing.
			Dismiss();
		}
		public virtual void OnBackPressed() { if (Cancelable) Cancel(); }
	}

	public class AlertDialog : Dialog
	{
		readonly SortedDictionary<int, (string Text, Action Click)> buttons = new SortedDictionary<int, (string, Action)>();
		public AlertDialog(Context context) : base(context) { }
		public AlertDialog(Context context, int themeResId) : base(context, themeResId) { }
		public void SetMessage(string message) { HostMessage = message; }
		public void SetButton(int whichButton, string text, IDialogInterfaceOnClickListener listener)
		{
			SetButton(whichButton, text, listener == null ? (Action)null : () => listener.OnClick(this, whichButton));
		}
		public void SetButton(int whichButton, string text, EventHandler<DialogClickEventArgs> handler)
		{
			SetButton(whichButton, text, handler == null ? (Action)null : () => handler(this, new DialogClickEventArgs(whichButton)));
		}
		void SetButton(int which, string text, Action click)
		{
			buttons[which] = (text, () => { click?.Invoke(); Dismiss(); });
			HostButtons = buttons.Values.ToList();
		}

		public class Builder : Java.Lang.Object
		{
			readonly List<Action<AlertDialog>> steps = new List<Action<AlertDialog>>();
			public Builder(Context context) { Context = context; }
			public Context Context { get; }
			Builder Step(Action<AlertDialog> a) { steps.Add(a); return this; }
			public Builder SetTitle(string title) { return Step(d => d.SetTitle(title)); }
			public Builder SetMessage(string message) { return Step(d => d.SetMessage(message)); }
			public Builder SetCancelable(bool cancelable) { return Step(d => d.SetCancelable(cancelable)); }
			public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { return Step(d => d.SetButton((int)DialogButtonType.Positive, text, handler)); }
			public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) { return Step(d => d.SetButton((int)DialogButtonType.Negative, text, handler)); }
			public Builder SetAdapter(IListAdapter adapter, EventHandler<DialogClickEventArgs> handler)
			{
				return Step(d =>
				{
					d.HostItems = Enumerable.Range(0, adapter.Count).Select(i => ItemText(adapter, i)).ToList();
					d.HostItemClick = i => { handler?.Invoke(d, new DialogClickEventArgs(i)); d.Dismiss(); };
				});
			}
			static string ItemText(IListAdapter adapter, int i)
			{
				var v = adapter.GetView(i, null, null);
				var tv = v as TextView ?? v?.FindViewById<TextView>(Android.Resource.Id.Text1);
				return tv != null ? tv.Text : adapter.GetItem(i)?.ToString();
			}
			public AlertDialog Create()
			{
				var d = new AlertDialog(Context);
				foreach (var s in steps) s(d);
				return d;
			}
		}
	}

	public class ProgressDialog : AlertDialog
	{
		public ProgressDialog(Context context) : base(context) { }
		public bool Indeterminate { get; set; }
		public int Progress { get; set; }
		public int Max { get; set; } = 100;
		/// <summary>
		/// The style is ignored, so a ProgressDialog looks the same whether Spinner or Horizontal
		/// is asked for, unlike Android.
		/// </summary>
		public void SetProgressStyle(ProgressDialogStyle style) { }
	}

	public class DatePickerDialog : AlertDialog, IDialogInterfaceOnClickListener
	{
		readonly EventHandler<DateSetEventArgs> callBack;
		public DatePickerDialog(Context context, EventHandler<DateSetEventArgs> callBack, int year, int monthOfYear, int dayOfMonth) : base(context)
		{
			this.callBack = callBack;
			DatePicker = new DatePicker(context);
			DatePicker.DateTime = new DateTime(year, monthOfYear + 1, dayOfMonth);
			HostView = DatePicker;
			HostInput = s => DatePicker.DateTime = DateTime.ParseExact(s.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
			SetButton((int)DialogButtonType.Positive, "OK", this);
			SetButton((int)DialogButtonType.Negative, "Cancel", this);
		}
		public DatePicker DatePicker { get; }
		public virtual void OnClick(IDialogInterface dialog, int which)
		{
			if (which != (int)DialogButtonType.Positive) return;
			var d = DatePicker.DateTime;
			callBack?.Invoke(this, new DateSetEventArgs(DatePicker, d.Year, d.Month - 1, d.Day));
		}

		public class DateSetEventArgs : EventArgs
		{
			public DateSetEventArgs(DatePicker view, int year, int monthOfYear, int dayOfMonth) { View = view; Year = year; MonthOfYear = monthOfYear; DayOfMonth = dayOfMonth; }
			public DatePicker View { get; }
			public int Year { get; }
			public int MonthOfYear { get; }
			public int DayOfMonth { get; }
			public DateTime Date { get { return new DateTime(Year, MonthOfYear + 1, DayOfMonth); } }
		}
	}

	public class TimePickerDialog : AlertDialog, IDialogInterfaceOnClickListener
	{
		readonly EventHandler<TimeSetEventArgs> callBack;
		readonly TimePicker picker;
		int hour, minute;
		public TimePickerDialog(Context context, EventHandler<TimeSetEventArgs> callBack, int hourOfDay, int minute, bool is24HourView) : base(context)
		{
			this.callBack = callBack;
			hour = hourOfDay;
			this.minute = minute;
			// The picker is not set to hourOfDay and minute, and is24HourView is ignored, unlike
			// Android; the chosen time is kept only in hour and minute, which HostInput updates
			// through OnTimeChanged.
			picker = new TimePicker(context);
			HostView = picker;
			HostInput = s =>
			{
				var t = TimeSpan.ParseExact(s.Trim(), new[] { "h\\:mm", "hh\\:mm" }, CultureInfo.InvariantCulture);
				OnTimeChanged(picker, t.Hours, t.Minutes);
			};
			SetButton((int)DialogButtonType.Positive, "OK", this);
			SetButton((int)DialogButtonType.Negative, "Cancel", this);
		}
		public virtual void OnTimeChanged(TimePicker view, int hourOfDay, int minute) { hour = hourOfDay; this.minute = minute; }
		public virtual void OnClick(IDialogInterface dialog, int which)
		{
			if (which == (int)DialogButtonType.Positive) callBack?.Invoke(this, new TimeSetEventArgs(picker, hour, minute));
		}

		public class TimeSetEventArgs : EventArgs
		{
			public TimeSetEventArgs(TimePicker view, int hourOfDay, int minute) { View = view; HourOfDay = hourOfDay; Minute = minute; }
			public TimePicker View { get; }
			public int HourOfDay { get; }
			public int Minute { get; }
		}
	}

	public class PendingIntent : Java.Lang.Object, IParcelable
	{
		static readonly List<PendingIntent> all = new List<PendingIntent>();
		PendingIntent(int requestCode, Intent intent) { RequestCode = requestCode; Intent = intent; }
		public int RequestCode { get; }
		public Intent Intent { get; private set; }
		public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
		{
			lock (all)
			{
				// Two intents match here when their action, component type and data agree;
				// Android's Intent.filterEquals also compares MIME type, package and categories.
				var same = all.FirstOrDefault(p => p.RequestCode == requestCode && p.Intent.Action == intent.Action && p.Intent.HostComponentType == intent.HostComponentType && Equals(p.Intent.Data, intent.Data));
				if (same != null)
				{
					if ((flags & PendingIntentFlags.CancelCurrent) != 0) all.Remove(same);
					else { if ((flags & PendingIntentFlags.UpdateCurrent) != 0) same.Intent = new Intent(intent); return same; }
				}
				// NoCreate is not honoured: when nothing matches, a new PendingIntent is made,
				// whereas Android returns null. OneShot and Immutable have no effect here either.
				var p2 = new PendingIntent(requestCode, new Intent(intent));
				all.Add(p2);
				return p2;
			}
		}
		public void Send()
		{
			DeviceHost.StartActivity(Application.Context, new Intent(Intent).AddFlags(ActivityFlags.NewTask));
		}
		public void Cancel() { lock (all) all.Remove(this); }
	}

	public class NotificationChannel : Java.Lang.Object, IParcelable
	{
		public NotificationChannel(string id, string name, NotificationImportance importance) { Id = id; Name = name; Importance = importance; }
		public string Id { get; }
		public string Name { get; set; }
		public NotificationImportance Importance { get; set; }
	}

	public class Notification : Java.Lang.Object, IParcelable
	{
		public const string ExtraTitle = "android.title", ExtraText = "android.text";
		public Notification() { }
		public PendingIntent ContentIntent { get; set; }
		public Bundle Extras { get; set; } = new Bundle();
		public NotificationFlags Flags { get; set; }
		public int Color { get; set; }
		public int Icon { get; set; }
		public NotificationDefaults Defaults { get; set; }
		public int Priority { get; set; }
		public long When { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		public string ChannelId { get; set; }
		public string Tag { get; set; }
		public Action[] Actions { get; set; } = new Action[0];
		// The id it was posted with, and its texts, for the device.
		public int HostId { get; set; }
		public string HostTitle { get { return Extras.GetString(ExtraTitle); } }
		public string HostText { get { return Extras.GetString(ExtraText); } }
		// Opens the notification (action -1) or one of its actions, as a tap does.
		public void HostOpen(int action = -1)
		{
			var p = action < 0 ? ContentIntent : Actions[action].ActionIntent;
			p?.Send();
			if (action < 0 && (Flags & NotificationFlags.AutoCancel) != 0) NotificationManager.Remove(Tag, HostId);
		}

		public class Action : Java.Lang.Object
		{
			public Action(int icon, string title, PendingIntent intent) { Icon = icon; Title = title; ActionIntent = intent; }
			public int Icon { get; }
			public string Title { get; }
			public PendingIntent ActionIntent { get; }
		}
	}

	public class NotificationManager : Java.Lang.Object
	{
		static readonly Dictionary<string, NotificationChannel> channels = new Dictionary<string, NotificationChannel>();
		internal NotificationManager() { }
		/// <summary>
		/// A channel id that is already known keeps its first object; on Android, creating the
		/// channel again updates the existing channel's name and description.
		/// </summary>
		public void CreateNotificationChannel(NotificationChannel channel) { lock (channels) if (!channels.ContainsKey(channel.Id)) channels[channel.Id] = channel; }
		public NotificationChannel GetNotificationChannel(string channelId) { lock (channels) { NotificationChannel c; return channels.TryGetValue(channelId, out c) ? c : null; } }
		public void Notify(int id, Notification notification) { Notify(null, id, notification); }
		public void Notify(string tag, int id, Notification notification)
		{
			// On Android 8+ a notification posted to a missing channel is dropped.
			if (notification.ChannelId != null && GetNotificationChannel(notification.ChannelId) == null) return;
			// A notification with no channel id is still posted here, while Android 8 and later
			// drop it for apps that target those versions.
			notification.HostId = id;
			notification.Tag = tag;
			lock (DeviceHost.Notifications)
			{
				var i = DeviceHost.Notifications.FindIndex(n => n.HostId == id && n.Tag == tag);
				if (i >= 0) DeviceHost.Notifications[i] = notification; else DeviceHost.Notifications.Add(notification);
			}
		}
		public void Cancel(int id) { Remove(null, id); }
		public void Cancel(string tag, int id) { Remove(tag, id); }
		internal static void Remove(string tag, int id) { lock (DeviceHost.Notifications) DeviceHost.Notifications.RemoveAll(n => n.HostId == id && n.Tag == tag); }
	}
}
