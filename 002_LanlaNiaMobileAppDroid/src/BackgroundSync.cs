/*
 * Registers the app's single sync account and drives the system sync manager for it. Init must run
 * first, because it sets the content authority and the interval that the other two methods read.
 */
using System;

using Android.Accounts;
using Android.Content;
using Android.OS;
using Plugin.FirebasePushNotification;

namespace LanlaNia.MobileApp.Droid
{
	public static class BackgroundSync {
		private static readonly Account DefaultAccount = new Account(ApplicationInfo.AppName, Android.App.Application.Context.PackageName);
		private static long syncInterval;
		private static string contentAuthority;

		public static void Init(Context context) {
			contentAuthority = context.Resources.GetString(Resource.String.contentAuthority);

			AccountManager am = AccountManager.Get(context);

			// AddAccountExplicitly returns true only when the account is newly added, so the
			// syncable and automatic-sync flags are set once rather than on every start.
			if (am.AddAccountExplicitly(DefaultAccount, null, null)) {
				ContentResolver.SetIsSyncable(DefaultAccount, contentAuthority, 1);
				ContentResolver.SetSyncAutomatically(DefaultAccount, contentAuthority, true);
			}
			// The interval is in seconds: 3600 when push notifications are supported, and 300
			// otherwise.
			syncInterval = (long)(CrossFirebasePushNotification.IsSupported ? TimeSpan.FromHours(1) : TimeSpan.FromMinutes(5)).TotalSeconds;
		}

		public static void RestartPeriodicSync() {
			ContentResolver.AddPeriodicSync(DefaultAccount, contentAuthority, Bundle.Empty, syncInterval);
		}

		public static void StartSyncNow(bool send, bool receive, bool forceRequery = false) {
			Bundle bundle = new Bundle();

			bundle.PutBoolean("force", true);
			bundle.PutBoolean("expedited", true);
			bundle.PutBoolean("doSend", send);
			bundle.PutBoolean("doReceive", receive);
			bundle.PutBoolean("forceRequery", forceRequery);
			// Cancelling first drops any pending sync, so the request below with these extras is
			// the one that runs.
			ContentResolver.CancelSync(DefaultAccount, contentAuthority);
			ContentResolver.RequestSync(DefaultAccount, contentAuthority, bundle);
		}
	}
}
