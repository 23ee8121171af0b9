// Stand-in for Xamarin.Essentials, Plugin.FirebasePushNotification, Plugin.Media and Xamarin.Android.Net (no Android SDK, no Firebase here): only the members the app uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Stubs;

namespace Xamarin.Essentials
{
	public enum NetworkAccess { Unknown = 0, None = 1, Local = 2, ConstrainedInternet = 3, Internet = 4 }

	public class ConnectivityChangedEventArgs : EventArgs
	{
		public ConnectivityChangedEventArgs(NetworkAccess access) { NetworkAccess = access; }
		public NetworkAccess NetworkAccess { get; }
	}

	public static class Connectivity
	{
		static EventHandler<ConnectivityChangedEventArgs> changed;
		static bool hooked;
		/// <summary>
		/// Reports only Internet or None, from DeviceHost.Online, where Xamarin.Essentials can also
		/// report Local, ConstrainedInternet or Unknown.
		/// </summary>
		public static NetworkAccess NetworkAccess { get { return DeviceHost.Online ? NetworkAccess.Internet : NetworkAccess.None; } }
		public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged
		{
			add
			{
				lock (typeof(Connectivity))
				{
					if (!hooked) { hooked = true; DeviceHost.OnlineChanged += Raise; }
					changed += value;
				}
			}
			remove { lock (typeof(Connectivity)) changed -= value; }
		}
		static void Raise()
		{
			var access = NetworkAccess;
			DeviceHost.Post(() => changed?.Invoke(null, new ConnectivityChangedEventArgs(access)));
		}
	}

	public static class Platform
	{
		/// <summary>
		/// Both bodies are empty, where Xamarin.Essentials tracks the current activity in Init and
		/// completes pending permission requests in OnRequestPermissionsResult.
		/// </summary>
		public static void Init(Activity activity, Bundle bundle) { }
		public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }
	}

	// Kept in a file under the device's storage, so keys survive a restart.
	public static class SecureStorage
	{
		static readonly object gate = new object();
		static string FilePath { get { return Path.Combine(DeviceHost.StoragePath, "secure_storage.json"); } }
		static Dictionary<string, string> Read()
		{
			// Values are kept as JSON text in a file, where Xamarin.Essentials encrypts them with
			// a key from the Android KeyStore before storing them.
			return File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) : new Dictionary<string, string>();
		}
		static void Write(Dictionary<string, string> d) { File.WriteAllText(FilePath, JsonSerializer.Serialize(d)); }
		public static Task<string> GetAsync(string key)
		{
			if (string.IsNullOrWhiteSpace(key)) throw new ArgumentNullException(nameof(key));
			lock (gate) { string v; return Task.FromResult(Read().TryGetValue(key, out v) ? v : null); }
		}
		public static Task SetAsync(string key, string value)
		{
			if (string.IsNullOrWhiteSpace(key)) throw new ArgumentNullException(nameof(key));
			if (value == null) throw new ArgumentNullException(nameof(value));
			lock (gate) { var d = Read(); d[key] = value; Write(d); }
			return Task.CompletedTask;
		}
		public static bool Remove(string key)
		{
			lock (gate) { var d = Read(); var r = d.Remove(key); if (r) Write(d); return r; }
		}
	}
}

namespace Plugin.FirebasePushNotification
{
	public delegate void FirebasePushNotificationTokenEventHandler(object source, FirebasePushNotificationTokenEventArgs e);
	public delegate void FirebasePushNotificationDataEventHandler(object source, FirebasePushNotificationDataEventArgs e);

	public class FirebasePushNotificationTokenEventArgs : EventArgs
	{
		public FirebasePushNotificationTokenEventArgs(string token) { Token = token; }
		public string Token { get; }
	}

	public class FirebasePushNotificationDataEventArgs : EventArgs
	{
		public FirebasePushNotificationDataEventArgs(IDictionary<string, object> data) { Data = data; }
		public IDictionary<string, object> Data { get; }
	}

	public interface IFirebasePushNotification
	{
		string Token { get; }
		event FirebasePushNotificationTokenEventHandler OnTokenRefresh;
		event FirebasePushNotificationDataEventHandler OnNotificationReceived;
		void RegisterForPushNotifications();
		void UnregisterForPushNotifications();
	}

	public static class CrossFirebasePushNotification
	{
		public static bool IsSupported { get { return true; } }
		public static IFirebasePushNotification Current { get { return FirebasePushNotificationManager.Instance; } }
	}

	// The push service: a token kept under the device's storage (issued on registration, replaced by DeviceHost.PushToken), messages from DeviceHost.Push.
	public class FirebasePushNotificationManager : IFirebasePushNotification
	{
		internal static readonly FirebasePushNotificationManager Instance = new FirebasePushNotificationManager();
		static string TokenFile { get { return Path.Combine(DeviceHost.StoragePath, "push_token"); } }
		public static string DefaultNotificationChannelId { get; set; } = "FirebasePushNotificationChannel";
		public static string DefaultNotificationChannelName { get; set; } = "General";
		public static bool HostRegistered { get; private set; }

		public string Token { get { return File.Exists(TokenFile) ? File.ReadAllText(TokenFile) : null; } }
		public event FirebasePushNotificationTokenEventHandler OnTokenRefresh;
		public event FirebasePushNotificationDataEventHandler OnNotificationReceived;

