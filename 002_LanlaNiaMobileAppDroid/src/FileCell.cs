/*
 * Shows a file-valued field: a preview thumbnail or type icon, the file name, a progress bar while
 * the file downloads, and buttons to pick or photograph a new file, clear it, or open it in
 * another app. Binding reads the descriptor, resolves its local path, and subscribes to the shared
 * DownloadManager progress event if a download is running. Progress reports for the same storage
 * id update the bar, and completion or failure unsubscribes and redraws through UpdateUI. Picking
 * and capturing launch activities through the parent fragment, passing the field id and the
 * pick-file request code. Clearing deletes the local copy and reports null.
 */
using System;
using System.Collections.Generic;

using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using AndroidX.AppCompat.Content.Res;
using AndroidX.AppCompat.Widget;
using AndroidX.Core.Content;

using IOFile = System.IO.File;
using IOPath = System.IO.Path;

namespace LanlaNia.MobileApp.Droid
{
    public class FileCell : DetailCellBase
    {
        /// <summary>
        /// This upper-case list is checked against the upper-cased extension to decide whether a
        /// thumbnail is decoded. Only these three extensions get a preview; other image types fall
        /// back to an icon.
        /// </summary>
        static string[] imageFileExtensions = new[] { ".JPG", ".JPEG", ".PNG" };

        /// <summary>
        /// The lookup is case-insensitive, so ".PDF" and ".pdf" map to the same icon. An extension
        /// missing here gets the generic file icon.
        /// </summary>
        static Dictionary<string, int> icons = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) {
            { ".doc", Resource.Drawable.file_word },
            { ".dot", Resource.Drawable.file_word },
            { ".docx", Resource.Drawable.file_word },
            { ".dotx", Resource.Drawable.file_word },
            { ".dotm", Resource.Drawable.file_word },
            { ".rtf", Resource.Drawable.file_word },

            { ".xls", Resource.Drawable.file_excel },
            { ".xlsx", Resource.Drawable.file_excel },
            { ".csv", Resource.Drawable.file_excel },

            { ".ppt", Resource.Drawable.file_powerpoint },
            { ".pptx", Resource.Drawable.file_powerpoint },

            { ".pdf", Resource.Drawable.file_pdf },

             { ".bmp", Resource.Drawable.file_img },
            { ".ico", Resource.Drawable.file_img },
            { ".jpg", Resource.Drawable.file_img },
            { ".jpeg", Resource.Drawable.file_img },
            { ".tif", Resource.Drawable.file_img },
            { ".tiff", Resource.Drawable.file_img },
            { ".gif", Resource.Drawable.file_img },
            { ".png", Resource.Drawable.file_img },

            { ".mpg", Resource.Drawable.file_video },
            { ".divx", Resource.Drawable.file_video },
            { ".avi", Resource.Drawable.file_video },
            { ".mkv", Resource.Drawable.file_video },

            { ".zip", Resource.Drawable.file_archive },
            { ".rar", Resource.Drawable.file_archive },
            { ".cab", Resource.Drawable.file_archive },
            { ".7z", Resource.Drawable.file_archive },
        };

        /// <summary>
        /// True between a started download and its 100 or -1 progress report. While true, the
        /// preview is hidden and the progress bar is shown.
        /// </summary>
        bool downloading;
        /// <summary>
        /// Holds the local path last drawn into the preview. UpdateUI compares against it to skip
        /// decoding again when nothing changed.
        /// </summary>
        string localPath;
        ImageView filePreview;
        ProgressBar downloadProgress;
        TextView fileName;
        AppCompatImageButton fileOpen;
        ImageButton clearButton;
        ImageView navButton;

        public FileCell(ViewGroup parent, bool preferImage = false)
            : base(parent)
        {
            // This must be set before the inner view loads, because LoadInnerView picks the camera
            // icon from it.
            PreferImage = preferImage;
            AddContentView(LoadInnerView(parent));
        }

        public bool PreferImage { get; private set; }

