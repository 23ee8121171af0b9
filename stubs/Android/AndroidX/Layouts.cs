// Stand-in for AndroidX.DrawerLayout, AndroidX.SwipeRefreshLayout and Google.Android.Material (no Android SDK here): only the members the app uses, with hooks for the device.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Stubs;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;

namespace AndroidX.DrawerLayout.Widget
{
	// The first child is the content, the last one the drawer; a closed drawer is invisible, as Android lays it out.
	public class DrawerLayout : ViewGroup
	{
		public const int LockModeUnlocked = 0, LockModeLockedClosed = 1, LockModeLockedOpen = 2;
		readonly List<IDrawerListener> listeners = new List<IDrawerListener>();
		int lockMode;
		bool open;
		public DrawerLayout(Context context) : base(context) { }
		public DrawerLayout(Context context, IAttributeSet attrs) : base(context) { }
		View Drawer { get { return ChildCount > 1 ? GetChildAt(ChildCount - 1) : null; } }
		public override void AddView(View child, int index)
		{
			base.AddView(child, index);
			for (var i = 1; i < ChildCount; i++) GetChildAt(i).Visibility = open && i == ChildCount - 1 ? ViewStates.Visible : ViewStates.Invisible;
		}
		public void AddDrawerListener(IDrawerListener listener) { listeners.Add(listener); }
		public void RemoveDrawerListener(IDrawerListener listener) { listeners.Remove(listener); }
		public void OpenDrawer(int gravity) { Set(true); }
		public void OpenDrawer(View drawerView) { Set(true); }
		public void CloseDrawer(int gravity) { Set(false); }
		public void CloseDrawer(View drawerView) { Set(false); }
		public bool IsDrawerOpen(int drawerGravity) { return open; }
		public bool IsDrawerOpen(View drawer) { return open; }
		public int GetDrawerLockMode(int edgeGravity) { return lockMode; }
		public void SetDrawerLockMode(int lockMode)
		{
			this.lockMode = lockMode;
			if (lockMode != LockModeUnlocked) Set(lockMode == LockModeLockedOpen);
		}
		void Set(bool value)
		{
			if (open == value) return;
			open = value;
			var d = Drawer;
			if (d != null) d.Visibility = value ? ViewStates.Visible : ViewStates.Invisible;
			foreach (var l in listeners.ToList())
			{
				l.OnDrawerSlide(d, value ? 1 : 0);
				if (value) l.OnDrawerOpened(d); else l.OnDrawerClosed(d);
				l.OnDrawerStateChanged(0);
			}
		}
		// Device hook: the user's swipe that opens or closes the drawer, unless the lock mode forbids it.
		public bool HostToggle()
		{
			if (lockMode != LockModeUnlocked || Drawer == null) return false;
			Set(!open);
			return true;
		}

		public interface IDrawerListener : Android.Runtime.IJavaObject
		{
			void OnDrawerClosed(View drawerView);
			void OnDrawerOpened(View drawerView);
			void OnDrawerSlide(View drawerView, float slideOffset);
			void OnDrawerStateChanged(int newState);
		}
	}
}

namespace AndroidX.SwipeRefreshLayout.Widget
{
	public class SwipeRefreshLayout : ViewGroup
	{
		IOnRefreshListener listener;
		public SwipeRefreshLayout(Context context) : base(context) { }
		public SwipeRefreshLayout(Context context, IAttributeSet attrs) : base(context) { }
		public bool Refreshing { get; set; }
		public void SetOnRefreshListener(IOnRefreshListener listener) { this.listener = listener; }
		// Device hook: a pull to refresh; it starts the spinner and calls the listener, when enabled and not refreshing already.
		public bool HostRefresh()
		{
			if (!Enabled || Refreshing || !IsShown) return false;
			Refreshing = true;
			listener?.OnRefresh();
			return true;
		}

		public interface IOnRefreshListener : Android.Runtime.IJavaObject
		{
			void OnRefresh();
		}
	}
}

namespace Google.Android.Material.Navigation
{
	public class NavigationView : FrameLayout
	{
		IOnNavigationItemSelectedListener listener;
		public NavigationView(Context context) : base(context) { Menu = (IMenu)HostFactory.Create("Android.Views.IMenu", context); }
		public NavigationView(Context context, IAttributeSet attrs) : this(context) { }
		public IMenu Menu { get; }
		public ColorStateList ItemIconTintList { get; set; }
		public void InflateMenu(int resId) { new MenuInflater(Context).Inflate(resId, Menu); }
		public void SetNavigationItemSelectedListener(IOnNavigationItemSelectedListener listener) { this.listener = listener; }
		// Device hook: a tap on a drawer menu item.
		public bool HostSelect(IMenuItem item) { return IsShown && item.IsEnabled && listener != null && listener.OnNavigationItemSelected(item); }

		public interface IOnNavigationItemSelectedListener : global::Android.Runtime.IJavaObject
		{
			bool OnNavigationItemSelected(IMenuItem menuItem);
		}
	}
}

namespace Google.Android.Material.TextField
{
	public class TextInputLayout : LinearLayout
	{
		public TextInputLayout(Context context) : base(context) { }
		public TextInputLayout(Context context, IAttributeSet attrs) : base(context) { }
		public string Error { get; set; }
		public string Hint { get; set; }
		// Enabling or disabling the layout does the same to everything in it, its edit text included.
		public override bool Enabled { get { return base.Enabled; } set { base.Enabled = value; All(this, value); } }
		static void All(ViewGroup g, bool enabled)
		{
			for (var i = 0; i < g.ChildCount; i++)
			{
				var c = g.GetChildAt(i);
				c.Enabled = enabled;
				if (c is ViewGroup cg) All(cg, enabled);
			}
		}
	}

	public class TextInputEditText : AppCompatEditText
	{
		public TextInputEditText(Context context) : base(context) { }
		public TextInputEditText(Context context, IAttributeSet attrs) : base(context) { }
	}
}
