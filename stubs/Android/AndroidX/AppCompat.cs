// Stand-in for AndroidX.AppCompat (no Android SDK here): activity with a toolbar action bar and options menu, drawer toggle, dialogs and widgets the app uses.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics.Drawables;
using Android.Stubs;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Graphics.Drawable;
using AndroidX.AppCompat.Widget;
using AndroidX.Fragment.App;

namespace AndroidX.AppCompat.App
{
	public class AppCompatActivity : FragmentActivity
	{
		ActionBar bar;
		/// <summary>
		/// Never null in this stub: with no action bar set, a toolbar-less ActionBar is made on
		/// first use, whereas AndroidX returns null when the activity has no action bar.
		/// </summary>
		public ActionBar SupportActionBar { get { return bar ?? (bar = new ActionBar(this, null)); } }
		// The toolbar set as action bar: its title is the activity's, its navigation button is the home item.
		public void SetSupportActionBar(Toolbar toolbar)
		{
			bar = toolbar == null ? null : new ActionBar(this, toolbar);
			if (toolbar != null)
			{
				if (string.IsNullOrEmpty(toolbar.Title)) toolbar.Title = Title;
				toolbar.navigationListener = () => HostMenuItemSelected(HomeItem());
			}
			InvalidateOptionsMenu();
		}
		IMenuItem HomeItem()
		{
			var m = (IMenu)HostFactory.Create("Android.Views.IMenu", this);
			return m.Add(0, Android.Resource.Id.Home, 0, SupportActionBar.Title ?? "");
		}
		/// <summary>
		/// Always false in this stub; AndroidX's version goes up to the parent activity named in
		/// the manifest and returns true when it finds one.
		/// </summary>
		public virtual bool OnSupportNavigateUp() { return false; }
		public override bool OnMenuItemSelected(int featureId, IMenuItem item)
		{
			if (base.OnMenuItemSelected(featureId, item)) return true;
			return item.ItemId == Android.Resource.Id.Home && bar != null && bar.HomeAsUp && OnSupportNavigateUp();
		}
		// Device hook: the up/navigation button of the action bar's toolbar (or the home item when there is no toolbar).
		public bool HostUp()
		{
			if (bar?.toolbar != null) return bar.toolbar.HostNavigationClick();
			return bar != null && bar.HomeAsUp && HostMenuItemSelected(HomeItem());
		}
	}

