/*
 * Exposes the sync adapter that Android runs for the app's account and authority, and posts a
 * notification with its results. The system binds to the service, takes the adapter's binder, and
 * calls OnPerformSync on a worker thread with the extras from BackgroundSync.StartSyncNow, or with
 * none for periodic syncs. That method blocks on AppContext.DoSendReceive, notifies when
 * AppContext.GetNotificationText yields text, and then re-registers the periodic sync.
 */
using System;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Graphics;
using AndroidX.Core.App;

namespace LanlaNia.MobileApp.Droid {
	[Service(Exported = true)]
	[IntentFilter(new[] { BackgroundSyncAdapter.AdapterName })]
	[MetaData(BackgroundSyncAdapter.AdapterName, Resource = "@xml/syncadapter")]
	public class BackgroundSyncAdapterFactoryService : Service {
		public class BackgroundSyncAdapter : AbstractThreadedSyncAdapter {
			public const string AdapterName = "android.content.SyncAdapter";
			private NotificationManager notificationManager;

			private readonly Context context;

			public BackgroundSyncAdapter(Context context, bool autoInitialize) : base(context, autoInitialize) {
				this.context = context;
			}

			public BackgroundSyncAdapter(Context context, bool autoInitialize, bool allowParallelSyncs) : base(context, autoInitialize, allowParallelSyncs) {
				this.context = context;
			}

			public override void OnPerformSync(Android.Accounts.Account account, Bundle extras, string authority, ContentProviderClient provider, SyncResult syncResult) {
				// These defaults mean that a sync with no extras, such as a periodic one, both
				// sends and receives without forcing a requery.
				bool doSend = extras.GetBoolean("doSend", true);
				bool doReceive = extras.GetBoolean("doReceive", true);
				bool forceRequery = extras.GetBoolean("forceRequery", false);

				// .Result blocks this sync thread until the task ends, so the notification and the
				// rescheduling below happen after the work is done.
				var counts = AppContext.DoSendReceive(doSend, doReceive, forceRequery).Result;
	
				SendNotification(counts);
				BackgroundSync.RestartPeriodicSync();
			}

			private void SendNotification(Tuple<int, int> counts) {
				string text = AppContext.GetNotificationText(counts);

				if (text == null) {
					return;
				}

				string description = context.ApplicationInfo.LoadLabel(context.PackageManager);
				string notificationChannelId = context.ApplicationInfo.PackageName + ".newTasksAlerts";
				// Both intents differ only in their extras, which Intent equality ignores. The
				// separate request codes 1 and 2 keep the two PendingIntents apart, and
				// UpdateCurrent refreshes their extras.
				Intent inboxIntent = new Intent(context, typeof(MainActivity)).PutExtra("boxType", (int)TaskState.Inbox);
				Intent alertsIntent = new Intent(context, typeof(MainActivity)).PutExtra("boxType", (int)TaskState.Sticky);
				PendingIntent inboxPendingIntent = PendingIntent.GetActivity(context, 1, inboxIntent, PendingIntentFlags.UpdateCurrent);
				PendingIntent alertsPendingIntent = PendingIntent.GetActivity(context, 2, alertsIntent, PendingIntentFlags.UpdateCurrent);
				// Tapping opens the alerts box when Item1 is zero and the inbox otherwise. When
				// both counts are above zero, two action buttons offer each box.
				NotificationCompat.Builder builder = new NotificationCompat.Builder(context, notificationChannelId)
					.SetColor(new Color(196, 24, 27))
					.SetSmallIcon(Resource.Drawable.ic_notification)
					.SetAutoCancel(true)
					.SetDefaults((int)NotificationDefaults.Sound)
					.SetPriority((int)NotificationPriority.Default)
					.SetContentIntent(counts.Item1 == 0 ? alertsPendingIntent : inboxPendingIntent);

				if (counts.Item1 > 0 && counts.Item2 > 0) {
					builder.AddAction(0, Properties.Res.TitleInbox, inboxPendingIntent)
						.AddAction(0, Properties.Res.TitleAlerts, alertsPendingIntent);
				}
				// From Nougat the system shows the app label itself, so the text becomes the
				// title.
				if (Build.VERSION.SdkInt >= BuildVersionCodes.N) {
					builder.SetContentTitle(text);
				} else {
					builder.SetContentTitle(description).SetContentText(text);
				}
				// The manager, and from Oreo the channel, are fetched or created once per adapter
				// instance. On those versions the channel must exist before Notify is called.
				if (notificationManager == null) {
					notificationManager = (NotificationManager)context.GetSystemService(Context.NotificationService);
					if (Build.VERSION.SdkInt >= BuildVersionCodes.O) {
						NotificationChannel channel = notificationManager.GetNotificationChannel(notificationChannelId);

						if (channel == null) {
							channel = new NotificationChannel(notificationChannelId, description, NotificationImportance.Default);
							notificationManager.CreateNotificationChannel(channel);
						}
					}
				}
				// The fixed id of 0 makes each result replace the previous notification instead of
				// stacking.
				notificationManager.Notify(0, builder.Build());
			}
		}

		private static readonly object syncAdapterLock = new object();
		private static BackgroundSyncAdapter syncAdapter = null;

		public override void OnCreate() {
			lock (syncAdapterLock) {
				// Each service creation builds a new adapter over the application context, and
				// OnBind returns the binder of the latest one.
				syncAdapter = new BackgroundSyncAdapter(ApplicationContext, true);
			}
		}

		public override IBinder OnBind(Intent intent) {
			return syncAdapter.SyncAdapterBinder;
		}
	}
}
