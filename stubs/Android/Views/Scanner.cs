// Stand-in for Xamarin.Controls (signature pad) and ZXing.Mobile (camera scanner) (no Android SDK here): the device feeds strokes and scanned codes through the hooks below.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using Android.Content;
using Android.OS;
using Android.Stubs;
using Android.Views;
using Android.Widget;
using ZXing;
using Color = Android.Graphics.Color;

namespace Xamarin.Controls
{
	public class SignaturePadCanvasView : View
	{
		readonly List<PointF> points = new List<PointF>();
		public SignaturePadCanvasView(Context context) : base(context) { Current = this; }
		// Device hook: the pad created last (the one on screen while signing).
		public static SignaturePadCanvasView Current { get; private set; }
		public Color StrokeColor { get; set; } = Color.Black;
		public float StrokeWidth { get; set; } = 2f;
		public bool IsBlank { get { return points.Count == 0; } }
		// All strokes, separated by PointF.Empty.
		public PointF[] Points { get { return points.ToArray(); } }
		public void Clear() { points.Clear(); }
		public void LoadPoints(PointF[] points)
		{
			this.points.Clear();
			if (points != null) this.points.AddRange(points);
		}
		// Device hook: the finger draws one stroke through these points (in view pixels).
		public void AddStroke(params PointF[] stroke)
		{
			if (stroke == null || stroke.Length == 0) return;
			if (points.Count > 0) points.Add(PointF.Empty);
			points.AddRange(stroke);
		}
	}
}

namespace ZXing.Mobile
{
	public class MobileBarcodeScanningOptions
	{
		public List<BarcodeFormat> PossibleFormats { get; set; } = new List<BarcodeFormat>();
		public int DelayBetweenContinuousScans { get; set; } = 1000;
	}

	public class ZXingScannerFragment : AndroidX.Fragment.App.Fragment
	{
		Action<Result> handler;
		MobileBarcodeScanningOptions options;
		bool paused;
		// Device hook: the scanner that is scanning now, or null.
		public static ZXingScannerFragment Current { get; private set; }
		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) { return new FrameLayout(inflater.Context); }
		public void StartScanning(Action<Result> scanResultHandler, MobileBarcodeScanningOptions options = null)
		{
			handler = scanResultHandler;
			this.options = options ?? new MobileBarcodeScanningOptions();
			paused = false;
			Current = this;
		}
		public void StopScanning()
		{
			handler = null;
			if (Current == this) Current = null;
		}
		public void PauseAnalysis() { paused = true; }
		public void ResumeAnalysis() { paused = false; }
		public bool IsAnalyzing { get { return handler != null && !paused; } }
		public bool HasTorch { get { return true; } }
		public bool IsTorchOn { get; private set; }
		public void ToggleTorch() { IsTorchOn = !IsTorchOn; }
		public override void OnStop()
		{
			StopScanning();
			base.OnStop();
		}
		// Device hook: the camera reads text as a code of the first format asked for; false when no scanner is analysing.
		public static bool HostScan(string text)
		{
			var s = Current;
			if (s == null || !s.IsAnalyzing) return false;
			var format = s.options.PossibleFormats.Count > 0 ? s.options.PossibleFormats[0] : BarcodeFormat.QR_CODE;
			var result = new Result(text, Encoding.UTF8.GetBytes(text), new ResultPoint[0], format);
			DeviceHost.Post(() => { if (s.IsAnalyzing) s.handler(result); });
			return true;
		}
	}
}

namespace ZXing.Net.Mobile.Android
{
	public static class PermissionsHandler { }
}
