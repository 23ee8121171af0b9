/*
 * Wraps the ZXing scanner fragment with a torch toggle in the options menu and a single barcode
 * format to look for. Scanning starts in OnStart with options from GetOptions. Each decoded result
 * pauses analysis and is passed to OnResult, which subclasses override. The format survives
 * fragment recreation through the saved instance state, and on a simulator an extra menu item lets
 * subclasses fake a scan through OnSimulatedItem.
 */
using Android.OS;
using Android.Views;
using AndroidX.AppCompat.App;
using ZXing.Mobile;
using BarcodeFormat = ZXing.BarcodeFormat;

namespace LanlaNia.MobileApp.Droid {
	public class BarcodeFragment : ZXingScannerFragment {
		private const string kBarcodeFormatTag = "BarcodeFragment.Format";
		protected const int SimulatorItemId = 1;

		private Android.Graphics.Drawables.Drawable torchOnIcon;
		private Android.Graphics.Drawables.Drawable torchOffIcon;

		public BarcodeFragment() {
			// Without this flag, the fragment's options-menu callbacks are not called.
			base.HasOptionsMenu = true;
		}

		public BarcodeFormat Format {
			get;
			set;
		}

		public override void OnCreate(Bundle savedInstanceState) {
			base.OnCreate(savedInstanceState);
			if (savedInstanceState != null) {
				// Restores the format that OnSaveInstanceState stored as its integer value.
				Format = (BarcodeFormat)savedInstanceState.GetInt(kBarcodeFormatTag);
			}
		}

		public override void OnSaveInstanceState(Bundle outState) {
			outState.PutInt(kBarcodeFormatTag, (int)Format);
			base.OnSaveInstanceState(outState);
		}

		/// <summary>
		/// Return true to keep analysis paused after a result; the default false resumes scanning
		/// at once.
		/// </summary>
		protected virtual bool OnResult(string value) {
			return false;
		}

 		public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater) {
			base.OnCreateOptionsMenu(menu, inflater);
			OSUtilities.LoadOptionsMenu(this, Resource.Menu.scanner, menu, inflater);
			// The icons are loaded here and disposed in OnDestroyOptionsMenu. OnPrepareOptionsMenu
			// and the torch item use them, so they exist only while the menu does.
			torchOnIcon = OSUtilities.LoadTinted(((AppCompatActivity)Activity).SupportActionBar.ThemedContext, Resource.Drawable.icon_flash_on, null, Android.Graphics.Color.White);
			torchOffIcon = OSUtilities.LoadTinted(((AppCompatActivity)Activity).SupportActionBar.ThemedContext, Resource.Drawable.icon_flash_off, null, Android.Graphics.Color.White);
			if (ApplicationInfo.Simulator) {
				menu.Add(0, SimulatorItemId, 0, "Scan");
			}
		}

		public override void OnDestroyOptionsMenu() {
			base.OnDestroyOptionsMenu();
			torchOnIcon.Dispose();
			torchOffIcon.Dispose();
		}

		public override void OnPrepareOptionsMenu(IMenu menu) {
			base.OnPrepareOptionsMenu(menu);

			IMenuItem item = menu.FindItem(Resource.Id.itemToggleTorch);

			item.SetVisible(HasTorch);
			item.SetIcon(IsTorchOn ? torchOnIcon : torchOffIcon);
		}

		public override bool OnOptionsItemSelected(IMenuItem item) {
			switch (item.ItemId) {
				case SimulatorItemId:
					return ApplicationInfo.Simulator && OnSimulatedItem();
				case Resource.Id.itemToggleTorch:
					ToggleTorch();
					item.SetChecked(IsTorchOn);
					item.SetIcon(IsTorchOn ? torchOnIcon : torchOffIcon);
					return true;
			}
			return base.OnOptionsItemSelected(item);
		}

		protected virtual bool OnSimulatedItem() {
			return false;
		}

		protected virtual MobileBarcodeScanningOptions GetOptions() {
			MobileBarcodeScanningOptions options = new MobileBarcodeScanningOptions();

			options.PossibleFormats = new System.Collections.Generic.List<BarcodeFormat>() {
				Format
			};
			return options;
		}

		public override void OnStart() {
			base.OnStart();
			StartScanning(Scanner_Result, GetOptions());
		}

		protected void Scanner_Result(ZXing.Result result) {
			// Pausing first stops further results from arriving while OnResult runs.
			PauseAnalysis();
			if (!OnResult(result.Text)) {
				ResumeAnalysis();
			}
		}
	}
}
