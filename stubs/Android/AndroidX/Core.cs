// Stand-in for AndroidX.Core.* and AndroidX.LocalBroadcastManager (no Android SDK here): only the members the app uses.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Stubs;
using Android.Views;

namespace AndroidX.Core.App
{
	public class ComponentActivity : Activity { }

	public class ActivityCompat : AndroidX.Core.Content.ContextCompat
	{
		public static void RequestPermissions(Activity activity, string[] permissions, int requestCode) { activity.RequestPermissions(permissions, requestCode); }
		public static bool ShouldShowRequestPermissionRationale(Activity activity, string permission) { return activity.ShouldShowRequestPermissionRationale(permission); }
	}

	// Work is handled one item at a time on a background thread by the running service of that class, which stops when its queue is empty.
	public abstract class JobIntentService : Service
	{
		readonly Queue<Intent> queue = new Queue<Intent>();
		bool busy;
		public override IBinder OnBind(Intent intent) { return null; }
		protected abstract void OnHandleWork(Intent intent);
		public static void EnqueueWork(Context context, Java.Lang.Class cls, int jobId, Intent work)
		{
			DeviceHost.Post(() =>
			{
				var s = (JobIntentService)DeviceHost.CreateService(cls.Type);
				lock (s.queue) s.queue.Enqueue(work);
				s.Continue();
			});
		}
		void Continue()
		{
			lock (queue)
			{
				if (busy) return;
				if (queue.Count == 0) { DeviceHost.StopService(this); return; }
				busy = true;
			}
			DeviceHost.RunBackground(() =>
			{
				try
				{
					for (var next = Next(); next != null; next = Next()) OnHandleWork(next);
				}
				finally
				{
					lock (queue) busy = false;
					DeviceHost.Post(Continue);
				}
			});
		}
		Intent Next() { lock (queue) return queue.Count > 0 ? queue.Dequeue() : null; }
	}

	public class NotificationCompat : Java.Lang.Object
	{
		public class Builder : Java.Lang.Object
		{
			readonly Notification n = new Notification();
			readonly List<Notification.Action> actions = new List<Notification.Action>();
			public Builder(Context context, string channelId) { n.ChannelId = channelId; }
			public Builder SetContentTitle(string title) { n.Extras.PutString(Notification.ExtraTitle, title); return this; }
			public Builder SetContentText(string text) { n.Extras.PutString(Notification.ExtraText, text); return this; }
			public Builder SetSmallIcon(int icon) { n.Icon = icon; return this; }
			public Builder SetColor(int argb) { n.Color = argb; return this; }
			public Builder SetAutoCancel(bool autoCancel) { n.Flags = autoCancel ? n.Flags | NotificationFlags.AutoCancel : n.Flags & ~NotificationFlags.AutoCancel; return this; }
			public Builder SetDefaults(int defaults) { n.Defaults = (NotificationDefaults)defaults; return this; }
			public Builder SetPriority(int pri) { n.Priority = pri; return this; }
			public Builder SetContentIntent(PendingIntent intent) { n.ContentIntent = intent; return this; }
			public Builder AddAction(int icon, string title, PendingIntent intent) { actions.Add(new Notification.Action(icon, title, intent)); return this; }
			public Notification Build()
			{
				var r = new Notification { ChannelId = n.ChannelId, Extras = new Bundle(n.Extras), Icon = n.Icon, Color = n.Color, Flags = n.Flags, Defaults = n.Defaults, Priority = n.Priority, ContentIntent = n.ContentIntent };
				r.Actions = actions.ToArray();
				return r;
			}
		}
	}

	public class NotificationManagerCompat : Java.Lang.Object
	{
		readonly NotificationManager manager;
		NotificationManagerCompat(Context context) { manager = (NotificationManager)context.GetSystemService(Context.NotificationService); }
		public static NotificationManagerCompat From(Context context) { return new NotificationManagerCompat(context); }
		public void CreateNotificationChannel(NotificationChannel channel) { manager.CreateNotificationChannel(channel); }
		public NotificationChannel GetNotificationChannel(string channelId) { return manager.GetNotificationChannel(channelId); }
		public void Notify(int id, Notification notification) { manager.Notify(id, notification); }
		public void Cancel(int id) { manager.Cancel(id); }
	}
}

namespace AndroidX.Core.Content
{
	public class ContextCompat : Java.Lang.Object
	{
		public static Permission CheckSelfPermission(Context context, string permission) { return context.CheckSelfPermission(permission); }
	}