	public class ActionBar : Java.Lang.Object
	{
		readonly Activity activity;
		internal readonly Toolbar toolbar;
		string title, subtitle;
		internal ActionBar(Activity activity, Toolbar toolbar) { this.activity = activity; this.toolbar = toolbar; }
		public string Title
		{
			get { return toolbar != null ? toolbar.Title : title ?? activity.Title; }
			set { if (toolbar != null) toolbar.Title = value; else title = value; }
		}
		public string Subtitle
		{
			get { return toolbar != null ? toolbar.Subtitle : subtitle; }
			set { if (toolbar != null) toolbar.Subtitle = value; else subtitle = value; }
		}
		public Context ThemedContext { get { return toolbar?.Context ?? activity; } }
		public bool IsShowing { get { return toolbar == null || toolbar.Visibility == ViewStates.Visible; } }
		public bool HomeAsUp { get; private set; }
		public void Show() { if (toolbar != null) toolbar.Visibility = ViewStates.Visible; }
		public void Hide() { if (toolbar != null) toolbar.Visibility = ViewStates.Gone; }
		// Turning home-as-up on shows the up arrow as the toolbar's navigation icon, turning it off removes the icon.
		public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp)
		{
			if (HomeAsUp == showHomeAsUp) return;
			HomeAsUp = showHomeAsUp;
			if (toolbar != null) toolbar.NavigationIcon = showHomeAsUp ? new DrawerArrowDrawable(ThemedContext) { Progress = 1 } : null;
		}
		public void SetHomeButtonEnabled(bool enabled) { }
	}

	// Drives the toolbar's navigation button: the drawer indicator opens and closes the drawer; otherwise the up indicator calls the click listener.
	public class ActionBarDrawerToggle : Java.Lang.Object, AndroidX.DrawerLayout.Widget.DrawerLayout.IDrawerListener
	{
		readonly AndroidX.DrawerLayout.Widget.DrawerLayout drawer;
		readonly Toolbar toolbar;
		readonly DrawerArrowDrawable slider;
		Drawable upIndicator;
		bool indicator = true;
		public ActionBarDrawerToggle(Activity activity, AndroidX.DrawerLayout.Widget.DrawerLayout drawerLayout, Toolbar toolbar, int openDrawerContentDescRes, int closeDrawerContentDescRes)
		{
			drawer = drawerLayout;
			this.toolbar = toolbar;
			slider = new DrawerArrowDrawable(activity);
			upIndicator = new DrawerArrowDrawable(activity) { Progress = 1 };
			if (toolbar != null) toolbar.navigationListener = Click;
		}
		public View.IOnClickListener ToolbarNavigationClickListener { get; set; }
		public bool DrawerIndicatorEnabled
		{
			get { return indicator; }
			set { if (indicator == value) return; indicator = value; ShowIndicator(); }
		}
		public void SetHomeAsUpIndicator(Drawable indicator)
		{
			upIndicator = indicator ?? new DrawerArrowDrawable(drawer.Context) { Progress = 1 };
			if (!this.indicator) ShowIndicator();
		}
		public void SyncState()
		{
			slider.Progress = drawer.IsDrawerOpen(AndroidX.Core.View.GravityCompat.Start) ? 1 : 0;
			if (indicator) ShowIndicator();
		}
		void ShowIndicator() { if (toolbar != null) toolbar.NavigationIcon = indicator ? slider : upIndicator; }
		void Click()
		{
			if (!indicator) { ToolbarNavigationClickListener?.OnClick(toolbar); return; }
			var start = AndroidX.Core.View.GravityCompat.Start;
			// An open drawer is closed here whatever its lock mode, whereas AndroidX leaves a
			// drawer that is locked open in place.
			if (drawer.IsDrawerOpen(start)) drawer.CloseDrawer(start);
			else if (drawer.GetDrawerLockMode(start) != AndroidX.DrawerLayout.Widget.DrawerLayout.LockModeLockedClosed) drawer.OpenDrawer(start);
		}
		public void OnDrawerOpened(View drawerView) { slider.Progress = 1; }
		public void OnDrawerClosed(View drawerView) { slider.Progress = 0; }
		public void OnDrawerSlide(View drawerView, float slideOffset) { slider.Progress = Math.Min(1f, Math.Max(0f, slideOffset)); }
		public void OnDrawerStateChanged(int newState) { }
	}

	public class AppCompatDialog : Dialog
	{
		public AppCompatDialog(Context context) : base(context) { }
	}

	public class AlertDialog : AppCompatDialog
	{
		public AlertDialog(Context context) : base(context) { }
		public void SetMessage(string message) { HostMessage = message; }

		public class Builder : Java.Lang.Object
		{
			readonly Context context;
			readonly SortedDictionary<int, (string Text, EventHandler<DialogClickEventArgs> Handler)> buttons = new SortedDictionary<int, (string, EventHandler<DialogClickEventArgs>)>();
			string title, message;
			bool cancelable = true;
			public Builder(Context context) { this.context = context; }
			public Builder SetTitle(string title) { this.title = title; return this; }
			public Builder SetMessage(string message) { this.message = message; return this; }
			public Builder SetCancelable(bool cancelable) { this.cancelable = cancelable; return this; }
			public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { return Button(DialogButtonType.Positive, text, handler); }
			public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) { return Button(DialogButtonType.Negative, text, handler); }
			public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) { return Button(DialogButtonType.Neutral, text, handler); }
			Builder Button(DialogButtonType which, string text, EventHandler<DialogClickEventArgs> handler) { buttons[(int)which] = (text, handler); return this; }
			// A button press calls its handler, then dismisses the dialog.
			public AlertDialog Create()
			{
				var d = new AlertDialog(context);
				d.SetTitle(title);
				d.SetMessage(message);
				d.SetCancelable(cancelable);
				d.HostButtons = buttons.Select(b => (b.Value.Text, (Action)(() => { b.Value.Handler?.Invoke(d, new DialogClickEventArgs(b.Key)); d.Dismiss(); }))).ToList();
				return d;
			}
			public AlertDialog Show() { var d = Create(); d.Show(); return d; }
		}
	}

	public abstract class AppCompatDelegate : Java.Lang.Object
	{
		public static bool CompatVectorFromResourcesEnabled { get; set; }
	}
}

namespace AndroidX.AppCompat.Content.Res
{
	// Drawables are placeholders named after their resource (no art here); color state lists are read from Resources/color/*.xml.
	public class AppCompatResources : Java.Lang.Object
	{
		static string Name(string kind, int resId)
		{
			return DeviceHost.NameOf(kind, resId) ?? throw new Resources.NotFoundException("Resource ID #0x" + resId.ToString("x"));
		}
		public static Drawable GetDrawable(Context context, int resId) { return new BitmapDrawable(null, null) { HostSource = "drawable/" + Name("Drawable", resId) }; }
		public static ColorStateList GetColorStateList(Context context, int resId)
		{
			var name = Name("Color", resId);
			var style = context.Theme.StyleName;
			var file = DeviceHost.ResourceFile("color", name);
			int Color(string raw, string alpha)
			{
				var tv = new TypedValue();
				if (!ResourceValues.ResolveValue(raw, tv, style) || tv.Type < DataType.IntColorArgb8) throw new Resources.NotFoundException("Color " + raw + " in color/" + name);
				var a = new TypedValue();
				var f = alpha != null && ResourceValues.ResolveValue(alpha, a, style) && a.Type == DataType.Float ? a.Float : 1f;
				return (tv.Data & 0xffffff) | ((int)Math.Round(((tv.Data >> 24) & 255) * f) << 24);
			}
			if (file == null) return ColorStateList.ValueOf(new global::Android.Graphics.Color(Color("@color/" + name, null)));
			var items = System.Xml.Linq.XElement.Load(file).Elements().Where(e => e.Name.LocalName == "item").ToList();
			string A(System.Xml.Linq.XElement e, string n) { return e.Attributes().FirstOrDefault(a => a.Name.LocalName == n)?.Value; }
			var states = items.Select(e => e.Attributes().Where(a => a.Name.LocalName.StartsWith("state_")).Select(a =>
			{
				var id = DeviceHost.IdOf("Attribute", string.Concat(a.Name.LocalName.Split('_').Select(w => char.ToUpperInvariant(w[0]) + w.Substring(1))));
				return a.Value == "false" ? -id : id;
			}).ToArray()).ToArray();
			return new ColorStateList(states, items.Select(e => Color(A(e, "color"), A(e, "alpha"))).ToArray());
		}
	}
}

