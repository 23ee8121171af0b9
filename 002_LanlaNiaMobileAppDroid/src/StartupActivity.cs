/*
 * A launcher activity shown with the splash theme that immediately opens MainActivity; NoHistory
 * keeps it off the back stack.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using AndroidX.AppCompat.App;

namespace LanlaNia.MobileApp.Droid {
	[Activity(Theme = "@style/AppTheme.Splash", MainLauncher = true, NoHistory = true, LaunchMode = LaunchMode.SingleTop)]
	public class StartupActivity : AppCompatActivity {
		protected override void OnStart() {
			base.OnStart();
			StartActivity(new Intent(this, typeof(MainActivity)));
		}

		/// <summary>
		/// Left empty so that Back does nothing while this activity shows.
		/// </summary>
		public override void OnBackPressed() {
		}
	}
}