        protected virtual View LoadInnerView(ViewGroup parent)
        {
            var view = FromResource(parent, Resource.Layout.detail_data_cell_file);

            downloadProgress = view.FindViewById<ProgressBar>(Resource.Id.cell_data_file_loader);
            filePreview = view.FindViewById<ImageView>(Resource.Id.cell_data_file_icon);
            fileName = view.FindViewById<TextView>(Resource.Id.cell_data_file_name);
            fileName.Click += FileName_Click;
            fileOpen = view.FindViewById<AppCompatImageButton>(Resource.Id.cell_data_file_open);
            if (PreferImage)
                fileOpen.SetImageDrawable(AppCompatResources.GetDrawable(fileOpen.Context, Resource.Drawable.abc_ic_menu_camera_white));
            fileOpen.Click += FileOpen_Click;
            fileOpen.LongClick += FileOpen_LongClick;
            clearButton = view.FindViewById<ImageButton>(Resource.Id.cell_data_file_clear_button);
            clearButton.Click += ClearButton_Click;
            navButton = view.FindViewById<ImageView>(Resource.Id.cell_data_file_nav_button);

            return view;
        }

        private void ClearButton_Click(object sender, EventArgs e)
        {
            if (!ReadOnly)
            {
                // The local copy is removed first, while Value still points to it.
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
                    // Any failure to delete is ignored, so clearing still proceeds.
                    IOFile.Delete(Value.LocalPath);
                }
                catch (Exception)
                {
                }
            }
        }

        private void FileName_Click(object sender, EventArgs e)
        {
            // The tap needs both a bound descriptor and a resolved local path; otherwise it does
            // nothing.
            if (Value != null && localPath != null)
            {
                var intent = new Intent(Intent.ActionView);
                // The file is shared through a content URI from the app's FileProvider, whose
                // authority is the package name plus ".fileprovider". Read access is granted to
                // the receiving app.
                var uri = FileProvider.GetUriForFile(fileName.Context, fileName.Context.ApplicationContext.PackageName + ".fileprovider", new Java.IO.File(localPath));
                intent.SetDataAndType(uri, Value.MimeType);
                intent.AddFlags(ActivityFlags.GrantReadUriPermission);

                var chooser = Intent.CreateChooser(intent, "Select App");

                // The chooser starts only when some installed activity can view this intent.
                if (intent.ResolveActivityInfo(fileName.Context.PackageManager, 0) != null)
                    fileName.Context.StartActivity(chooser);
            }
        }

        private void FileOpen_Click(object sender, EventArgs e)
        {
            if (!ReadOnly)
            {
                // With PreferImage, a tap goes to the camera and a long press to the file picker.
                // Otherwise both open the picker with a camera entry offered.
                if (PreferImage)
                    StartCameraActivity();
                else
                    StartPickFileActivity(true);
            }
        }

        private void FileOpen_LongClick(object sender, EventArgs e)
        {
            if (!ReadOnly)
                StartPickFileActivity(true);
        }

        Intent CreateCameraIntent()
        {
            var cameraIntent = new Intent(Parent.Context, typeof(PickPhotoActivity));
            cameraIntent.PutExtra("action", Android.Provider.MediaStore.ActionImageCapture);
            cameraIntent.PutExtra("type", "image/*");
            cameraIntent.PutExtra("album_save", true);
            // Each call gets a fresh random name with a .jpg extension under the upload queue
            // directory.
            var path = IOPath.Combine(ApplicationInfo.UploadQueuePath, IOPath.GetRandomFileName() + ".jpg");
            cameraIntent.PutExtra("path", path);
            return cameraIntent;
        }

        private void CheckCameraPermissionsAndStart(bool granted)
        {
            if (granted)
            {
                var cameraIntent = CreateCameraIntent();
                // Camera and picker both use PickFileActivityRequest, so their results arrive
                // under the same request code.
                Parent.StartActivityForResult(FieldId, cameraIntent, DetailFragment.PickFileActivityRequest);
            }
            else
            {
                // When the camera permission is denied, the picker opens without a camera entry.
                StartPickFileActivity(false);
            }
        }

        private void StartCameraActivity()
        {
            var media = Plugin.Media.CrossMedia.Current;
            // Without a usable camera, the picker likewise opens with no camera entry.
            if (media.IsCameraAvailable && media.IsTakePhotoSupported)
            {
                // The callback receives the grant result and either launches the camera or falls
                // back to the picker.
                PermissionRequester.CheckPermission(Android.Manifest.Permission.Camera, Parent, Properties.Res.NeedCameraAccessTitle, Properties.Res.NeedCameraAccessMessage, CheckCameraPermissionsAndStart);
            }
            else
            {
                StartPickFileActivity(false);
            }
        }

        private void StartPickFileActivity(bool addCamera)
        {
            var context = fileOpen.Context;
            // When requested, the camera intent is added as an extra chooser entry beside the apps
            // that can supply a file.
            var cameraIntent = addCamera ? CreateCameraIntent() : null;

            Intent intent = new Intent(Intent.ActionGetContent);
            intent.AddCategory(Intent.CategoryOpenable);
            intent.SetType(PreferImage ? "image/*" : "*/*");
            Intent chooser = Intent.CreateChooser(intent, "Select App");

            if (cameraIntent != null)
                chooser.PutExtra(Intent.ExtraInitialIntents, new[] { cameraIntent });

            // Only the plain GET_CONTENT intent is checked. If no app handles it, nothing starts,
            // even when a camera entry was prepared.
            if (intent.ResolveActivityInfo(fileName.Context.PackageManager, 0) != null)
                Parent.StartActivityForResult(FieldId, chooser, DetailFragment.PickFileActivityRequest);
        }

        public override void BindToField(TaskField field, bool readOnlyOverride)
        {
            base.BindToField(field, readOnlyOverride);

            // The field value must be a FileDescriptor or null for this cast to succeed.
            Value = (FileField.FileDescriptor)field.Value;
            // This path is kept as the baseline for UpdateUI. The initial flag passed below forces
            // the preview to be drawn anyway.
            localPath = OSUtilities.GetLocalFilePath(Value);

            // Progress events are subscribed only while a download runs; the handler unsubscribes
            // on completion or failure, and a rebound cell drops the download of its previous file.
            downloading = false;
            // Removing the handler first prevents a second subscription when the same cell is
            // bound again.
            DownloadManager.Instance.OnDownloadProgress -= DownloadManager_OnDownloadProgress;
            if (DownloadManager.Instance.EnsureFileIsDownloading(Value))
            {
                downloading = true;
                // The bar stays indeterminate until the first numeric report arrives.
                downloadProgress.Indeterminate = true;
                DownloadManager.Instance.OnDownloadProgress += DownloadManager_OnDownloadProgress;
            }

            UpdateUI(true);
        }

        public void DownloadManager_OnDownloadProgress(Guid guid, int progress)
        {
            // The event is shared by all downloads, so reports for other storage ids are ignored.
            if (Value != null && Value.StorageGuid == guid)
            {
                if (downloading)
                {
                    // 100 marks completion. The preview is rebuilt in full, since the file now
                    // exists locally.
                    if (progress == 100)
                    {
                        DownloadManager.Instance.OnDownloadProgress -= DownloadManager_OnDownloadProgress;
                        downloading = false;
                        UpdateUI(true);
                    }
                    else if (progress == -1)
                    {
                        // -1 marks failure. The redraw runs without the initial flag, so the
                        // preview is refreshed only if the local path changed.
                        DownloadManager.Instance.OnDownloadProgress -= DownloadManager_OnDownloadProgress;
                        downloading = false;
                        UpdateUI(false);
                    }
                    else if (downloadProgress != null)
                    {
                        // Any other value is shown as a percentage on a determinate bar.
                        downloadProgress.Indeterminate = false;
                        downloadProgress.Progress = progress;
                    }
                }
            }
        }

        public void UpdateUI(bool initial = false)
        {
            // Visibility is set in two steps: the preview is shown here when a file is bound and
            // not downloading, and hidden further down otherwise.
            if (Value != null && !downloading)
                filePreview.Visibility = ViewStates.Visible;

            Drawable drawable = null;
            string newLocalPath = OSUtilities.GetLocalFilePath(Value);
            // Decoding is skipped unless forced or the path changed, so repeated refreshes keep
            // the existing drawable.
            if (initial || localPath != newLocalPath)
            {
                if (newLocalPath != null)
                {
                    // GetExtension returns an empty string for a name without one. That matches no
                    // icon entry, so the file gets the generic icon.
                    var extension = IOPath.GetExtension(newLocalPath)?.ToUpperInvariant();
                    if (IOFile.Exists(newLocalPath) && extension != null && Array.IndexOf(imageFileExtensions, extension) >= 0)
                    {
                        try
                        {
                            // The 200 by 200 target keeps thumbnails small whatever the photo's
                            // size.
                            var bitmap = LoadDownsampled(newLocalPath, 200, 200);
                            drawable = new BitmapDrawable(filePreview.Context.Resources, bitmap);
                        }
                        catch (Exception ex)
                        {
                            // A failed decode is logged, and the type icon is used instead.
                            AppContext.LogError(ex, false);
                        }
                    }

                    if (drawable == null)
                    {
                        if (!icons.TryGetValue(extension, out var id))
                            id = Resource.Drawable.file;
                        drawable = OSUtilities.LoadTinted(filePreview.Context, id, Android.Resource.Attribute.TextColorSecondary);
                    }
                }
                // With no local path, the drawable stays null, which clears the preview.
                filePreview.SetImageDrawable(drawable);
                localPath = newLocalPath;
            }

            if (Value == null || downloading)
                filePreview.Visibility = ViewStates.Gone;

            // The progress bar shows only while a bound file is downloading.
            downloadProgress.Visibility = Value != null && downloading ? ViewStates.Visible : ViewStates.Gone;

            fileName.Text = Value?.FileName;

            fileOpen.Visibility = !ReadOnly ? ViewStates.Visible : ViewStates.Gone;
            // Invisible rather than Gone keeps the clear button's space in the layout, so the row
            // does not shift when a file is set or cleared.
            clearButton.Visibility = Value != null && !ReadOnly ? ViewStates.Visible : ViewStates.Invisible;
            navButton.Visibility = Value != null ? ViewStates.Visible : ViewStates.Gone;
        }

        /// <summary>
        /// Decodes an image at a power-of-two reduction. A bounds-only pass reads the size, then
        /// the real decode skips pixels by inSampleSize.
        /// </summary>
        private static Bitmap LoadDownsampled(string path, int reqWidth, int reqHeight)
        {
            // First decode with inJustDecodeBounds=true to check dimensions
            var options = new BitmapFactory.Options
            {
                InJustDecodeBounds = true
            };
            BitmapFactory.DecodeFile(path, options);

            // Calculate inSampleSize
            var inSampleSize = 1;
            int outWidth = options.OutWidth;
            int outHeight = options.OutHeight;
            if (outHeight > reqHeight || outWidth > reqWidth)
            {
                // Worked example for a 4000 by 3000 image and a 200 by 200 request: the halves are
                // 2000 and 1500, and the loop doubles to 2, 4 and 8. It stops when 1500/8 = 187
                // falls below 200, so the image decodes at 500 by 375. An image within 200 in both
                // directions keeps inSampleSize 1.
                var halfWidth = outWidth / 2;
                var halfHeight = outHeight / 2;

                // Calculate the largest inSampleSize value that is a power of 2 and keeps both
                // height and width larger than the requested height and width.
                while ((halfHeight / inSampleSize) >= reqHeight
                    && (halfWidth / inSampleSize) >= reqWidth)
                {
                    inSampleSize *= 2;
                }
            }

            // Decode bitmap with inSampleSize set
            options.InJustDecodeBounds = false;
            options.InSampleSize = inSampleSize;
            return BitmapFactory.DecodeFile(path, options);
        }

        /// <summary>
        /// Holds the private descriptor of the bound file; it is null when the field has no file.
        /// </summary>
        FileField.FileDescriptor Value { get; set; }
    }
}