	// As FileProvider does: the manifest's <provider> of that authority names its paths resource (res/xml); a file under one of those roots is shared as content://{authority}/{root name}/{path under the root}.
	public class FileProvider : Java.Lang.Object
	{
		public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
		{
			var paths = AppManifest.ProviderMetaData(authority, "android.support.FILE_PROVIDER_PATHS") ?? throw new Java.Lang.IllegalArgumentException("Couldn't find meta-data for provider with authority " + authority);
			var xml = DeviceHost.ResourceFile("xml", paths.Substring(paths.IndexOf('/') + 1)) ?? throw new Java.Lang.IllegalArgumentException("Missing " + paths);
			var full = System.IO.Path.GetFullPath(file.AbsolutePath);
			foreach (var e in System.Xml.Linq.XDocument.Load(xml).Root.Elements())
			{
				// Only cache-path, files-path and root-path elements count here; external-path and
				// the other external roots, which Android's FileProvider maps, are skipped, so a
				// file under them only gets the final exception.
				var top = e.Name.LocalName == "cache-path" ? context.CacheDir.AbsolutePath : e.Name.LocalName == "files-path" ? System.IO.Path.Combine(DeviceHost.StoragePath, "files") : e.Name.LocalName == "root-path" ? "/" : null;
				if (top == null) continue;
				var root = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(System.IO.Path.Combine(top, (string)e.Attribute("path") ?? "")));
				if (!full.StartsWith(root + "/")) continue;
				var rest = string.Join("/", full.Substring(root.Length + 1).Split('/').Select(System.Uri.EscapeDataString));
				return Android.Net.Uri.Parse("content://" + authority + "/" + System.Uri.EscapeDataString((string)e.Attribute("name")) + "/" + rest);
			}
			throw new Java.Lang.IllegalArgumentException("Failed to find configured root that contains " + full);
		}
	}
}

namespace AndroidX.Core.Graphics
{
	public class ColorUtils : Java.Lang.Object
	{
		public static int SetAlphaComponent(int color, int alpha)
		{
			// Throws ArgumentException here, where AndroidX throws IllegalArgumentException.
			if (alpha < 0 || alpha > 255) throw new ArgumentException("alpha must be between 0 and 255.");
			return (color & 0x00ffffff) | (alpha << 24);
		}
		public static int CompositeColors(int foreground, int background)
		{
			int fa = (foreground >> 24) & 255, ba = (background >> 24) & 255;
			var a = 255 - (255 - ba) * (255 - fa) / 255;
			int C(int shift)
			{
				if (a == 0) return 0;
				return (255 * ((foreground >> shift) & 255) * fa + ((background >> shift) & 255) * ba * (255 - fa)) / (a * 255);
			}
			return (a << 24) | (C(16) << 16) | (C(8) << 8) | C(0);
		}
	}
}

namespace AndroidX.Core.Graphics.Drawable
{
	public class DrawableCompat : Java.Lang.Object
	{
		public static global::Android.Graphics.Drawables.Drawable Wrap(global::Android.Graphics.Drawables.Drawable drawable) { return drawable; }
		public static void SetTintList(global::Android.Graphics.Drawables.Drawable drawable, ColorStateList tint) { drawable.SetTintList(tint); }
		public static void SetTintMode(global::Android.Graphics.Drawables.Drawable drawable, global::Android.Graphics.PorterDuff.Mode mode) { drawable.SetTintMode(mode); }
	}
}

namespace AndroidX.Core.View
{
	public class GravityCompat : Java.Lang.Object
	{
		public const int Start = 8388611, End = 8388613;
	}

	public class ViewCompat : Java.Lang.Object
	{
		/// <summary>
		/// With no background this stub does nothing, unlike Android's view, which keeps the tint
		/// list and applies it to a background set later.
		/// </summary>
		public static void SetBackgroundTintList(global::Android.Views.View view, ColorStateList tintList) { view.Background?.SetTintList(tintList); }
	}

	// A down then an up is a tap; a press that turns into a long press ends with a cancel, and is no tap.
	public class GestureDetectorCompat : Java.Lang.Object
	{
		readonly GestureDetector.IOnGestureListener listener;
		bool down;
		public GestureDetectorCompat(Context context, GestureDetector.IOnGestureListener listener) { this.listener = listener; }
		public bool OnTouchEvent(MotionEvent e)
		{
			switch (e.Action)
			{
				case MotionEventActions.Down:
					down = true;
					return listener.OnDown(e);
				case MotionEventActions.Up:
					if (!down) return false;
					down = false;
					return listener.OnSingleTapUp(e);
				default:
					// Any other action, even a small move within touch slop, cancels the tap here,
					// and no scroll, fling, long press or double tap is ever reported, unlike
					// Android's detector.
					down = false;
					return false;
			}
		}
	}
}

namespace AndroidX.LocalBroadcastManager.Content
{
	public class LocalBroadcastManager : Java.Lang.Object
	{
		static LocalBroadcastManager instance;
		readonly Context context;
		readonly List<(BroadcastReceiver Receiver, IntentFilter Filter)> receivers = new List<(BroadcastReceiver, IntentFilter)>();
		LocalBroadcastManager(Context context) { this.context = context; }
		public static LocalBroadcastManager GetInstance(Context context)
		{
			lock (typeof(LocalBroadcastManager)) return instance ?? (instance = new LocalBroadcastManager(context.ApplicationContext));
		}
		public void RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) { lock (receivers) receivers.Add((receiver, filter)); }
		public void UnregisterReceiver(BroadcastReceiver receiver) { lock (receivers) receivers.RemoveAll(r => r.Receiver == receiver); }
		// Each matching receiver gets the intent on the UI loop.
		public bool SendBroadcast(Intent intent)
		{
			List<BroadcastReceiver> matched;
			// Receivers match on the action alone here; Android's LocalBroadcastManager matches
			// the whole filter, with data type, scheme and categories.
			lock (receivers) matched = receivers.Where(r => r.Filter.HasAction(intent.Action)).Select(r => r.Receiver).ToList();
			foreach (var r in matched)
				DeviceHost.Post(() => { lock (receivers) if (!receivers.Any(x => x.Receiver == r)) return; r.OnReceive(context, intent); });
			return matched.Count > 0;
		}
	}
}
