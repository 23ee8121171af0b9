/*
 * Barcode field cell with a text box and a scan button; once camera permission is granted, the
 * button launches ScanBarcodeActivity for a result keyed by the field id. BindToField records the
 * field's barcode format, and UpdateUI uses it to choose the keyboard type. UpdateUI also hides
 * the scan button for read-only cells or devices without a camera.
 */
using System;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using ZXing;

namespace LanlaNia.MobileApp.Droid
{
  public class BarcodeCell : TextEditCell
  {
    private AppCompatImageButton scanButton;
    /// <summary>
    /// Set in BindToField; drives the keyboard type and the "format" extra sent to the scanner.
    /// </summary>
    private BarcodeFormat barcodeFormat;

    public BarcodeCell(ViewGroup parent) : base(parent)
    {
    }

    protected override View LoadContent(ViewGroup parent)
    {
      var view = FromResource(parent, Resource.Layout.BarcodeEditLayout);
      editText = view.FindViewById<EditText>(Resource.Id.editText);
      scanButton = view.FindViewById<AppCompatImageButton>(Resource.Id.scanButton);
      scanButton.Click += ScanButton_Click;
      return view;
    }

    public override void BindToField(TaskField field, bool readOnlyOverride)
    {
      // Captured before the base binding so barcodeFormat is already current when UpdateUI reads
      // it.
      barcodeFormat = OSUtilities.GetBarcodeFormat ((BarcodeField)field);
      base.BindToField(field, readOnlyOverride);
    }

    protected override void UpdateUI()
    {
      base.UpdateUI();
      // ITF, EAN-8, EAN-13, UPC-A and UPC-E get a numeric keyboard, other formats plain text, and
      // read-only cells InputTypes.Null.
      editText.InputType = ReadOnly ? InputTypes.Null : (barcodeFormat == BarcodeFormat.ITF || barcodeFormat == BarcodeFormat.EAN_8 || barcodeFormat == BarcodeFormat.EAN_13 || barcodeFormat == BarcodeFormat.UPC_A || barcodeFormat == BarcodeFormat.UPC_E) ? InputTypes.ClassNumber : InputTypes.ClassText;
      scanButton.Visibility = ReadOnly || !OSUtilities.HasCamera (scanButton.Context) ? ViewStates.Gone : ViewStates.Visible;
    }

    private void ScanButton_Click(object sender, EventArgs e)
    {
      if (!ReadOnly)
      {
        CheckCameraPermission (false);
      }
    }

    /// <summary>
    /// The click passes false, which asks PermissionRequester with this method as its callback;
    /// only a call back with true launches the scanner.
    /// </summary>
    private void CheckCameraPermission (bool granted)
    {
      if (granted) {
        NotifyIfNeeded ();
        var scanIntent = new Intent(Parent.Context, typeof(ScanBarcodeActivity));
        // The format travels as its integer enum value.
        scanIntent.PutExtra("format", (int)barcodeFormat);
        Parent.StartActivityForResult(FieldId, scanIntent, ScanBarcodeActivity.ScanRequestCode);
      } else {
        PermissionRequester.CheckPermissions (new[] { Android.Manifest.Permission.Camera, Android.Manifest.Permission.Flashlight },
          Parent,
          Properties.Res.NeedCameraAccessTitle,
          Properties.Res.NeedCameraAccessMessage,
          CheckCameraPermission);
      }
    }
  }
}
