/*
 * Registers the media plugin's picker activity with the camera title and icon, keeping it running
 * through rotation and screen size changes.
 */
using Android.App;
using Android.Content.PM;
using Plugin.Media;

namespace LanlaNia.MobileApp.Droid {
	[Activity(Label = "@string/cameraTitle", Icon = "@drawable/ic_photo", ConfigurationChanges = global::Android.Content.PM.ConfigChanges.Orientation | global::Android.Content.PM.ConfigChanges.ScreenSize)]
	public class PickPhotoActivity : Plugin.Media.MediaPickerActivity {
        protected override void OnCreate(global::Android.OS.Bundle savedInstanceState) {
            base.OnCreate(savedInstanceState);
        }
    }
}