		public static void Initialize(Context context, bool resetToken, bool createDefaultNotificationChannel = true, bool autoRegistration = true)
		{
			if (resetToken && File.Exists(TokenFile)) File.Delete(TokenFile);
			if (createDefaultNotificationChannel)
				((NotificationManager)context.GetSystemService(Context.NotificationService)).CreateNotificationChannel(new NotificationChannel(DefaultNotificationChannelId, DefaultNotificationChannelName, NotificationImportance.Default));
			if (autoRegistration) Instance.RegisterForPushNotifications();
		}
		/// <summary>
		/// Empty body, where the plugin reads notification extras from the intent to raise its
		/// notification-opened event.
		/// </summary>
		public static void ProcessIntent(Activity activity, Intent intent, bool enableDelayedResponse = true, bool resumeNotificationHandling = false) { }

		public void RegisterForPushNotifications()
		{
			HostRegistered = true;
			// The token is built locally from two Guids rather than issued by Firebase.
			if (Token == null) SetToken(Guid.NewGuid().ToString("N") + ":APA91b" + Guid.NewGuid().ToString("N"));
		}
		public void UnregisterForPushNotifications()
		{
			HostRegistered = false;
			if (File.Exists(TokenFile)) File.Delete(TokenFile);
		}
		void SetToken(string token)
		{
			File.WriteAllText(TokenFile, token);
			DeviceHost.Post(() => OnTokenRefresh?.Invoke(this, new FirebasePushNotificationTokenEventArgs(token)));
		}
		internal static void DeliverToken(string token) { Instance.SetToken(token); }
		// A data message; dropped while the app is not registered.
		internal static bool Deliver(IDictionary<string, object> data)
		{
			if (!HostRegistered) return false;
			DeviceHost.RunBackground(() => Instance.OnNotificationReceived?.Invoke(Instance, new FirebasePushNotificationDataEventArgs(data)));
			return true;
		}
	}
}

namespace Plugin.Media
{
	public interface IMedia
	{
		bool IsCameraAvailable { get; }
		bool IsTakePhotoSupported { get; }
	}

	public static class CrossMedia
	{
		class Media : IMedia
		{
			public bool IsCameraAvailable { get { return PackageManager.HostFeatures.Contains(PackageManager.FeatureCamera); } }
			/// <summary>
			/// Always true, with no check of the device.
			/// </summary>
			public bool IsTakePhotoSupported { get { return true; } }
		}
		public static IMedia Current { get; } = new Media();
	}

	// The camera: waits for the device's Pick(path), copies that picture to the intent's "path" and returns it (extras "path" as a file Uri, "action").
	public class MediaPickerActivity : Activity
	{
		public MediaPickerActivity() { }
		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			var action = Intent.GetStringExtra("action") ?? Android.Provider.MediaStore.ActionImageCapture;
			var target = Intent.GetStringExtra("path");
			DeviceHost.WaitForPick(this, action == Android.Provider.MediaStore.ActionImageCapture ? "photo" : "media", picked =>
			{
				var path = target ?? picked;
				if (target != null)
				{
					Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target)));
					File.Copy(picked, target, true);
				}
				var uri = Android.Net.Uri.FromFile(new Java.IO.File(path));
				SetResult(Result.Ok, new Intent().SetData(uri).PutExtra("path", uri).PutExtra("action", action));
				Finish();
			});
		}
	}
}

namespace Xamarin.Android.Net
{
	// The platform HTTP handler: failures surface as the Java exceptions the Android handler throws.
	public class AndroidClientHandler : HttpClientHandler
	{
		protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
		{
			var host = request.RequestUri?.Host;
			if (!DeviceHost.Online) throw new Java.Net.UnknownHostException("Unable to resolve host \"" + host + "\": No address associated with hostname");
			DeviceHost.BackgroundStarted();
			try
			{
				return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
			}
			catch (HttpRequestException e)
			{
				throw Map(e, request.RequestUri);
			}
			catch (TaskCanceledException e) when (!cancellationToken.IsCancellationRequested)
			{
				throw new Java.Net.SocketTimeoutException("timeout", e);
			}
			finally
			{
				DeviceHost.BackgroundEnded();
			}
		}

		static Exception Map(HttpRequestException e, System.Uri uri)
		{
			var where = "/" + uri?.Host + ":" + uri?.Port;
			var socket = e.InnerException as SocketException ?? e.InnerException?.InnerException as SocketException;
			if (e.HttpRequestError == HttpRequestError.NameResolutionError || socket?.SocketErrorCode == SocketError.HostNotFound || socket?.SocketErrorCode == SocketError.NoData)
				return new Java.Net.UnknownHostException("Unable to resolve host \"" + uri?.Host + "\": No address associated with hostname", e);
			if (socket?.SocketErrorCode == SocketError.TimedOut)
				return new Java.Net.SocketTimeoutException("failed to connect to " + where + " after 10000ms", e);
			if (socket?.SocketErrorCode == SocketError.ConnectionReset || socket?.SocketErrorCode == SocketError.ConnectionAborted)
				return new Java.Net.SocketException("Connection reset", e);
			if (e.HttpRequestError == HttpRequestError.ConnectionError || socket != null)
				return new Java.Net.ConnectException("Failed to connect to " + where, e);
			if (e.HttpRequestError == HttpRequestError.SecureConnectionError || e.InnerException is AuthenticationException)
				return new Javax.Net.Ssl.SSLHandshakeException("java.security.cert.CertPathValidatorException: Trust anchor for certification path not found.", e);
			if (e.HttpRequestError == HttpRequestError.ResponseEnded)
				return new Java.IO.IOException("unexpected end of stream on Connection{" + uri?.Host + ":" + uri?.Port + "}", e);
			return new Java.IO.IOException(e.Message, e);
		}
	}
}
