/*
 * Hosts a barcode scanner in its own activity and returns a scanned text to the caller. The
 * activity builds the fragment with the format from the "format" extra, and uses QR code when the
 * extra is missing. On a non-blank scan the fragment beeps, returns the text in a "value" extra
 * with result Ok, and finishes. DetailFragment reads it under BarcodeActivityRequest.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;

using Fragment = AndroidX.Fragment.App.Fragment;
using Xamarin.Android.Net;
using ZXing;
using ZXing.Mobile;
using System.Text;

namespace LanlaNia.MobileApp.Droid {
    [Activity(ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class ScanBarcodeActivity : NavigationActivity {
        /// <summary>
        /// Same value as the detail screen's barcode request code.
        /// </summary>
        public const int ScanRequestCode = DetailFragment.BarcodeActivityRequest;

        protected override void OnCreate(Bundle savedInstanceState) {
            OnCreate(savedInstanceState, () => new ScanBarcodeFragment {
                Format = (global::ZXing.BarcodeFormat)Intent.GetIntExtra("format", (int)global::ZXing.BarcodeFormat.QR_CODE)
            });
        }
    }

    public class ScanBarcodeFragment : BarcodeFragment, INavigationStep {
 
        public ScanBarcodeFragment() {
            Title = Properties.Res.ScanBarcodeTitle;
        }

        protected override bool OnSimulatedItem() {
            // A simulated scan feeds a fixed value through the same path as a real scan.
            Scanner_Result(new global::ZXing.Result("0123456789012", Encoding.ASCII.GetBytes("0123456789012"), new global::ZXing.ResultPoint[0], Format));
            return true;
        }

        /// <summary>
        /// Left empty because this step launches nothing that returns a result.
        /// </summary>
        void INavigationStep.SetResult(int code, object result) {
        }

        protected override bool OnResult(string result) {
            // Blank results return false, and the activity does not finish.
            if (string.IsNullOrWhiteSpace(result))
                return false;
            OSUtilities.Beep(Context, Resource.Raw.special_drop);
            var resultIntent = new Intent();
            resultIntent.PutExtra("value", result);
            Activity.SetResult(global::Android.App.Result.Ok, resultIntent);
            Activity.Finish();
            return true;
        }

        public string Title { get; set; }
        public string Subtitle { get => null; }

        public bool AllowBack => true;

        public NavigationManager NavigationManager { get; set; }
    }
}
