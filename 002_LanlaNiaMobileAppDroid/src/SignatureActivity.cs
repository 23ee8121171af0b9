/*
 * Lets the user draw a signature and returns it to the caller as a PNG file descriptor.
 * SignatureFragment keeps the pad's points as parallel x and y arrays across recreation, and an
 * empty point separates one stroke from the next. Done renders the strokes into a white bitmap
 * cropped to their bounds with a margin, and writes it to a randomly named file under the upload
 * queue path. It then passes a descriptor to SignActivity.SetResultDelayed, while Back passes
 * Canceled. That method clears the pad and posts setting the result and finishing, so both run
 * after the current handler returns.
 */
using System;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;

using AndroidX.Fragment.App;

using LanlaNia.MobileApp.Properties;

using Xamarin.Controls;

using PointF = System.Drawing.PointF;

namespace LanlaNia.MobileApp.Droid
{
	[Activity]
	public class SignActivity : NavigationActivity
	{
		protected override void OnCreate(Bundle savedInstanceState)
		{
			OnCreate(savedInstanceState, () => new SignatureFragment());
		}

		/// <summary>
		/// Back ends the activity with a canceled result instead of stepping back.
		/// </summary>
		protected override bool HandleBack()
		{
			SetResultDelayed(Result.Canceled, null);
			return true;
		}
		/// <summary>
		/// Casts the top step to SignatureFragment to clear it. With Ok, the "value" extra holds
		/// the descriptor's value string, which is null when the pad was blank.
		/// </summary>
		public void SetResultDelayed(Result resultCode, FileField.FileDescriptor descriptor)
		{
			((SignatureFragment)NavigationManager.TopStep()).Clear();
			new Handler(m => {
				Intent data = null;
				if (resultCode == Result.Ok)
				{
					data = new Intent();
					data.PutExtra("value", descriptor?.ToValueString());
				}
				this.SetResult(resultCode, data);
				this.Finish();
			}).SendEmptyMessage(0);
		}
	}

	public class SignatureFragment : NavigationStepFragment
	{
		SignaturePadCanvasView signaturePad;

		public SignatureFragment()
		{
			AllowBack = true;
			Title = Res.TitleSignHere;
			HasOptionsMenu = true;
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			signaturePad = new SignaturePadCanvasView(Context);
			signaturePad.StrokeColor = Color.Black;
			signaturePad.SetBackgroundColor(Color.White);
			if (savedInstanceState != null)
			{
				// OnSaveInstanceState writes xx and yy together with equal lengths, so yy is read
				// at the same indexes. Stroke separators come back as empty points.
				float[] xx = savedInstanceState.GetFloatArray("xx"); if (xx != null)
				{
					float[] yy = savedInstanceState.GetFloatArray("yy");
					var points = new PointF[xx.Length];
					for (var i = 0; i < points.Length; i++)
						points[i] = new PointF { X = xx[i], Y = yy[i] };
					signaturePad.LoadPoints(points);
				}
			}
			return signaturePad;
		}
		public override void OnDestroyView()
		{
			// Clear and OnSaveInstanceState dereference the pad, so both need the view to exist.
			signaturePad = null;
			base.OnDestroyView();
		}

		public override void OnSaveInstanceState(Bundle outState)
		{
			var points = signaturePad.Points; if (points is object && points.Length > 0)
			{
				var xx = new float[points.Length];
				var yy = new float[points.Length];
				for (var i = 0; i < points.Length; i++)
				{
					xx[i] = points[i].X;
					yy[i] = points[i].Y;
				}
				outState.PutFloatArray("xx", xx);
				outState.PutFloatArray("yy", yy);
			}
			base.OnSaveInstanceState(outState);
		}

		public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
		{
			OSUtilities.LoadOptionsMenu(this, Resource.Menu.signature_menu, menu, inflater);
		}

		public void Clear()
		{
			signaturePad.Clear();
		}

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			if (base.OnOptionsItemSelected(item)) return true;
			switch (item.ItemId)
			{
				case Resource.Id.action_clear:
					Clear();
					return true;
				case Resource.Id.action_done:
					// A blank pad leaves the descriptor null, which still finishes with Ok.
					FileField.FileDescriptor descriptor = null; if (!signaturePad.IsBlank)
					{
						int length = 0;
						var tempPath = System.IO.Path.Combine(ApplicationInfo.UploadQueuePath, System.IO.Path.GetRandomFileName() + ".png");
						using (var bitmap = GetImage())
						using (var fs = System.IO.File.OpenWrite(tempPath))
						{
							bitmap.Compress(Bitmap.CompressFormat.Png, 100, fs);
							fs.Flush();
							// The length is read after flushing and before disposal, and it is the
							// PNG size in bytes.
							length = (int)fs.Length;
						}
						descriptor = new FileField.FileDescriptor {
							LocalPath = tempPath,
							FileName = "signature.png",
							MimeType = "image/png",
							Size = length
						};
					}
					((SignActivity)Activity).SetResultDelayed(Result.Ok, descriptor);
					return true;
				default:
					return false;
			}
		}

		public Bitmap GetImage()
		{
			if (!signaturePad.IsBlank)
			{
				// Find bounding coordinates
				var points = signaturePad.Points;
				// Empty points are stroke separators at (0,0), so they are left out of the bounds;
				// a real point at exactly (0,0) is left out as well.
				float left = float.MaxValue, top = float.MaxValue;
				float right = float.MinValue, bottom = float.MinValue;
				for (var i = 0; i < points.Length; i++)
				{
					var p = points[i];
					if (p != PointF.Empty)
					{
						left = Math.Min(left, p.X);
						top = Math.Min(top, p.Y);
						right = Math.Max(right, p.X);
						bottom = Math.Max(bottom, p.Y);
					}
				}

				// Create path to draw
				var newLine = true;
				var path = new Path();
				for (var i = 0; i < points.Length; i++)
				{
					var p = points[i];
					// An empty point ends the current stroke, and the next real point starts a new
					// subpath with MoveTo.
					if (p == PointF.Empty)
					{ // indicate new stroke
						newLine = true;
						continue;
					}
					if (newLine)
					{ // start a line
						newLine = false;
						path.MoveTo(p.X, p.Y);
					}
					else
					{ // continue a line
						path.LineTo(p.X, p.Y);
					}
				}

				var displayMetrics = new DisplayMetrics();
				Activity.WindowManager.DefaultDisplay.GetMetrics(displayMetrics);
				// The stroke width is scaled by the display density into pixels and also serves as
				// the margin on each side. With width 2 and density 3, points spanning x 100 to
				// 400 give a bitmap 312 pixels wide, and the translation puts x 100 at 6.
				float width = signaturePad.StrokeWidth * displayMetrics.Density;

				// Create returning image
				var bmp = Bitmap.CreateBitmap((int)(right - left + 2 * width), (int)(bottom - top + 2 * width), Bitmap.Config.Rgb565);
				using (var cvs = new Canvas(bmp))
				{
					cvs.DrawColor(Color.White);
					cvs.Translate(-left + width, -top + width);
					using (var paint = new Paint {
						Color = signaturePad.StrokeColor,
						StrokeWidth = width,
						StrokeCap = Paint.Cap.Round,
						StrokeJoin = Paint.Join.Round,
						AntiAlias = true
					})
					{
						paint.SetStyle(Paint.Style.Stroke);
						cvs.DrawPath(path, paint);
					}
				}

				return bmp;
			}
			// Returns null for a blank pad.
			return null;
		}
	}
}
