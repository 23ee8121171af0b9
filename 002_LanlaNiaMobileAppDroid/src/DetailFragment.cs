/*
 * Shows one task's fields as table rows, with an optional header row of error text, and lets the
 * user edit, scan, sign, attach files or pick options before sending the task. LoadContent fetches
 * the task by box type and id, subscribes to its change notifications and rebuilds the table. Cell
 * edits, results from launched activities and results from pushed steps all end in OnValueChanged,
 * which writes the field and redraws its cell. activityStarterField remembers which field started
 * an activity or step, across the round trip and across a saved instance state. Sending verifies
 * and saves the values, gets a location first when the task needs one, then queues the task and
 * starts a sync.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;


using View = Android.Views.View;
using Uri = Android.Net.Uri;

namespace LanlaNia.MobileApp.Droid {
    public class DetailFragment: TableViewFragment, INavigationStep {

        /// <summary>
        /// Request codes used with StartActivityForResult and INavigationStep.SetResult;
        /// OnActivityResult and SetResult switch on them, and ScanBarcodeActivity reuses
        /// BarcodeActivityRequest.
        /// </summary>
        public const int PickFileActivityRequest = 1;
        public const int GetLocationActivityRequest = 2;
        public const int SelectOptionFragmentRequest = 3;
        public const int BarcodeActivityRequest = 4;
        public const int SignatureActivityRequest = 5;

        /// <summary>
        /// Together with taskId this identifies the task handed to AppContext.GetTask; both survive
        /// recreation through OnSaveInstanceState and OnCreate.
        /// </summary>
        private TaskState boxType;
        private int taskId;

        /// <summary>
        /// Null when no task is loaded or the view has been destroyed; needHeaderRow shifts every
        /// field row down by one.
        /// </summary>
        private Task content;
        private bool needHeaderRow;

        public DetailFragment() {
            // Required so that OnCreateOptionsMenu and OnPrepareOptionsMenu are called for the
            // send button.
            HasOptionsMenu = true;
            Title = Properties.Res.TitleNoTask;
        }

        public NavigationManager NavigationManager { get; set; }

        public string Title { get; set; }
        public string Subtitle { get; set; }

        public bool AllowBack { get; set; }

        public override Android.Views.Animations.Animation OnCreateAnimation(int transit, bool enter, int nextAnim) {
            return this.LoadAnimationWithNoInteraction(nextAnim);
        }

        /// <summary>
        /// Id of the field whose cell launched an activity or pushed a step; incoming results are
        /// written to that field, after which SetResult and OnActivityResult reset it to null.
        /// </summary>
        private string activityStarterField;

        public override void OnSaveInstanceState(Bundle outState) {
            // Enum stored as int; OnCreate falls back to TaskState.Errors when the key is missing.
            outState.PutInt("boxType", (int)boxType);
            outState.PutInt("taskId", taskId);
            outState.PutString("activityStarterField", activityStarterField);
            base.OnSaveInstanceState(outState);
        }

        public override bool HasStableIds => true;

        /// <summary>
        /// With a header row, that row gets id 1. A field row uses the number after the first two
        /// characters of its Id, so "ab42" gives 42. When that part does not parse, the id is
        /// position + 2, so position 0 gives 2 and never collides with the header's 1.
        /// </summary>
        public override long GetItemId(int position) {
            if (needHeaderRow && position == 0)
                return 1;
            if (content != null && int.TryParse(GetFieldAt(position).Id.Substring(2), out int id))
                return id;
            return position + 2;
        }

        protected override int GetNumberOfRows() {
            // Field count plus one when the header row is shown; with no content the table is
            // empty.
            return (content?.Fields.Length ?? 0) + (needHeaderRow ? 1 : 0);
        }

        private TaskField GetFieldAt(int row) {
            // Skips the header row when mapping a table row to a field, so with a header row, row
            // 3 maps to Fields[2].
            return content.Fields[needHeaderRow ? row - 1 : row];
        }

        protected override int GetCellTypeAt(int row) {
            if (needHeaderRow && row == 0)
                return 0;
            // View type 0 is reserved for the header, so field types from DetailCellFactory are
            // shifted up by one; factory type 2 becomes 3. CreateCellAt undoes the shift before
            // calling the factory.
            return DetailCellFactory.GetCellType(GetFieldAt(row)) + 1;
        }

        protected override TableCell CreateCellAt(ViewGroup parent, int viewType) {
            if (viewType == 0)
                return new TableHeaderCell(parent);
            return DetailCellFactory.CreateCell(this, parent, viewType - 1);
        }

        protected override void PrepareCellAt(int row, TableCell cell) {
            if (cell is TableHeaderCell headerCell) {
                string text;
                // In the Errors box with an error list, the header shows a title followed by one
                // "* " bullet line per error; otherwise it shows the task's send error.
                if (boxType == TaskState.Errors && content.Errors != null) {
                    text = Properties.Res.ErrorMultiple;
                    text += "\r\n\r\n* " + string.Join("\r\n* ", content.Errors);
                } else {
                    text = content.SendError;
                }
                headerCell.Text = text;
            } else {
                var field = GetFieldAt(row);
                var detailCell = (DetailCellBase)cell;
                // The second argument is false only in the Errors box. ValueChanged is reassigned
                // on every bind, so recycled cells keep reporting to this fragment.
                detailCell.BindToField(field, boxType != TaskState.Errors);
                detailCell.ValueChanged = OnValueChanged;
            }
        }

        public override void OnCreate(Bundle savedInstanceState) {
            base.OnCreate(savedInstanceState);
            // Cleared first so that a fresh fragment starts with no pending field; a restored
            // fragment takes it back from the bundle.
            activityStarterField = null;
            if (savedInstanceState != null) {
                boxType = (TaskState)savedInstanceState.GetInt("boxType", (int)TaskState.Errors);
                taskId = savedInstanceState.GetInt("taskId", 0);
                activityStarterField = savedInstanceState.GetString("activityStarterField");
            }
        }

        /// <summary>
        /// When attached, saves the current task's values before loading the new one so that edits
        /// are kept. When not yet added, it only stores the ids, and OnCreateView loads them later.
        /// </summary>
        public void SelectTask(TaskState boxType, int taskId) {
            this.boxType = boxType;
            this.taskId = taskId;
            if (IsAdded) {
                if(this.content != null)
                    AppContext.SaveTaskValues(this.content);
                LoadContent();
            }
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) {
            // The table must exist before LoadContent, because LoadContent ends in ReloadTable.
            SetTableView((RecyclerView)inflater.Inflate(Resource.Layout.Fragment_Detail, container, false), savedInstanceState, true);
            LoadContent();
            return TableView;
        }

        /// <summary>
        /// Keeps tracking running and accepts only fixes accurate to DesiredLocationAccuracyInMeters or better.
        /// </summary>
        bool DummyLocationTracker(Android.Locations.Location location) {
            return (location.Accuracy <= LocationManager.DesiredLocationAccuracyInMeters);
        }

        private void LoadContent() {
            // Stops tracking started for an earlier task before deciding whether this one needs
            // GPS.
            LocationManager.StopTracking(DummyLocationTracker);

            var value = AppContext.GetTask(boxType, taskId);
            if (value != null) {
                Title = value.Title;
                Subtitle = value.Subtitle;
                // Detaches from the previous task before attaching to the new one, so the handler
                // follows a single task.
                if (content != null)
                    content.NotifyValueChanged -= Task_NotifyValueChanged;
                content = value;
                content.NotifyValueChanged += Task_NotifyValueChanged;
                // The header row is shown when the Errors box task has a non-empty error list, or
                // when the task has errors and a send error; && binds tighter than ||.
                needHeaderRow = (boxType == TaskState.Errors && content.Errors?.Length > 0 || content.HasErrors && content.SendError != null);
                // Tracking starts only if fine location is already granted; no permission is
                // requested here.
                if (content.NeedGPS && AndroidX.Core.Content.ContextCompat.CheckSelfPermission(Activity, Android.Manifest.Permission.AccessFineLocation) == Android.Content.PM.Permission.Granted)
                    LocationManager.StartTracking(DummyLocationTracker);
            } else {
                // No task found: the table empties, and the zero taskId also hides the send
                // button.
                Title = Properties.Res.TitleNoTask;
                Subtitle = null;
                needHeaderRow = false;
                content = null;
                taskId = 0;
            }
            ReloadTable();
        }

        public override void OnDestroyView() {
            // Hides the keyboard, saves the values, stops tracking and detaches; content stays
            // null until the next OnCreateView loads it again.
            Unfocus();
            AppContext.SaveTaskValues(content);
            LocationManager.StopTracking(DummyLocationTracker);
            if (content != null)
                content.NotifyValueChanged -= Task_NotifyValueChanged;
            content = null;
            needHeaderRow = false;
            base.OnDestroyView();
        }

        private void Unfocus() {
            // Does nothing when no view holds focus; otherwise clears focus and hides the soft
            // keyboard for that view's window.
            var v = Activity.CurrentFocus;
            if (v != null) {
                v.ClearFocus();
                var imm = (Android.Views.InputMethods.InputMethodManager)Activity.GetSystemService(Context.InputMethodService);
                imm.HideSoftInputFromWindow(v.WindowToken, Android.Views.InputMethods.HideSoftInputFlags.None);
            }
        }

        public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater) {
            base.OnCreateOptionsMenu(menu, inflater);
            this.LoadOptionsMenu(Resource.Menu.DetailSubMenu, menu, inflater);
        }

        public override void OnPrepareOptionsMenu(IMenu menu) {
            base.OnPrepareOptionsMenu(menu);
            // The send button is shown only when a task is loaded in the Errors box.
            menu.FindItem(Resource.Id.sendTaskActionButton).SetVisible((taskId != 0) && (boxType == TaskState.Errors));
        }

        public override bool OnOptionsItemSelected(IMenuItem item) {
            if (base.OnOptionsItemSelected(item))
                return true;

            switch (item.ItemId) {
                case Resource.Id.sendTaskActionButton:
                    // VerifyFields reports whether it changed anything, and the table is reloaded
                    // only then. Values are saved before any branch: field errors show an alert,
                    // GPS tasks fetch a location first, and all others are sent at once.
                    if ((content != null) && (boxType == TaskState.Errors)) {
                        Unfocus();
                        var hasChanges = content.VerifyFields();
                        AppContext.SaveTaskValues(content);
                        if (content.ValueBag.HasErrors) {
                            if (hasChanges)
                                ReloadTable();
                            OSUtilities.Alert(Context, Properties.Res.ErrorMultiple, Properties.Res.ErrorInstructions, null, null);
                        } else if (content.NeedGPS) {
                            // LocationActivity's answer comes back in OnActivityResult under
                            // GetLocationActivityRequest and finishes through
                            // DoSendContent(Location).
                            var locationIntent = new Intent(Context, typeof(LocationActivity));
                            StartActivityForResult(locationIntent, GetLocationActivityRequest);
                        } else {
                            DoSendContent();
                        }
                    }
                    return true;
            }

            return false;
        }

        private void DoSendContent(Location location) {
            // A null location shows an error and the task is not sent.
            if (location == null) {
                OSUtilities.Error(Context, "Location services are not enabled", null);
                return;
            }
            content.Location = location;
            DoSendContent();
        }

        private void DoSendContent() {
            AppContext.SendTask(content);
            BackgroundSync.StartSyncNow(true, false);
            // Leaves the detail screen after sending. When there is no step to pop, MainActivity
            // is asked to select task id 0, which shows the empty state.
            if (!NavigationManager.PopStep())
                ((MainActivity)Activity).FireSelectTask(boxType, 0);
        }

        /// <summary>
        /// Handler given to cells: finds the field by the cell's id, stamps Modified in UTC, parses
        /// the text with the current culture and local time zone, then redraws that cell.
        /// </summary>
        public void OnValueChanged(DetailCellBase cell, string value) {
            var field = Array.Find(content.Fields, f => f.Id == cell.FieldId);
            content.Modified = DateTime.UtcNow;
            field.SetValue(value, CultureInfo.CurrentCulture, TimeZoneInfo.Local);
            ReloadCell(cell);
        }

        /// <summary>
        /// Used for results that arrive with only a field id; the cell is redrawn only if it is
        /// currently visible.
        /// </summary>
        private void OnValueChanged(string fieldId, string value) {
            var field = Array.Find(content.Fields, f => f.Id == fieldId);
            content.Modified = DateTime.UtcNow;
            field.SetValue(value, CultureInfo.CurrentCulture, TimeZoneInfo.Local);
            var cells = GetVisibleCells();
            var cell = Array.Find(cells, (cellBase) => (cellBase is DetailCellBase detailCell) && (detailCell.FieldId == fieldId));
            if (cell != null)
                ReloadCell(cell);
        }

        /// <summary>
        /// Reacts to field changes raised by the task itself; once content is null, notifications
        /// are ignored.
        /// </summary>
        private void Task_NotifyValueChanged(TaskField field) {
            if (content != null) {
                var cells = GetVisibleCells();
                var cell = Array.Find(cells, (cellBase) => (cellBase is DetailCellBase detailCell) && (detailCell.FieldId == field.Id));
                if (cell != null)
                    ReloadCell(cell);
            }
        }

        /// <summary>
        /// The push is posted as a Handler message instead of being run directly; when the message
        /// is handled, the field id is recorded and MainActivity pushes the fragment. The chosen
        /// value comes back through INavigationStep.SetResult.
        /// </summary>
        public void PushStep(string fieldId, AndroidX.Fragment.App.Fragment fragment) {
            var message = new Message { Obj = fragment };
            message.Data.PutString("fieldId", fieldId);
            var handler = new Handler(x => {
                activityStarterField = x.Data.GetString("fieldId");
                ((MainActivity)Activity).NavigationManager.PushStep((AndroidX.Fragment.App.Fragment)x.Obj);
            });
            handler.SendMessage(message);
        }

        public void StartActivityForResult(string fieldId, Intent intent, int requestCode) {
            // Recorded before launching so that OnActivityResult knows which field receives the
            // result.
            activityStarterField = fieldId;
            StartActivityForResult(intent, requestCode);
        }

        void INavigationStep.SetResult(int code, object result) {
            // Only option-selection results are applied, but every call clears the pending field.
            if (code == SelectOptionFragmentRequest)
                OnValueChanged(activityStarterField, (string)result);
            activityStarterField = null;
        }

        public override void OnActivityResult(int requestCode, int resultCode, Intent data) {
            base.OnActivityResult(requestCode, resultCode, data);
            // Results other than Ok change nothing; the pending field is still cleared at the end.
            if (resultCode == (int)Result.Ok) {
                switch (requestCode) {
                    case BarcodeActivityRequest:
                        OnValueChanged(activityStarterField, data.GetStringExtra("value"));
                        break;
                    case SignatureActivityRequest:
                        OnValueChanged(activityStarterField, data.GetStringExtra("value"));
                        break;
                    case GetLocationActivityRequest:
                        // Coordinates missing from the intent become NaN.
                        var location = new Location {
                            Latitude = data.GetDoubleExtra("latitude", Double.NaN),
                            Longitude = data.GetDoubleExtra("longitude", Double.NaN)
                        };
                        DoSendContent(location);
                        break;
                    case PickFileActivityRequest:
                        // The field id is passed as an argument, because the field itself is
                        // cleared right after this switch while the permission callback may run
                        // later.
                        CheckStoragePermissionAndSetValue(activityStarterField, data);
                        break;
                    default:
                        break;
                }
            }
            activityStarterField = null;
        }

        /// <summary>
        /// Two sources: a camera capture (the "action" extra equals ActionImageCapture) keeps the
        /// photo at its own path as photo.jpg, and any other pick is copied by HandlePickFile.
        /// Exceptions, including the size checks, are shown through OSUtilities.Error rather than
        /// thrown.
        /// </summary>
        private void CheckStoragePermissionAndSetValue(string activityStarterField, Intent data) {
            async System.Threading.Tasks.Task SetFileValue(bool granted) {
                if (granted) {
                    try {
                        FileField.FileDescriptor value;
                        if (data.GetStringExtra("action") == Android.Provider.MediaStore.ActionImageCapture) {
                            var photoPath = ((Uri)data.GetParcelableExtra("path")).Path;
                            var fileInfo = new FileInfo(photoPath);
                            // Files are limited to 1 through AppContext.UploadLimit bytes, the same range as
                            // HandlePickFile.
                            var fileSize = (int)fileInfo.Length;
                            if (fileSize == 0)
                                throw new IOException(Properties.Res.ErrorEmptyFile);
                            if (fileSize > AppContext.UploadLimit)
                                throw new IOException(Properties.Res.ErrorFileTooLarge);
                            value = new FileField.FileDescriptor {
                                FileName = "photo.jpg",
                                MimeType = "image/jpeg",
                                Size = fileSize,
                                LocalPath = photoPath
                            };
                        } else {
                            value = await HandlePickFile(data.Data);
                        }
                        OnValueChanged(activityStarterField, value.ToValueString());
                    } catch (Exception ex) {
                        OSUtilities.Error(Context, ex);
                    }
                } else {
                    // On refusal it asks again through the same requester, and the next answer is
                    // fed back into SetFileValue.
                    PermissionRequester.CheckPermission(Android.Manifest.Permission.ReadExternalStorage, this, Properties.Res.NeedStoragePermissionTitle,
                        Properties.Res.NeedStoragePermissionMessage, async (_) => await SetFileValue(_));
                }
            }

            PermissionRequester.CheckPermission(Android.Manifest.Permission.ReadExternalStorage, this, Properties.Res.NeedStoragePermissionTitle,
                Properties.Res.NeedStoragePermissionMessage, async (granted) => await SetFileValue(granted));
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [Android.Runtime.GeneratedEnum] Android.Content.PM.Permission[] grantResults) {
			// Forwarding is needed because PermissionRequester runs pending callbacks only from
			// here.
			PermissionRequester.OnRequestPermissionsResult(requestCode, permissions, grantResults);
		}

		/// <summary>
		/// Reads the display name and size from the first row of the content query, checks that the
		/// size is between 1 and AppContext.UploadLimit, then copies the content into the upload
		/// queue while a spinner shows. CreateNew fails if the target already exists.
		/// </summary>
		private async Task<FileField.FileDescriptor> HandlePickFile(Uri uri) {
            var cr = Context.ContentResolver;
            var mimeType = cr.GetType(uri);
            string fileName;
            string extension;
            int fileSize;
            using (var cursor = cr.Query(uri, null, null, null, null)) {
                var nameIndex = cursor.GetColumnIndex(Android.Provider.IOpenableColumns.DisplayName);
                var sizeIndex = cursor.GetColumnIndex(Android.Provider.IOpenableColumns.Size);
                cursor.MoveToFirst();
                fileName = cursor.GetString(nameIndex);
                extension = Path.GetExtension(fileName);
                fileSize = (int)cursor.GetLong(sizeIndex);
            }
            if (fileSize == 0)
                throw new IOException(Properties.Res.ErrorEmptyFile);
            if (fileSize > AppContext.UploadLimit)
                throw new IOException(Properties.Res.ErrorFileTooLarge);
            // Random name with the picked file's extension, so "report.pdf" becomes a random name
            // ending in ".pdf".
            var localPath = Path.Combine(ApplicationInfo.UploadQueuePath, Path.GetRandomFileName() + extension);
            var progressDialog = new ProgressDialog(Context);
            progressDialog.Indeterminate = true;
            progressDialog.SetProgressStyle(ProgressDialogStyle.Spinner);
            progressDialog.SetTitle(Properties.Res.MessageWait);
            progressDialog.Show();
            try {
                using (var inputStream = cr.OpenInputStream(uri))
                using (var outputStream = System.IO.File.Open(localPath, System.IO.FileMode.CreateNew)) {
                    await inputStream.CopyToAsync(outputStream);
                }
            } catch {
                // A partial copy is deleted before the exception is rethrown; the dialog is
                // dismissed on both paths.
                OSUtilities.SafeDeleteFile(localPath);
                throw;
            } finally {
                progressDialog.Dismiss();
            }
            return new FileField.FileDescriptor {
                FileName = fileName,
                MimeType = mimeType,
                Size = fileSize,
                LocalPath = localPath
            };
        }

        /// <summary>
        /// Snapshot of the fragment's state; counts are null when no task is loaded.
        /// </summary>
        protected override void CollectDebugInfo(Dictionary<string, object> debugData) {
            debugData.Add("boxType", boxType);
            debugData.Add("taskId", taskId);
            debugData.Add("needHeaderRow", needHeaderRow);
            debugData.Add("content.fieldCount", content?.Fields?.Length);
            debugData.Add("content.errorCount", content?.Errors?.Length);
            debugData.Add("activityStarterField", activityStarterField);
        }

    }
}
