/*
 * Shows the tasks of one box (Inbox, Outbox or Sent Items) in a swipe-to-refresh RecyclerView,
 * keeps one task highlighted, and reports selections and deletions through
 * MainActivity.FireSelectTask. SelectTask switches the box, moves the selection or forces a
 * reload. ReloadDataAsync runs AppContext.GetList on a background task and swaps in the result,
 * cancelling older loads so only the newest one lands. OnResume subscribes to AppContext and
 * connectivity events and OnPause unsubscribes; the handlers move to the UI thread to reload or to
 * refresh the banner, refresher and status toast. Swipe-left deletion is gated by CanDeleteRow and
 * drawn by the nested decoration and touch-helper classes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using AndroidX.SwipeRefreshLayout.Widget;
using Xamarin.Essentials;
using Res = LanlaNia.MobileApp.Properties.Res;

namespace LanlaNia.MobileApp.Droid
{
  using Task = System.Threading.Tasks.Task;
  public class BoxViewFragment : TableViewFragment, INavigationStep, SwipeRefreshLayout.IOnRefreshListener
  {
    /// <summary>
    /// Icon code shown in place of the task's own icon whenever the task has errors.
    /// </summary>
    private const int WarningIconId = 0xF06A;
    private string title;
    /// <summary>
    /// Source for the load in flight; each ReloadDataAsync cancels the previous one, and OnPause
    /// cancels it too.
    /// </summary>
    private CancellationTokenSource loadDataCancellationTokenSource;
    private TextView bannerView;
    /// <summary>
    /// ReloadDataAsync does nothing while this is TaskState.None.
    /// </summary>
    private TaskState boxType;
    private int selectedTaskId;
    /// <summary>
    /// Null until the first load completes; GetNumberOfRows counts that as zero rows.
    /// </summary>
    private List<TaskRecord> taskList;
    private SwipeRefreshLayout refresher;
    /// <summary>
    /// Current status toast; cancelled before a new one is shown and on pause.
    /// </summary>
    private Toast toast;

    public BoxViewFragment ()
    {
      HasOptionsMenu = true;
    }

    /// <summary>
    /// Ids come from GetItemId, which returns each task's own id.
    /// </summary>
    public override bool HasStableIds => true;

    /// <summary>
    /// Three cases: a different box resets the title and selection and reloads if the table exists;
    /// the same box with needReload adopts taskId and reloads; otherwise only the highlight moves.
    /// Example: SelectTask(Inbox, 7, false) while Inbox shows task 3 selected just moves the
    /// highlight from 3 to 7.
    /// </summary>
    public void SelectTask (TaskState boxType, int taskId, bool needReload)
    {
      if (this.boxType != boxType) {
        this.boxType = boxType;
        this.selectedTaskId = taskId;
        switch (this.boxType) {
          case TaskState.Inbox:
            Title = Res.TitleInbox;
            break;
          case TaskState.Outbox:
            Title = Res.TitleOutbox;
            break;
          case TaskState.SentItems:
            Title = Res.TitleSentItems;
            break;
        }
        // Only Sent Items has the delete-all menu, so the menu is rebuilt on every box change.
        Activity.InvalidateOptionsMenu ();
        // Without a table the view is not created yet; OnResume loads the new box later.
        if (TableView != null) {
          // Pull-to-refresh stays off for Sent Items and whenever there is no internet access.
          refresher.Enabled = this.boxType != TaskState.SentItems && Connectivity.NetworkAccess == NetworkAccess.Internet;
          ReloadDataAsync ();
        }
      } else if (TableView != null) {
        if (needReload) {
          this.selectedTaskId = taskId;
          ReloadDataAsync ();
        } else {
          if (this.selectedTaskId != taskId) {
            HighlightSelectedTask (taskId);
          }
        }
      }
    }

    public override void OnCreateOptionsMenu (IMenu menu, MenuInflater inflater)
    {
      base.OnCreateOptionsMenu (menu, inflater);
      if (boxType == TaskState.SentItems) {
        OSUtilities.LoadOptionsMenu (this, Resource.Menu.MenuSentItems, menu, inflater);
      }
    }

    public override void OnPrepareOptionsMenu (IMenu menu)
    {
      base.OnPrepareOptionsMenu (menu);
      // Null when the Sent Items menu was not inflated.
      var deleteAll = menu.FindItem (Resource.Id.DeleteAll);
      if (deleteAll != null) {
        deleteAll.SetVisible (boxType == TaskState.SentItems);
      }
    }

    public override bool OnOptionsItemSelected (IMenuItem item)
    {
      switch (item.ItemId) {
        // The when guard lets the same item id in other boxes fall through to the base handler.
        case Resource.Id.DeleteAll when boxType == TaskState.SentItems:
          OSUtilities.Confirm (
            Context,
            Res.TitleWarning,
            Res.MessageDeleteAllSentItems,
            null,
            () => {
              // Reloads only when the delete reports success.
              if (AppContext.DeleteSentTasks ()) {
                ReloadDataAsync ();
              }
            });
          return true;
      }
      return base.OnOptionsItemSelected (item);
    }

    public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
    {
      var rootView = (ViewGroup)inflater.Inflate (Resource.Layout.BoxLayout, container, false);
      bannerView = rootView.FindViewById<TextView> (Resource.Id.Banner);
      refresher = rootView.FindViewById<SwipeRefreshLayout> (Resource.Id.RefreshLayout);
      refresher.SetOnRefreshListener (this);
      SetTableView (rootView.FindViewById<RecyclerView> (Resource.Id.RecyclerView), savedInstanceState, true);
      TableView.AddItemDecoration (new DeleteItemDecoration ());
      // Swipe-left deletion; the decoration above paints red where rows slide to close the gap.
      new ItemTouchHelper (new DeleteItemTouchHelperCallback (this)).AttachToRecyclerView (TableView);
      return rootView;
    }

    public override void OnDestroyView ()
    {
      // Cleared so UpdateAppContextState, which returns early on a null refresher, does nothing
      // once the view is gone.
      bannerView = null;
      refresher = null;
      base.OnDestroyView ();
    }

    /// <summary>
    /// Requires every listed task to carry an id.
    /// </summary>
    public override long GetItemId (int position) => taskList[position].Id.Value;

    /// <summary>
    /// Inbox rows are deletable only when FromSticky is set, Sent Items rows always, Outbox rows
    /// never.
    /// </summary>
    public bool CanDeleteRow (int row)
    {
      switch (boxType) {
        case TaskState.Inbox:
          return taskList[row].FromSticky;
        case TaskState.Outbox:
          return false;
        case TaskState.SentItems:
          return true;
        default:
          return false;
      }
    }

    /// <summary>
    /// Works on visible cells only; rows scrolled off screen pick up the state in PrepareCellAt.
    /// Returns false and changes nothing when taskId is already selected.
    /// </summary>
    public bool HighlightSelectedTask (int taskId)
    {
      if (taskId != selectedTaskId) {
        var cell = Array.Find (GetVisibleCells (), t => ((BoxTableCell)t).TaskId == selectedTaskId);
        if (cell != null) {
          cell.ItemView.Activated = false;
        }
        selectedTaskId = taskId;
        cell = Array.Find (GetVisibleCells (), t => ((BoxTableCell)t).TaskId == selectedTaskId);
        if (cell != null) {
          cell.ItemView.Activated = true;
        }
        return true;
      } else {
        return false;
      }
    }

    public void DeleteRow (int row)
    {
      // Id captured before the row leaves taskList.
      var deleteTaskId = taskList[row].Id.Value;
      AppContext.DeleteTask (taskList[row].Id.Value);
      taskList.RemoveAt (row);
      // Notifying just the removed position lets the list animate the gap instead of rebinding
      // every row.
      Adapter.NotifyItemRemoved (row);
      // Deleting the selected task clears the selection by reporting task id 0.
      if (selectedTaskId == deleteTaskId) {
        ((MainActivity)Activity).FireSelectTask (boxType, 0, false);
      }
    }

    protected override int GetNumberOfRows () => taskList?.Count ?? 0;

    protected override TableCell CreateCellAt (ViewGroup parent, int viewType)
    {
      return new BoxTableCell (parent);
    }

    protected override void PrepareCellAt (int row, TableCell cellBase)
    {
      var cell = (BoxTableCell)cellBase;
      var task = taskList[row];
      cell.TaskId = task.Id.Value;
      // Recycled cells are reset here, so the highlight follows the task, not the view.
      cell.ItemView.Activated = (cell.TaskId == selectedTaskId);
      cell.Title = task.Title;
      cell.Subtitle = task.Subtitle;
      // Inbox rows show creation time; the other boxes show sent time.
      cell.Time = Utilities.FormatUtcDate (boxType == TaskState.Inbox ? task.Created : task.Sent);
      // Erroring tasks show the warning icon, tinted red only in Outbox; unread tasks get the
      // unread marker.
      cell.SetIconResource (task.HasErrors ? WarningIconId : task.IconId, (boxType == TaskState.Outbox && task.HasErrors ? "#FF0000" : task.Color), !task.Read);
    }

    protected override void OnCellClicked (TableCell newCell)
    {
      base.OnCellClicked (newCell);
      // The old highlight is cleared only if that row is visible and is not the clicked cell.
      var oldCell = Array.Find (GetVisibleCells (), t => ((BoxTableCell)t).TaskId == selectedTaskId);
      if (oldCell != null && oldCell != newCell) {
        oldCell.ItemView.Activated = false;
      }
      var boxCell = (BoxTableCell)newCell;
      selectedTaskId = boxCell.TaskId;
      newCell.ItemView.Activated = true;
      // Looked up by id so Read can be set on the list's own record.
      var task = taskList.Find (t => t.Id.Value == selectedTaskId);
      // The local flag and icon change only when AppContext reports the task was marked read.
      if (!task.Read && AppContext.MarkTaskRead (task.Id.Value)) {
        task.Read = true;
        boxCell.SetIconResource (task.HasErrors ? WarningIconId : task.IconId, (boxType == TaskState.Outbox && task.HasErrors ? "#FF0000" : task.Color), false);
      }
      ((MainActivity)Activity).FireSelectTask (boxType, task.Id.Value, false);
    }

    void SwipeRefreshLayout.IOnRefreshListener.OnRefresh ()
    {
      // Outbox passes true as the first argument, Inbox as the second, Sent Items all false; the
      // spinner stops when UpdateAppContextState sees the Idle state.
      BackgroundSync.StartSyncNow (boxType == TaskState.Outbox, boxType == TaskState.Inbox, false);
    }

    /// <summary>
    /// UpdateAppContextState runs first so the banner and refresher match the current state before
    /// the list loads.
    /// </summary>
    public override async void OnResume ()
    {
      base.OnResume ();
      UpdateAppContextState ();
      Connectivity.ConnectivityChanged += Connectivity_Changed;
      AppContext.OnNewTasks += AppContext_OnNewTasks;
      AppContext.OnSendTask += AppContext_OnSendTask;
      AppContext.OnSubmitTask += AppContext_OnSubmitTask;
      AppContext.OnStateChanged += AppContext_StateChanged;
      AppContext.OnUpdateAvailable += AppContext_OnUpdateAvailable;
      await ReloadDataAsync ();
    }

    public override void OnPause ()
    {
      // Cancels a load in flight so its result is dropped after pause.
      loadDataCancellationTokenSource?.Cancel ();
      AppContext.OnStateChanged -= AppContext_StateChanged;
      AppContext.OnSubmitTask -= AppContext_OnSubmitTask;
      AppContext.OnSendTask -= AppContext_OnSendTask;
      AppContext.OnNewTasks -= AppContext_OnNewTasks;
      AppContext.OnUpdateAvailable -= AppContext_OnUpdateAvailable;
      Connectivity.ConnectivityChanged -= Connectivity_Changed;
      if (toast != null) {
        toast.Cancel ();
        toast = null;
      }
      base.OnPause ();
    }

    #region INavigationStep members

    public NavigationManager NavigationManager { get; set; }
    /// <summary>
    /// A changed title asks NavigationManager to refresh the shown title.
    /// </summary>
    public string Title {
      get => title;
      private set {
        if (title != value) {
          title = value;
          NavigationManager?.UpdateUI ();
        }
      }
    }
    string INavigationStep.Subtitle => null;
    /// <summary>
    /// Box views offer no back navigation and ignore results.
    /// </summary>
    bool INavigationStep.AllowBack => false;

    void INavigationStep.SetResult (int code, object result) { }
    #endregion

    #region Event handlers

    #region AppContext events

    /// <summary>
    /// Each AppContext handler reloads on the UI thread, and only for the boxes the event affects:
    /// new tasks touch Inbox, a send touches Outbox and Inbox, a submit touches Sent Items and
    /// Outbox.
    /// </summary>
    public void AppContext_OnNewTasks ()
    {
      if (boxType == TaskState.Inbox) {
        Activity.RunOnUiThread (async () => await ReloadDataAsync ());
      }
    }

    public void AppContext_OnSendTask (int taskId)
    {
      if (boxType == TaskState.Outbox || boxType == TaskState.Inbox) {
        Activity.RunOnUiThread (async () => await ReloadDataAsync ());
      }
    }

    public void AppContext_OnSubmitTask (int taskId)
    {
      if (boxType == TaskState.SentItems || boxType == TaskState.Outbox) {
        Activity.RunOnUiThread (async () => await ReloadDataAsync ());
      }
    }

    #endregion

    /// <summary>
    /// State, connectivity and update events all rerun UpdateAppContextState on the UI thread.
    /// </summary>
    private void AppContext_StateChanged (AppContextState state)
    {
      Activity.RunOnUiThread (UpdateAppContextState);
    }

    void Connectivity_Changed (object _sender, EventArgs _args)
    {
      Activity.RunOnUiThread (UpdateAppContextState);
    }

    private void AppContext_OnUpdateAvailable ()
    {
      Activity.RunOnUiThread (UpdateAppContextState);
    }

    #endregion

    #region Private members
    /// <summary>
    /// With internet, enables refresh except in Sent Items, shows a green update banner when an
    /// update URL exists, and picks a status toast from the state; without internet, shows a red
    /// banner and disables refresh.
    /// </summary>
    private void UpdateAppContextState ()
    {
      if (refresher == null) {
        return;
      }
      string toastStr = null;
      if (Connectivity.NetworkAccess == NetworkAccess.Internet) {
        refresher.Enabled = boxType != TaskState.SentItems;
        if (AppContext.UpdateURL != null) {
          bannerView.SetBackgroundColor (Color.ForestGreen);
          bannerView.Text = Res.NeedUpdate;
          bannerView.Visibility = ViewStates.Visible;
          // Removing before adding keeps repeated calls from stacking click handlers.
          bannerView.Click -= OpenStore;
          bannerView.Click += OpenStore;
        } else {
          bannerView.Visibility = ViewStates.Gone;
        }
        switch (AppContext.State) {
          case AppContextState.NotPaired:
            // An unpaired app starts pairing for a result.
            Activity.StartActivityForResult (typeof (PairActivity), MainActivity.PAIR_UNPAIR_REQUEST);
            break;
          case AppContextState.Idle:
            // Idle ends the spinner started by a pull-to-refresh.
            refresher.Refreshing = false;
            if (boxType == TaskState.Inbox) {
              // With a recorded refresh time, the Inbox toast shows it; with NoLastUpdate it asks
              // for a refresh.
              if (AppContext.LastRefresh != TaskList.NoLastUpdate) {
                toastStr = string.Format (Res.StatusLastUpdated, Utilities.FormatUtcDate (AppContext.LastRefresh, true));
              } else {
                toastStr = Res.StatusNeedsRefresh;
              }
            }
            break;
          case AppContextState.Downloading:
            toastStr = Res.StatusDownloading;
            break;
          case AppContextState.Uploading:
          case AppContextState.SendingLogs:
            toastStr = Res.StatusSending;
            break;
        }
        if (toast != null) {
          toast.Cancel ();
          toast = null;
        }
        if (toastStr != null) {
          toast = Toast.MakeText (new SafeToastContext (Activity), toastStr, ToastLength.Short);
          toast.SetGravity (GravityFlags.Bottom | GravityFlags.CenterHorizontal, 0, 0);
          // Show is posted through a Handler; the null-conditional skips it if the toast was
          // cancelled and cleared before the message runs.
          new Handler (msg => toast?.Show ()).SendEmptyMessage (0);
        }
      } else {
        bannerView.Click -= OpenStore;
        bannerView.SetBackgroundColor (Color.Red);
        bannerView.Text = Res.ErrorNoInternet;
        bannerView.Visibility = ViewStates.Visible;
        refresher.Refreshing = false;
        refresher.Enabled = false;
      }
    }

    private void OpenStore (object sender, EventArgs e) => OSUtilities.OpenStore (this);

    /// <summary>
    /// Each call cancels the previous load, runs GetList on a background task, then checks its own
    /// token, so a stale load never overwrites taskList. Example: with loads A then B, starting B
    /// cancels A's token, so A ends in the catch, is logged, and only B's list is shown.
    /// </summary>
    private async Task ReloadDataAsync ()
    {
      if (boxType == TaskState.None)
        return;

      loadDataCancellationTokenSource?.Cancel ();

      refresher.Refreshing = true;
      var cancellationTokenSource = loadDataCancellationTokenSource = new CancellationTokenSource ();
      try {
        List<TaskRecord> foundTaskList;
        using (cancellationTokenSource) {
          foundTaskList = await Task.Factory.StartNew (() => AppContext.GetList (boxType), cancellationTokenSource.Token);
          // A load cancelled by a newer one or by OnPause drops its result.
          cancellationTokenSource.Token.ThrowIfCancellationRequested ();
        }
        this.loadDataCancellationTokenSource = null;
        taskList = foundTaskList;
        ReloadTable ();
      } catch (Exception ex) {
        // A newer load keeps its own source.
        if (this.loadDataCancellationTokenSource == cancellationTokenSource)
          this.loadDataCancellationTokenSource = null;
        AppContext.LogError (ex);
      } finally {
        // refresher is null if the view was destroyed during the await.
        if (refresher != null)
          refresher.Refreshing = false;
      }
    }
    #endregion

    /// <summary>
    /// Row view for one task; TaskId ties the visible cell to its record for highlight lookups.
    /// </summary>
    class BoxTableCell : TableCell, ICheckable
    {
      private TextView titleView;
      private TextView subtitleView;
      private TextView timeView;
      private ImageView iconView;

      private BoxTableCell (View view) : base (view)
      {
        iconView = ItemView.FindViewById<ImageView> (Resource.Id.icon);
        titleView = view.FindViewById<TextView> (Resource.Id.title);
        subtitleView = view.FindViewById<TextView> (Resource.Id.subtitle);
        timeView = ItemView.FindViewById<TextView> (Resource.Id.time);
      }

      public BoxTableCell (ViewGroup parent)
        : this (FromResource (parent, Resource.Layout.BoxListItem))
      { }

      public int TaskId { get; set; }

      public string Title {
        get => titleView.Text;
        set => titleView.Text = value;
      }

      public string Subtitle {
        get => subtitleView.Text;
        set {
          subtitleView.Text = value;
          // Null or empty subtitles collapse the line.
          subtitleView.Visibility = string.IsNullOrEmpty (value) ? ViewStates.Gone : ViewStates.Visible;
        }
      }

      public string Time {
        get => timeView.Text;
        set => timeView.Text = value;
      }

      public void SetIconResource (int iconId, string color, bool unread)
      {
        // A nonzero iconId is drawn as the first UTF-16 unit of that code point; zero falls back
        // to the title's first character, which requires a non-empty title. Drawn at 36 dp in the
        // given color, with the unread marker.
        iconView.SetImageDrawable (new IconDrawable (iconView.Context, iconId != 0 ? char.ConvertFromUtf32 (iconId)[0] : Title[0]).SizeDp (36).Color (OSUtilities.ToUIColor (new RGBColor (color))).Unread (unread));
      }

      public bool Checked { get; set; }

      public void Toggle ()
      {
        Checked = !Checked;
      }
    }

    /// <summary>
    /// Runs only while the item animator is active after a removal.
    /// </summary>
    class DeleteItemDecoration : RecyclerView.ItemDecoration
    {
      private Drawable background = new ColorDrawable (Color.Red);

      public override void OnDraw (Canvas c, RecyclerView parent, RecyclerView.State state)
      {
        if (parent.GetItemAnimator ().IsRunning) {
          // some items might be animating down and some items might be animating up to close the gap left by the removed item
          // this is not exclusive, both movement can be happening at the same time
          // to reproduce this leave just enough items so the first one and the last one would be just a little off screen
          // then remove one from the middle

          // find first child with translationY > 0
          // and last one with translationY < 0
          // we're after a rect that is not covered by recycler-view's content
          // at the begining or the end of the list, so that will be calculated after iteration is finished.
          View lastViewComingDown = null, firstViewComingUp = null;

          int left = 0, right = parent.Width, top = 0, bottom = 0;

          for (int i = 0, count = parent.GetLayoutManager ().ChildCount; i < count; i++) {
            View child = parent.GetLayoutManager ().GetChildAt (i);
            if (child.TranslationY < 0) {
              lastViewComingDown = child;
            } else if (child.TranslationY > 0 && firstViewComingUp == null) {
              firstViewComingUp = child;
            }
          }

          if (lastViewComingDown != null && firstViewComingUp != null) {
            // views are coming down AND going up to fill the void
            top = lastViewComingDown.Bottom + (int)lastViewComingDown.TranslationY;
            // Example: a row with Bottom 300 and TranslationY -100 plus one below it with Top 400
            // and TranslationY 50 give a red band from 200 to 450.
            bottom = firstViewComingUp.Top + (int)firstViewComingUp.TranslationY;
          } else if (lastViewComingDown != null) {
            // views are going down to fill the void
            top = lastViewComingDown.Bottom + (int)lastViewComingDown.TranslationY;
            bottom = lastViewComingDown.Bottom;
          } else if (firstViewComingUp != null) {
            // views are coming up to fill the void
            top = firstViewComingUp.Top;
            bottom = firstViewComingUp.Top + (int)firstViewComingUp.TranslationY;
          }

          // With no translated child, top and bottom stay 0 and the band is empty.
          background.SetBounds (left, top, right, bottom);
          background.Draw (c);
        }
        base.OnDraw (c, parent, state);
      }
    }

    /// <summary>
    /// Allows left swipes only and no drags; draws a red strip with a white delete icon under the
    /// sliding row and passes swiped rows to DeleteRow.
    /// </summary>
    class DeleteItemTouchHelperCallback : ItemTouchHelper.SimpleCallback
    {
      private BoxViewFragment fragment;
      // we want to cache these and not allocate anything repeatedly in the onChildDraw method
      private Drawable background;
      private Drawable xMark;
      private int xMarkMargin;
      /// <summary>
      /// Drawables are created on the first draw, when a context is available.
      /// </summary>
      private bool initialized;

      public DeleteItemTouchHelperCallback (BoxViewFragment fragment) : base (0, ItemTouchHelper.Left)
      {
        this.fragment = fragment;
      }

      private void Init (Context context)
      {
        background = new ColorDrawable (Color.Red);
        xMark = OSUtilities.LoadTinted (context, Resource.Drawable.ic_delete_proto_24px, null, Color.White);
        // Raw pixels between the icon and the row's right edge.
        xMarkMargin = 16;
        initialized = true;
      }

      public override bool OnMove (RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder, RecyclerView.ViewHolder target)
      {
        return false;
      }

      public override int GetSwipeDirs (RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder)
      {
        // NoPosition means the holder is no longer bound to an adapter row, e.g. mid-removal.
        if (viewHolder.AdapterPosition == RecyclerView.NoPosition)
          return 0;
        var row = viewHolder.AdapterPosition;
        // Rows the fragment won't delete return 0, so they cannot be swiped at all.
        if (!fragment.CanDeleteRow (row))
          return 0;
        return base.GetSwipeDirs (recyclerView, viewHolder);
      }

      public override void OnSwiped (RecyclerView.ViewHolder viewHolder, int direction)
      {
        var row = viewHolder.AdapterPosition;
        fragment.DeleteRow (row);
      }

      public override void OnChildDraw (Canvas c, RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder, float dX, float dY, int actionState, bool isCurrentlyActive)
      {
        View itemView = viewHolder.ItemView;
        if (viewHolder.AdapterPosition == RecyclerView.NoPosition)
          return;
        if (!initialized) {
          Init (recyclerView.Context);
        }
        // dX is negative for a left swipe, so the red area runs back from the right edge by the
        // swipe distance; Right 1080 with dX -200 gives 880 to 1080.
        background.SetBounds (itemView.Right + (int)dX, itemView.Top, itemView.Right, itemView.Bottom);
        background.Draw (c);

        int itemHeight = itemView.Bottom - itemView.Top;
        int iconWidth = xMark.IntrinsicWidth;
        int iconHeight = xMark.IntrinsicWidth;

        // The icon sits xMarkMargin in from the right edge and is vertically centred in the row.
        var xMarkLeft = itemView.Right - xMarkMargin - iconWidth;
        var xMarkRight = itemView.Right - xMarkMargin;
        var xMarkTop = itemView.Top + (itemHeight - iconHeight) / 2;
        var xMarkBottom = xMarkTop + iconHeight;

        // Skips drawing when the icon has no width.
        if (xMarkLeft < xMarkRight) {
          xMark.SetBounds (xMarkLeft, xMarkTop, xMarkRight, xMarkBottom);
          xMark.Draw (c);
        }

        // The base call translates the row itself by dX.
        base.OnChildDraw (c, recyclerView, viewHolder, dX, dY, actionState, isCurrentlyActive);
      }
    }
  }
}