namespace AndroidX.AppCompat.Graphics.Drawable
{
	// The hamburger (progress 0) that turns into the back arrow (progress 1).
	public class DrawerArrowDrawable : global::Android.Graphics.Drawables.Drawable
	{
		public DrawerArrowDrawable(Context context) { Progress = 0; }
		public int Color { get; set; }
		float progress;
		public float Progress
		{
			get { return progress; }
			set { progress = value; HostSource = value >= 1 ? "arrow" : "drawer"; }
		}
	}
}

namespace AndroidX.AppCompat.Widget
{
	public class AppCompatButton : Button
	{
		public AppCompatButton(Context context) : base(context) { }
		/// <summary>
		/// The attribute set is ignored here and in the other widgets below, while AndroidX applies
		/// the XML attributes, such as text and styling, to the view.
		/// </summary>
		public AppCompatButton(Context context, IAttributeSet attrs) : base(context) { }
	}

	public class AppCompatTextView : TextView
	{
		public AppCompatTextView(Context context) : base(context) { }
		public AppCompatTextView(Context context, IAttributeSet attrs) : base(context) { }
	}

	public class AppCompatEditText : EditText
	{
		public AppCompatEditText(Context context) : base(context) { }
		public AppCompatEditText(Context context, IAttributeSet attrs) : base(context) { }
	}

	public class AppCompatCheckedTextView : CheckedTextView
	{
		public AppCompatCheckedTextView(Context context) : base(context) { }
		public AppCompatCheckedTextView(Context context, IAttributeSet attrs) : base(context) { }
	}

	public class AppCompatImageButton : ImageButton
	{
		public AppCompatImageButton(Context context) : base(context) { }
		public AppCompatImageButton(Context context, IAttributeSet attrs) : base(context) { }
	}

	public class ButtonBarLayout : LinearLayout
	{
		public ButtonBarLayout(Context context) : base(context) { }
		public ButtonBarLayout(Context context, IAttributeSet attrs) : base(context) { }
	}

	public class LinearLayoutCompat : ViewGroup
	{
		public LinearLayoutCompat(Context context) : base(context) { }
		public LinearLayoutCompat(Context context, IAttributeSet attrs) : base(context) { }
	}

	// The query text: SetQuery reports a changed text to the listener, and a submitted non-empty one.
	public class SearchView : LinearLayoutCompat
	{
		IOnQueryTextListener listener;
		public SearchView(Context context) : base(context) { }
		public SearchView(Context context, IAttributeSet attrs) : base(context) { }
		public string Query { get; private set; } = "";
		public bool Iconified { get; set; }
		public void SetIconifiedByDefault(bool iconified) { Iconified = iconified; }
		public void SetOnQueryTextListener(IOnQueryTextListener listener) { this.listener = listener; }
		public void SetQuery(string query, bool submit)
		{
			query = query ?? "";
			if (query != Query) { Query = query; listener?.OnQueryTextChange(query); }
			if (submit && query.Trim().Length > 0) listener?.OnQueryTextSubmit(query);
		}

		public interface IOnQueryTextListener : global::Android.Runtime.IJavaObject
		{
			bool OnQueryTextChange(string newText);
			bool OnQueryTextSubmit(string query);
		}
	}

	public class Toolbar : ViewGroup
	{
		EventHandler<NavigationClickEventArgs> navigationClick;
		internal Action navigationListener;
		public Toolbar(Context context) : base(context) { }
		public Toolbar(Context context, IAttributeSet attrs) : base(context) { }
		public string Title { get; set; }
		public string Subtitle { get; set; }
		public Drawable NavigationIcon { get; set; }
		public event EventHandler<NavigationClickEventArgs> NavigationClick
		{
			add { navigationClick += value; navigationListener = () => navigationClick?.Invoke(this, new NavigationClickEventArgs(this)); }
			remove { navigationClick -= value; }
		}
		// Device hook: a tap on the navigation button (shown only with a navigation icon).
		public bool HostNavigationClick()
		{
			if (NavigationIcon == null || navigationListener == null || !IsShown) return false;
			navigationListener();
			return true;
		}

		public class NavigationClickEventArgs : EventArgs
		{
			public NavigationClickEventArgs(View view) { View = view; }
			public View View { get; }
		}
	}
}
