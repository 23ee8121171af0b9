/*
 * Shows a captured signature image for a file field and lets the user capture or clear it. The
 * image comes from the descriptor's local file. If that file is missing at bind time, the cell
 * listens to DownloadManager progress and redraws once the matching download reaches 100. Signing
 * starts SignActivity for a result keyed by FieldId, clearing deletes the local file and reports
 * null, and Unbind drops the download listener.
 */
using System;
using System.IO;
using AndroidX.AppCompat.Widget;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;
using LanlaNia.MobileApp;
using LanlaNia.MobileApp.Properties;

namespace LanlaNia.MobileApp.Droid
{
	public class SignatureCell : DetailCellBase
	{
		private string localPath;
		public FileField.FileDescriptor Value { get; set; }

		private TextView signButton;
		private ImageButton clearButton;
		private ImageView signatureView;

		public SignatureCell(ViewGroup parent) : base(parent)
		{
			View content = TableViewFragment.TableCell.FromResource(parent, Resource.Layout.cell_signature);
			signatureView = content.FindViewById<ImageView>(Resource.Id.signature);
			signButton = content.FindViewById<TextView>(Resource.Id.signButton);
			signButton.Text = Res.ActionSign;
			signButton.Click += SignButton_Click;
			clearButton = content.FindViewById<ImageButton>(Resource.Id.buttonClear);
			clearButton.Click += ClearButton_Click;

			AddContentView(content, 1);
		}

		public override void BindToField(TaskField field, bool readOnlyOverride)
		{
			base.BindToField(field, readOnlyOverride);

			Value = (FileField.FileDescriptor)field.Value;
			localPath = OSUtilities.GetLocalFilePath(Value);
			// The cell subscribes only when no local file exists yet.
			// DownloadManager_OnDownloadProgress and Unbind both remove the handler.
			if (localPath == null || !File.Exists(localPath))
				DownloadManager.Instance.OnDownloadProgress += DownloadManager_OnDownloadProgress;

			// The update is forced because localPath was just set to the current path, so an
			// unforced update would see no change and load no image.
			UpdateUI(true);
		}

		private void SignButton_Click(object sender, EventArgs e)
		{
			if (!ReadOnly)
			{
				Intent intent = new Intent(Parent.Context, typeof(SignActivity));
				Parent.StartActivityForResult(FieldId, intent, DetailFragment.SignatureActivityRequest);
			}
		}

		private void ClearButton_Click(object sender, EventArgs e)
		{
			if (!ReadOnly)
			{
				RemoveLocalFile();
				Value = null;
				NotifyValueChanged(null);
			}
		}
		
		private void RemoveLocalFile()
		{
			if (Value?.LocalPath != null)
			{
				try
				{
					// A failed delete is ignored, and the value is still cleared and the change
					// reported.
					File.Delete(Value.LocalPath);
				}
				catch (Exception)
				{
				}
			}
		}

		public override void Unbind()
		{
			base.Unbind();
			DownloadManager.Instance.OnDownloadProgress -= DownloadManager_OnDownloadProgress;
		}

		public void DownloadManager_OnDownloadProgress(Guid guid, int progress)
		{
			if (Value != null && Value.StorageGuid == guid && progress == 100)
			{
				DownloadManager.Instance.OnDownloadProgress -= DownloadManager_OnDownloadProgress;
				// Forced, because the path of the downloaded file is the one already stored.
				UpdateUI(true);
			}
		}

		protected override void UpdateUI()
		{
			UpdateUI(false);
		}

		protected void UpdateUI(bool force)
		{
			// Sometimes the sign cell is created during UI update (e.g. under scroll gesture), and if the image is loaded asynchronously with Picasso, it gets displayed distored.
			Drawable drawable = null;
			var newPath = OSUtilities.GetLocalFilePath(Value);
			// The drawable is rebuilt only when forced or when the file path changed. A null path
			// clears the image.
			if (force || localPath != newPath)
			{
				if (newPath != null)
					drawable = Drawable.CreateFromPath(newPath );
				signatureView.SetImageDrawable(drawable);
				localPath = newPath;
			}

			signatureView.Visibility = Value != null ? ViewStates.Visible : ViewStates.Gone;
			// Invisible rather than Gone keeps the buttons' space in the layout while they are
			// hidden.
			signButton.Visibility = Value == null && !ReadOnly ? ViewStates.Visible : ViewStates.Invisible;
			clearButton.Visibility = Value != null && !ReadOnly ? ViewStates.Visible : ViewStates.Invisible;
		}
	}
}
