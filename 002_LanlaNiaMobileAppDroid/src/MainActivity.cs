/*
 * Runs the app's main screen: a navigation drawer lists the task boxes and the create actions, and
 * a content area's layout depends on the chosen box and on whether that layout has a right-side
 * pane (split view). OnCreate reads the box type from saved state or intent extras and builds the
 * content through InflateMainContent. On recreation it rebuilds the fragment stack from the type
 * names and saved states that OnSaveInstanceState wrote under the tags "step1", "step2" and so on.
 * SelectTask is the central switch: it reinflates the content when moving to or from the sticky
 * board, and otherwise pops steps and tells the list and detail fragments what to show. Drawer
 * counts and create actions are reloaded off the UI thread when AppContext events fire, and those
 * events are subscribed only between OnStart and OnStop.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using Google.Android.Material.Navigation;
using LanlaNia.MobileApp.Properties;
using Xamarin.Essentials;
using Android.Content;
using Android.Content.PM;
using AndroidX.AppCompat.Graphics.Drawable;
using AndroidX.Core.Graphics.Drawable;
using AndroidX.Fragment.App;
using AndroidX.DrawerLayout.Widget;
using Plugin.FirebasePushNotification;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;
using Fragment = AndroidX.Fragment.App.Fragment;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;

namespace LanlaNia.MobileApp.Droid
{
	using Task = System.Threading.Tasks.Task;
	[Activity(Label = "@string/appname")]
	public class MainActivity : AppCompatActivity, NavigationView.IOnNavigationItemSelectedListener, View.IOnClickListener
	{
		/// <summary>
		/// Request codes passed to StartActivityForResult and matched again in OnActivityResult.
		/// </summary>
		public const int PAIR_UNPAIR_REQUEST = 2222;
		public const int SIMPLE_TASK_REQUEST = 2223;

		private Toolbar toolbar;
		private Toolbar masterToolbar;
		internal ActionBarDrawerToggle drawerToggle;
		private DrawerLayout drawerLayout;
		private NavigationView navigationView;
		private AlertViewFragment alertList;
		private BoxViewFragment taskList;
		/// <summary>
		/// Box currently shown. SelectTask compares it with the requested box to decide whether to
		/// reinflate, pop steps or only reselect.
		/// </summary>
		private TaskState boxType;
		/// <summary>
		/// Task shown in the detail view. It is -1 when there is no saved state and 0 after
		/// single-pane navigation returns to the list.
		/// </summary>
		private int selectedTaskId;
		/// <summary>
		/// Set in InflateMainContent; true when the inflated layout contains right_side_fragment.
		/// </summary>
		internal bool hasSplitView;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			Xamarin.Essentials.Platform.Init(this, savedInstanceState);

			// Saved state wins over the launching intent. The box type falls back to Queue when
			// both are absent, and the task id is read only from saved state.
			var info = savedInstanceState ?? Intent.Extras;
			boxType = (TaskState)(info?.GetInt("boxType", (int)TaskState.Queue) ?? (int)TaskState.Queue);
			selectedTaskId = savedInstanceState?.GetInt("taskId", -1) ?? -1;
			SetContentView(Resource.Layout.ActivityMain);

			navigationView = FindViewById<NavigationView>(Resource.Id.navigation_view);
			PrepareDrawerMenu();
			navigationView.SetNavigationItemSelectedListener(this);

			drawerLayout = FindViewById<DrawerLayout>(Resource.Id.drawer_layout);

			// Passing true stops InflateMainContent from pushing fresh fragments, because the loop
			// below restores them instead.
			InflateMainContent(boxType, savedInstanceState != null);

			if (savedInstanceState != null)
			{
				// Index i of both arrays belongs to the fragment tagged "step" + (i + 1).
				var fragmentTypes = savedInstanceState.GetStringArray("fragmentTypes");
				var fragmentCount = fragmentTypes.Length;
				var fragmentStates = savedInstanceState.GetParcelableArray("fragmentStates");

				for (var i = 0; i < fragmentCount; i++)
				{
					var newTag = "step" + (i + 1);

					// Recreates each fragment by its full type name, so every saved fragment type
					// needs a public parameterless constructor.
					var fragment = (Fragment)Activator.CreateInstance(Type.GetType(fragmentTypes[i]));
					if (fragment is INavigationStep navigationFragment)
						navigationFragment.NavigationManager = NavigationManager;
					fragment.SetInitialSavedState((Fragment.SavedState)fragmentStates[i]);

					// Index 0 is always the box list. In split view it goes into the right pane
					// outside the navigation stack; in single pane it is the first step. In single
					// pane, index 1 is the detail fragment.
					if (i == 0)
					{
						switch (fragment)
						{
							case AlertViewFragment alertViewFragment:
								alertList = alertViewFragment;
								break;
							default:
								taskList = (BoxViewFragment)fragment;
								break;
						}

						if (hasSplitView)
							SupportFragmentManager.BeginTransaction().Replace(Resource.Id.right_side_fragment, fragment, newTag).Commit();
						else
							NavigationManager.PushStep(fragment, true);
					}
					else if (i != 1 || hasSplitView)
					{
						NavigationManager.PushStep(fragment, true);
					}
					else if (selectedTaskId > 0)
					{
						((DetailFragment)fragment).AllowBack = true;
						// The restored detail is shown only when a task was selected, and it gets
						// a back arrow.
						NavigationManager.PushStep(fragment, true);
					}
					else
					{
						// In single pane, a detail with no selected task is dropped, and so is
						// every step saved after it.
						break;
					}
				}
				// Matches the fresh-start path in InflateMainContent: when only the list was
				// saved, the left pane still gets an empty detail.
				if (hasSplitView && fragmentCount == 1)
				{
					NavigationManager.PushStep(new DetailFragment(), true);
				}
			}
			// Subscribed after the restore loop, so the pushes above do not run OnNavigate.
			NavigationManager.OnNavigate += OnNavigate;

			SetActionsAndCountsDirty();

			// Hands a notification that launched the activity to the push plugin; OnNewIntent does
			// the same for an activity that is already running.
			FirebasePushNotificationManager.ProcessIntent(this, Intent, resumeNotificationHandling: true);
		}

		protected override void OnNewIntent(Intent intent)
		{
			base.OnNewIntent(intent);
			FirebasePushNotificationManager.ProcessIntent(this, intent, resumeNotificationHandling: true);
		}

		/// <summary>
		/// Clears the fragment fields, detaches the old drawer toggle and pops every step before a
		/// new NavigationManager replaces the old one (it is null on the first call). The start
		/// offset is 1 in split view because the list lives in the right pane outside the stack.
		/// </summary>
		private void InflateMainContent(TaskState boxType, bool needRestoreBundle)
		{
			// ReSharper disable once AssignNullToNotNullAttribute
			alertList = null;
			taskList = null;
			if (drawerToggle != null)
			{
				drawerToggle.ToolbarNavigationClickListener = null;
				drawerLayout.RemoveDrawerListener(drawerToggle);
			}
			NavigationManager?.PopAllSteps();

			var content = FindViewById<FrameLayout>(Resource.Id.layout_content);
			content.RemoveAllViews();
			// The sticky board uses the list layout; every other box uses the tasks/detail layout.
			LayoutInflater.Inflate(boxType == TaskState.Sticky ? Resource.Layout.MainContentList : Resource.Layout.MainContentTasksDetail, content);

			toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
			SetSupportActionBar(toolbar);
			masterToolbar = toolbar.FindViewById<Toolbar>(Resource.Id.master_toolbar);
			// May be null. MainActivityNavigationManager treats a null detail toolbar as
			// single-pane mode.
			var detailToolbar = toolbar.FindViewById<Toolbar>(Resource.Id.detail_toolbar);

			drawerToggle = new ActionBarDrawerToggle(this, drawerLayout, toolbar, Resource.String.drawer_open, Resource.String.drawer_close);
			drawerLayout.AddDrawerListener(drawerToggle);
			// Progress 1 draws the drawable as a back arrow, which is used as the up indicator.
			drawerToggle.SetHomeAsUpIndicator(new DrawerArrowDrawable(this)
			{
				Progress = 1f,
				Alpha = 255,
				Color = (int)OSUtilities.GetColorFromResource(SupportActionBar.ThemedContext, Resource.Attribute.colorControlNormal)
			});
			// ActionBarDrawerToggle calls this listener when the drawer indicator is off, so
			// toolbar navigation clicks reach OnClick and then OnHomeButtonPressed.
			drawerToggle.ToolbarNavigationClickListener = this;
			drawerToggle.DrawerIndicatorEnabled = true;
			drawerToggle.SyncState();

			hasSplitView = FindViewById(Resource.Id.right_side_fragment) != null;

			NavigationManager = new MainActivityNavigationManager(this, detailToolbar, Resource.Id.left_side_fragment, hasSplitView ? 1 : 0);
			if (!needRestoreBundle)
			{
				if (boxType == TaskState.Sticky)
				{
					alertList = new AlertViewFragment();
					NavigationManager.PushStep(alertList, false);
				}
				else
				{
					taskList = new BoxViewFragment();
					if (hasSplitView)
					{
						// Tagged "step1" so OnSaveInstanceState finds the right-pane list with the
						// same tag scheme it uses for stack steps.
						SupportFragmentManager.BeginTransaction().Replace(Resource.Id.right_side_fragment, taskList, "step1").Commit();
						NavigationManager.PushStep(new DetailFragment(), false);
					}
					else
					{
						NavigationManager.PushStep(taskList, false);
					}
				}
				// Runs the queued transactions now, so the fragments are attached before the
				// caller goes on to use alertList or taskList.
				SupportFragmentManager.ExecutePendingTransactions();
			}
		}

		/// <summary>
		/// Reapplies the current selection each time the activity starts. A sync starts when the
		/// last refresh is more than 10 minutes old: a refresh at 10:00 followed by a start at
		/// 10:11 syncs, while a start at 10:05 does not.
		/// </summary>
		protected override void OnStart()
		{
			base.OnStart();
			AppContext.OnNewAlerts += SetCountsDirty;
			AppContext.OnNewTasks += SetActionsAndCountsDirty;
			AppContext.OnSendTask += SetCountsDirty;
			AppContext.OnSubmitTask += SetCountsDirty;
			AppContext.OnDeleteTask += SetCountsDirty;
			AppContext.OnDeleteTasks += SetActionsAndCountsDirty;
			FireSelectTask(boxType, selectedTaskId);
			if (AppContext.LastRefresh < DateTime.UtcNow.AddMinutes(-10))
				BackgroundSync.StartSyncNow(send: true, receive: true);
		}

		/// <summary>
		/// Undoes every subscription made in OnStart, so the handlers run only while the activity
		/// is started.
		/// </summary>
		protected override void OnStop()
		{
			AppContext.OnDeleteTasks -= SetActionsAndCountsDirty;
			AppContext.OnDeleteTask -= SetCountsDirty;
			AppContext.OnSubmitTask -= SetCountsDirty;
			AppContext.OnSendTask -= SetCountsDirty;
			AppContext.OnNewTasks -= SetActionsAndCountsDirty;
			AppContext.OnNewAlerts -= SetCountsDirty;
			base.OnStop();
		}

		/// <summary>
		/// The lambda starts on the UI thread, the query runs on the thread pool, and the menu is
		/// then changed after the await.
		/// </summary>
		private void SetActionsDirty()
		{
			RunOnUiThread(async () =>
			{
				var stickyList = await GetStickyList();
				ReloadCreateActions(stickyList);
			});
		}

		private void SetCountsDirty()
		{
			SetCountsDirty(0);
		}

		/// <summary>
		/// Its argument is ignored; the parameterless overload calls it with 0.
		/// </summary>
		private void SetCountsDirty(int unused)
		{
			RunOnUiThread(async () =>
			{
				var itemCounts = await GetItemCounts();
				UpdateCounts(itemCounts);
			});
		}

		/// <summary>
		/// Counts are loaded and applied first, then the create actions, one after the other.
		/// </summary>
		private void SetActionsAndCountsDirty()
		{
			RunOnUiThread(async () =>
			{
				var itemCounts = await GetItemCounts();
				UpdateCounts(itemCounts);
				var stickyList = await GetStickyList();
				ReloadCreateActions(stickyList);
			});
		}

		void View.IOnClickListener.OnClick(View v)
		{
			OnHomeButtonPressed();
		}

		/// <summary>
		/// Saves one type name and state per tag. In split view the right-pane list adds one entry:
		/// for example, CurrentStep 2 saves step1 to step3 in split view and step1 to step2 in
		/// single pane.
		/// </summary>
		protected override void OnSaveInstanceState(Bundle outState)
		{
			outState.PutInt("boxType", (int)boxType);
			outState.PutInt("taskId", selectedTaskId);

			var stepCount = NavigationManager.CurrentStep + (hasSplitView ? 1 : 0);
			var fragmentTypes = new string[stepCount];
			var fragmentStates = new Fragment.SavedState[stepCount];
			for (var i = 0; i < stepCount; i++)
			{
				var tag = "step" + (i + 1);
				var fragment = SupportFragmentManager.FindFragmentByTag(tag);
				fragmentTypes[i] = fragment.GetType().FullName;
				fragmentStates[i] = SupportFragmentManager.SaveFragmentInstanceState(fragment);
			}
			outState.PutStringArray("fragmentTypes", fragmentTypes);
			outState.PutParcelableArray("fragmentStates", fragmentStates);
		}

		public override bool OnSupportNavigateUp()
		{
			return NavigationManager.HandleBack();
		}

		public override void OnBackPressed()
		{
			if (!NavigationManager.HandleBack())
				base.OnBackPressed();
		}

		/// <summary>
		/// Fixed items switch boxes or confirm unpairing. Negative ids are create actions built by
		/// ReloadCreateActions: item -42 means record 42.
		/// </summary>
		bool NavigationView.IOnNavigationItemSelectedListener.OnNavigationItemSelected(IMenuItem menuItem)
		{
			var result = true;

			switch (menuItem.ItemId)
			{
				case Resource.Id.menu_unpair:
					new AlertDialog.Builder(this)
						.SetTitle(Res.UnpairingTitle)
						.SetMessage(Res.UnpairConfirmation)
						.SetNegativeButton(Res.ActionCancel, (sender, args) => { })
						.SetPositiveButton(Res.ActionUnpair, (sender, args) =>
						{
							// OnActivityResult starts a full sync when this returns Ok.
							StartActivityForResult(typeof(UnpairActivity), PAIR_UNPAIR_REQUEST);
						})
						.Create()
						.Show();
					break;
				case Resource.Id.menu_sticky_board:
					FireSelectTask(TaskState.Sticky, 0);
					break;
				case Resource.Id.menu_inbound:
					FireSelectTask(TaskState.Queue, 0);
					break;
				case Resource.Id.menu_outbound:
					FireSelectTask(TaskState.Outbox, 0);
					break;
				case Resource.Id.menu_incomplete:
					FireSelectTask(TaskState.Incomplete, 0);
					break;
				default:
					if (menuItem.ItemId < 0)
					{
						// action menu
						var recordId = -menuItem.ItemId;
						// Simple tasks open their own activity. Any other record creates a task
						// that is then selected in the inbound box with a forced reload.
						if (AppContext.IsSimpleTask(recordId))
						{
							var intent = new Intent(this, typeof(SimpleTaskActivity));
							intent.PutExtra("simpleTaskId", recordId);
							StartActivityForResult(intent, SIMPLE_TASK_REQUEST);
						}
						else
						{
							var newTaskId = AppContext.CreateFromSticky(recordId);
							if (newTaskId != 0)
							{
								FireSelectTask(TaskState.Queue, newTaskId, true);
							}
							else
							{
								// Creation returned 0, so the action list is reloaded and the
								// drawer stays open because result is false.
								SetActionsDirty();
								result = false;
							}
						}
					}
					break;
			}

			if (result)
				drawerLayout.CloseDrawer(navigationView);
			return result;
		}

		/// <summary>
		/// Returns 0 for boxes without a drawer item, such as Alert, so no item of the task group
		/// matches and none stays checked.
		/// </summary>
		private int GetBoxMenuItemId(TaskState state)
		{
			switch (state)
			{
				case TaskState.Sticky:
					return Resource.Id.menu_sticky_board;
				case TaskState.Queue:
					return Resource.Id.menu_inbound;
				case TaskState.Outbox:
					return Resource.Id.menu_outbound;
				case TaskState.Incomplete:
					return Resource.Id.menu_incomplete;
				default:
					return 0;
			}
		}

		public void FireSelectTask(TaskState state, int taskId, bool forceReload = false)
		{
			SelectTask(state, taskId, forceReload);
		}

		/// <summary>
		/// Example: going from Queue to Sticky reinflates the content, while going from Queue to
		/// Outbox keeps the layout and pops everything above the list.
		/// </summary>
		private void SelectTask(TaskState state, int taskId, bool forceReload)
		{
			// Moves the check mark in the task group only when the box changes.
			if (boxType != state)
			{
				var currentMenuId = GetBoxMenuItemId(state);

				var menu = navigationView.Menu;
				for (var i = 0; i < menu.Size(); i++)
				{
					var item = menu.GetItem(i);
					if (item.GroupId == Resource.Id.MenuGroupTasks)
					{
						item.SetChecked(item.ItemId == currentMenuId);
					}
				}
			}

			// The sticky board uses a different layout, so switching into or out of it needs a
			// full reinflate.
			if (boxType != state &&
				(state == TaskState.Sticky || boxType == TaskState.Sticky))
			{
				boxType = state;
				InflateMainContent(state, false);
				InvalidateOptionsMenu();
			}
			else if (boxType != state || selectedTaskId != taskId)
			{
				// Keeps the first step (the list) and removes anything stacked on it.
				if (NavigationManager.CurrentStep > 1)
				{
					NavigationManager.PopAllSteps();
				}
				InvalidateOptionsMenu();
			}
			boxType = state;

			if (boxType == TaskState.Sticky)
			{
				// alertList exists here because the sticky layout always creates it; task
				// selection does not apply to it.
				SupportActionBar.Title = alertList.Title;
				alertList.ReloadTable();
				return;
			}

			taskList.SelectTask(state, taskId, forceReload);
			if (hasSplitView)
			{
				masterToolbar.Title = taskList.Title;
			}
			else if (taskId <= 0)
			{
				SupportActionBar.Title = taskList.Title;
			}
			// Split view reuses the detail already at step 1. Single pane pushes a new detail for
			// a non-zero id.
			if (selectedTaskId != taskId)
			{
				if (hasSplitView)
				{
					var detail = (DetailFragment)NavigationManager.GetStep(1);
					detail.SelectTask(boxType, taskId);
					NavigationManager.UpdateUI();
				}
				else if (taskId != 0)
				{
					var detail = new DetailFragment {
						AllowBack = true
					};
					detail.SelectTask(boxType, taskId);
					NavigationManager.PushStep(detail, false);
				}
				selectedTaskId = taskId;
			}
		}

		/// <summary>
		/// Takes the view's icon tint list, clears it and applies it to each icon except the unpair
		/// item, which PatchUnpairItem colours red. Titles are translated and the current box is
		/// checked.
		/// </summary>
		private void PrepareDrawerMenu()
		{
			var stateList = navigationView.ItemIconTintList;
			navigationView.ItemIconTintList = null;

			var menu = navigationView.Menu;
			menu.TranslateMenu();

			var currentMenuId = GetBoxMenuItemId(boxType);
			for (var i = 0; i < menu.Size(); i++)
			{
				var item = menu.GetItem(i);
				if (item.ItemId == Resource.Id.menu_unpair)
				{
					PatchUnpairItem(item);
				}
				else
				{
					if (item.ItemId == currentMenuId)
					{
						item.SetChecked(true);
					}
					if (item.Icon != null)
						DrawableCompat.SetTintList(item.Icon, stateList);
				}
			}
		}

		/// <summary>
		/// Turns the icon and title red, and shows the application version in the item's action
		/// view.
		/// </summary>
		private void PatchUnpairItem(IMenuItem item)
		{
			var color = Color.Red;
			item.Icon.SetColorFilter(new PorterDuffColorFilter(color, PorterDuff.Mode.SrcIn));

			var span = new Android.Text.SpannableStringBuilder(item.TitleFormatted);
			span.SetSpan(new Android.Text.Style.ForegroundColorSpan(color), 0, span.Length(), Android.Text.SpanTypes.ExclusiveExclusive);
			item.SetTitle(new Android.Text.SpannableString(span));

			((TextView)item.ActionView).Text = Droid.ApplicationInfo.ApplicationVersion;
		}

		/// <summary>
		/// Back navigation comes first. Only when nothing can be popped does it toggle the drawer,
		/// and it returns false so OnOptionsItemSelected falls through to the base class.
		/// </summary>
		private bool OnHomeButtonPressed()
		{
			if (!NavigationManager.HandleBack())
			{
				var drawerLayout = FindViewById<DrawerLayout>(Resource.Id.drawer_layout);

				if (drawerLayout.IsDrawerOpen(AndroidX.Core.View.GravityCompat.Start))
					drawerLayout.CloseDrawer(AndroidX.Core.View.GravityCompat.Start);
				else
					drawerLayout.OpenDrawer(AndroidX.Core.View.GravityCompat.Start);
				return false;
			}
			else
			{
				return true;
			}
		}

		/// <summary>
		/// In single pane the drawer is usable only at the root step; deeper steps show the arrow
		/// and keep the drawer locked closed. Clearing selectedTaskId at the root lets a later
		/// selection of the same task push the detail again.
		/// </summary>
		public void OnNavigate()
		{
			if (!hasSplitView)
			{
				drawerToggle.DrawerIndicatorEnabled = NavigationManager.CurrentStep == 1;
				drawerLayout.SetDrawerLockMode(NavigationManager.CurrentStep == 1 ? DrawerLayout.LockModeUnlocked : DrawerLayout.LockModeLockedClosed);
				drawerToggle.SyncState();
				if (NavigationManager.CurrentStep == 1)
					selectedTaskId = 0;
			}
		}

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			if (item.ItemId == global::Android.Resource.Id.Home)
			{
				if (OnHomeButtonPressed())
					return true;
			}
			return base.OnOptionsItemSelected(item);
		}

		/// <summary>
		/// Runs the AppContext query on the thread pool so the UI thread does not block.
		/// </summary>
		private static Task<Dictionary<TaskState, int>> GetItemCounts()
		{
			return Task.Factory.StartNew(() => AppContext.GetItemCounts());
		}

		private static Task<List<AppContext.GroupedTaskListEntry>> GetStickyList()
		{
			return Task.Factory.StartNew(() => AppContext.GetGroupedSticky());
		}

		/// <summary>
		/// Removes the whole create group and rebuilds it. Each group becomes a submenu titled with
		/// its name or Res.Actions, and each record becomes an item with id -Id. An IconId of 0
		/// uses a fixed fallback glyph. A null or empty list leaves the group removed.
		/// </summary>
		public void ReloadCreateActions(List<AppContext.GroupedTaskListEntry> stickyList)
		{
			var menu = navigationView.Menu;
			menu.RemoveGroup(Resource.Id.MenuGroupCreate);
			if (stickyList?.Count > 0)
			{
				foreach (var group in stickyList)
				{
					var subMenu = menu.AddSubMenu(Resource.Id.MenuGroupCreate, 0, 0, group.Title ?? Res.Actions);
					foreach (var record in group.Tasks)
					{
						subMenu.Add(Resource.Id.MenuGroupCreate, -(int)record.Id, 0, record.Title).SetIcon(new IconDrawable(ApplicationContext, record.IconId == 0 ? (char)0xF067 : char.ConvertFromUtf32(record.IconId)[0])
								.SizePx(16).Color((int)new RGBColor(record.Color).ToUIColor()));
					}
				}
			}
		}

		/// <summary>
		/// A null dictionary, a missing key or a count of 0 all give an empty label. For example,
		/// {Queue: 3} gives "3" for Queue and "" for Outbox.
		/// </summary>
		private string GetCountByType(Dictionary<TaskState, int> data, TaskState state)
		{
			var count = 0;
			data?.TryGetValue(state, out count);
			return count == 0 ? "" : count.ToString();
		}

		/// <summary>
		/// The sticky-board item shows the Alert count.
		/// </summary>
		private void UpdateCounts(Dictionary<TaskState, int> data)
		{
			var menu = navigationView.Menu;
			((TextView)menu.FindItem(Resource.Id.menu_inbound).ActionView).Text = GetCountByType(data, TaskState.Queue);
			((TextView)menu.FindItem(Resource.Id.menu_sticky_board).ActionView).Text = GetCountByType(data, TaskState.Alert);
			((TextView)menu.FindItem(Resource.Id.menu_outbound).ActionView).Text = GetCountByType(data, TaskState.Outbox);
			((TextView)menu.FindItem(Resource.Id.menu_incomplete).ActionView).Text = GetCountByType(data, TaskState.Incomplete);
		}

		protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
		{
			base.OnActivityResult(requestCode, resultCode, data);
			// Only successful results trigger work, but for the simple task, which has sent its scans
			// even when it is left with back.
			if (resultCode != Result.Ok && requestCode != SIMPLE_TASK_REQUEST)
				return;
			switch (requestCode)
			{
				case PAIR_UNPAIR_REQUEST:
					BackgroundSync.StartSyncNow(send: true, receive: true);
					break;
				case SIMPLE_TASK_REQUEST:
					SetCountsDirty();
					break;
			}
		}

		/// <summary>
		/// Forwards the result to Xamarin.Essentials so its pending permission requests complete.
		/// </summary>
		public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
		{
			Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
			base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
		}

		public NavigationManager NavigationManager { get; set; }

		/// <summary>
		/// In split view the detail toolbar takes the title, subtitle and back arrow in place of
		/// the action bar, and its navigation click pops one step.
		/// </summary>
		public class MainActivityNavigationManager : NavigationManager
		{
			private readonly DrawerArrowDrawable drawerArrow;
			private readonly Toolbar detailToolbar;

			public MainActivityNavigationManager(MainActivity activity, Toolbar detailToolbar, int contentFrameId, int startStepOffset = 0) : base(activity, contentFrameId, startStepOffset)
			{
				this.detailToolbar = detailToolbar;
				if (detailToolbar != null)
				{
					this.detailToolbar.NavigationClick += DetailToolbar_NavigationClick;
					drawerArrow = new DrawerArrowDrawable(activity)
					{
						Progress = 1f,
						Alpha = 255,
						Color = (int)OSUtilities.GetColorFromResource(activity.SupportActionBar.ThemedContext, Resource.Attribute.colorControlNormal)
					};
				}
			}

			private void DetailToolbar_NavigationClick(object sender, Toolbar.NavigationClickEventArgs e)
			{
				PopStep();
			}

			public override void UpdateUI(INavigationStep top)
			{
				if (detailToolbar != null)
				{ // Tablet mode
					// Gives the top step this manager before its title is read.
					top.NavigationManager = this;
					detailToolbar.Title = top.Title;
					detailToolbar.Subtitle = top.Subtitle;
					// The arrow appears only when the step allows going back.
					detailToolbar.NavigationIcon = top.AllowBack ? drawerArrow : null;
				}
				else
				{
					base.UpdateUI(top);
				}
			}
		}
	}

}
