/*
 * Shows a translucent screen that waits for a device location and returns its latitude and
 * longitude to the caller as result extras. OnStart begins tracking and arms a timer, and each fix
 * passes through OnLocationChanged, which records it, shows its accuracy and finishes at once when
 * it is accurate enough. If that has not happened after 30 seconds, the timer checks every second
 * for any fix and then shows the accept button, so the user can take a less accurate one. OnStop
 * cancels the timer and stops tracking.
 */
using System;

using Android.App;
using Android.Content.PM;
using Android.Locations;
using Android.OS;
using Android.Runtime;
using Android.Widget;

using AndroidX.AppCompat.App;

using Permission = Android.Content.PM.Permission;

using LanlaNia.MobileApp.Properties;

using Xamarin.Controls;

namespace LanlaNia.MobileApp.Droid
{
	using Location = Android.Locations.Location;
	[Activity(Theme = "@style/AppTheme.Translucent", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
	public partial class LocationActivity : AppCompatActivity
	{
		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			SetContentView(Resource.Layout.location_view);
			acceptButton = FindViewById<Button>(Resource.Id.button_accept);
			acceptButton.Click += AcceptButton_Click;
			statusText = FindViewById<TextView>(Resource.Id.text_status);
			statusText.Text = Res.MessageAcquiringLocation;
		}
		void AcceptButton_Click(object sender, EventArgs e)
		{
			SetResult();
		}

		protected override void OnStart()
		{
			base.OnStart();
			StartLocationTracking(false);
			// The handler is bound to the main looper, so TryShowAcceptButton runs on the UI
			// thread, where it may change the button's visibility.
			handler = new Handler(Looper.MainLooper);
			const long timeout = 30000L; // 30 seconds is enough. Let user tap 'ACCEPT' after that
			handler.PostDelayed(TryShowAcceptButton, timeout);
		}

		protected override void OnStop()
		{
			// The handler is already null once the accept button has been shown, and setting it to
			// null here also ends the one-second retry chain, since TryShowAcceptButton only
			// reposts while it is set.
			if (handler != null)
			{
				handler.RemoveCallbacks(TryShowAcceptButton);
				handler = null;
			}
			LocationManager.StopTracking(OnLocationChanged);
			base.OnStop();
		}

		protected override void OnDestroy()
		{
			acceptButton.Click -= AcceptButton_Click;
			acceptButton = null;
			statusText = null;
			base.OnDestroy();
		}

		void TryShowAcceptButton()
		{
			// With no fix at the 30-second mark, this reposts itself every 1000 ms until a fix
			// arrives or OnStop clears the handler.
			if (lastLocation != null)
			{
				var button = acceptButton; if (button != null)
					button.Visibility = Android.Views.ViewStates.Visible;
				if (handler != null)
				{
					handler.RemoveCallbacks(TryShowAcceptButton);
					handler = null;
				}
			}
			else
			{ // Try longer
				if (handler != null)
					handler.PostDelayed(TryShowAcceptButton, 1000); // 1 second
			}
		}

		public override void OnRequestPermissionsResult(int requestCode, string[] permissions,[GeneratedEnum] Permission[] grantResults)
		{
			PermissionRequester.OnRequestPermissionsResult(requestCode, permissions, grantResults);
		}

		Handler handler = null;
		Location lastLocation = null;
		TextView statusText = null;
		Button acceptButton = null;

		/// <summary>
		/// RunOnUiThread is used because this may be called off the UI thread. Accuracy is rounded
		/// to one decimal before the test: 30.04 becomes 30.0 and is accepted, while 30.06 becomes
		/// 30.1 and is not.
		/// </summary>
		public bool OnLocationChanged(Location location)
		{
			lastLocation = location;
			var accuracy = Math.Round(location.Accuracy, 1);
			var statusMessage = string.Format(Res.MessageLocationAccuracy, accuracy);
			RunOnUiThread(() => {
				statusText.Text = statusMessage;
			});
			const double approximateAccuracy = 30;
			if (accuracy <= approximateAccuracy)
			{
				SetResult();
				return true;
			}
			return false;
		}

		/// <summary>
		/// Without any fix the activity finishes without setting a result, so the caller gets the
		/// default canceled result.
		/// </summary>
		void SetResult()
		{
			if (lastLocation != null)
			{
				var data = new Android.Content.Intent();
				data.PutExtra("latitude", lastLocation.Latitude);
				data.PutExtra("longitude", lastLocation.Longitude);
				SetResult(Android.App.Result.Ok, data);
			}
			Finish();
		}
	}
}
