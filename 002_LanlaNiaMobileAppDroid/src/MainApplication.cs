/*
 * Sets up the process once at startup: culture, service registrations, AppContext, cache cleanup,
 * background sync and push notifications. Services are registered before AppContext.TryInit, and
 * push registration happens only when TryInit reports a token. Token refreshes go to AppContext,
 * data pushes whose "content-available" value is "1" start a full sync, and unhandled exceptions
 * are logged as fatal.
 */
using System;
using System.Globalization;
using System.Threading;
using Android.App;
using Android.OS;
using Android.Runtime;
using AndroidX.AppCompat.App;
using Plugin.FirebasePushNotification;
using LanlaNia.MobileApp.Properties;

namespace LanlaNia.MobileApp.Droid
{
	[Application(Debuggable = false)]
	public class MainApplication : Application
	{
		private const bool kResetToken = false;

		public MainApplication(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
		{
		}

		public override void OnCreate()
		{
			base.OnCreate();
			AppCompatDelegate.CompatVectorFromResourcesEnabled = true;

			AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

			// Applied only when a custom culture exists, both to the current thread and as the
			// default for new threads.
			var customCulture = OSUtilities.GetCultureInfo();
			if (customCulture != null)
			{
				Thread.CurrentThread.CurrentCulture = customCulture;
				CultureInfo.DefaultThreadCurrentCulture = customCulture;
			}

			Services.Add<INetworkExceptionFilter>(NetworkExceptionFilter.Instance);
			Services.Add<IHttpMessageHandlerFactory>(HttpMessageHandlerFactory.Instance);
			Services.Add<IApplicationInfo>(Droid.ApplicationInfo.Instance);
			Services.Add<IDownloadManager>(DownloadManager.Init(this));
			Services.Add<IDebugLog>(DebugLog.Init(PackageName));

			var hasToken = AppContext.TryInit();

			// Removes cache files older than 30 days.
			AppContext.DeleteCacheFiles(DateTime.UtcNow.AddDays(-30));

			BackgroundSync.Init(this);

			CrossFirebasePushNotification.Current.OnTokenRefresh += CrossFirebasePushNotification_OnTokenRefresh;
			CrossFirebasePushNotification.Current.OnNotificationReceived += CrossFirebasePushNotification_OnNotificationReceived;

			// Notification channels exist only from API 26. Each channel is looked up first, so it
			// is created only once.
			if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
			{
				var manager = AndroidX.Core.App.NotificationManagerCompat.From(this);
				var notificationChannelId = PackageName + ".newTasksAlerts";
				var channel = manager.GetNotificationChannel(notificationChannelId);
				if (channel == null)
				{
					channel = new NotificationChannel(notificationChannelId, Res.NewTaskAndAlertsChannelName, NotificationImportance.Default); // #682
					manager.CreateNotificationChannel(channel);
				}
				FirebasePushNotificationManager.DefaultNotificationChannelId = notificationChannelId;
				FirebasePushNotificationManager.DefaultNotificationChannelName = Res.NewTaskAndAlertsChannelName;

				var loginConfirmationId = PackageName + ".secondFactor";
				var loginConfirmationChannel = manager.GetNotificationChannel(loginConfirmationId);
				if (loginConfirmationChannel == null)
				{
					loginConfirmationChannel = new NotificationChannel(loginConfirmationId, Res.LoginConfirmationChannelName, NotificationImportance.High); // #2141
					manager.CreateNotificationChannel(loginConfirmationChannel);
				}
			}

			FirebasePushNotificationManager.Initialize(this, false, false, false);
			// Registration happens only when TryInit found a token.
			if (hasToken)
				CrossFirebasePushNotification.Current.RegisterForPushNotifications();

			DebugLog.Log("PUSH: has token");
		}

		private static async void CrossFirebasePushNotification_OnTokenRefresh(object sender, FirebasePushNotificationTokenEventArgs data)
		{
			DebugLog.Log("PUSH: Got new token ");
			await AppContext.RegisterDeviceNotificationToken(data.Token);
		}

		private static void CrossFirebasePushNotification_OnNotificationReceived(object sender, FirebasePushNotificationDataEventArgs data)
		{
			if (data.Data.TryGetValue("content-available", out var value) && "1".Equals(value))
			{
				DebugLog.Log("PUSH: Got notification");
				BackgroundSync.StartSyncNow(send: true, receive: true);
			}
		}

		private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs args)
		{
			if (args.ExceptionObject is System.Exception e)
			{
				// For a Java proxy throwable the inner exception is logged in its place, when one
				// exists.
				if (e.GetType().FullName == "Android.Runtime.JavaProxyThrowable")
					e = e.InnerException ?? e;

				AppContext.LogError(e, fatal: true);
			}
		}
	}
}
