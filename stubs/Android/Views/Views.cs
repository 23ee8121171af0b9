// Stand-in for Android.Views, Android.Views.Animations and Android.Views.InputMethods (no Android SDK here): only the members the app uses; views keep their state, children and listeners, nothing is drawn.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Stubs;
using Android.Util;

namespace Android.Views
{
	public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

	[Flags]
	public enum GravityFlags { CenterHorizontal = 1, Center = 17, Bottom = 80 }

	[Flags]
	public enum WindowManagerFlags { NotTouchable = 16 }

	public enum MotionEventActions { Down = 0, Up = 1, Cancel = 3 }

	public enum MetaState { None = 0 }

	public interface IViewParent { }

	public class View : Java.Lang.Object
	{
		public const int NoId = -1;
		EventHandler click;
		public View(Context context) { Context = context; }
		public View(Context context, IAttributeSet attrs) : this(context) { }
		public Context Context { get; }
		public int Id { get; set; } = NoId;
		public ViewStates Visibility { get; set; }
		public virtual bool Enabled { get; set; } = true;
		public bool Clickable { get; set; }
		public bool Focusable { get; set; }
		public bool Activated { get; set; }
		public ViewGroup.LayoutParams LayoutParameters { get; set; }
		public IViewParent Parent { get; internal set; }
		public View RootView { get { var v = this; while (v.Parent is View p) v = p; return v; } }
		/// <summary>
		/// A visible view with no parent counts as shown here; Android's IsShown returns false for
		/// a view that is not attached to a window.
		/// </summary>
		public bool IsShown { get { for (var v = this; v != null; v = v.Parent as View) if (v.Visibility != ViewStates.Visible) return false; return true; } }
		public Drawable Background { get; set; }
		public void SetBackgroundColor(Color color) { Background = new ColorDrawable(color); }
		/// <summary>
		/// The resource id is ignored and Background stays as it was; Android loads that drawable
		/// and makes it the background.
		/// </summary>
		public void SetBackgroundResource(int resid) { }
		/// <summary>
		/// Padding is not stored; Android keeps it and reports it through the padding properties.
		/// </summary>
		public void SetPadding(int left, int top, int right, int bottom) { }
		// No layout pass: every view sits at 0,0 with no size.
		public int Top { get; }
		public int Right { get; }
		public int Bottom { get; }
		public int Width { get; }
		public float TranslationY { get; set; }
		/// <summary>
		/// Always null here; Android gives the window's token once the view is attached.
		/// </summary>
		public IBinder WindowToken { get { return null; } }
		protected virtual void OnFinishInflate() { }
		internal void FinishInflate() { OnFinishInflate(); }

		public T FindViewById<T>(int id) where T : View { return (T)FindViewById(id); }
		public View FindViewById(int id) { return id == NoId ? null : FindViewTraversal(id); }
		internal virtual View FindViewTraversal(int id) { return Id == id ? this : null; }

		// Focus: one focused view per window (view tree); the listener hears each change.
		public bool IsFocused { get; private set; }
		public IOnFocusChangeListener OnFocusChangeListener { get; set; }
		public virtual View FindFocus() { return IsFocused ? this : null; }
		public bool RequestFocus()
		{
			if (!Focusable || !Enabled || !IsShown) return false;
			if (IsFocused) return true;
			RootView.FindFocus()?.ClearFocus();
			IsFocused = true;
			OnFocusChangeListener?.OnFocusChange(this, true);
			return true;
		}
		public void ClearFocus()
		{
			if (!IsFocused) return;
			IsFocused = false;
			OnFocusChangeListener?.OnFocusChange(this, false);
		}

		public event EventHandler Click
		{
			add { click += value; Clickable = true; }
			remove { click -= value; }
		}
		public virtual bool PerformClick()
		{
			if (click == null) return false;
			click(this, EventArgs.Empty);
			return true;
		}
		public event EventHandler<LongClickEventArgs> LongClick;
		public bool PerformLongClick()
		{
			if (LongClick == null) return false;
			var e = new LongClickEventArgs(true);
			LongClick(this, e);
			return e.Handled;
		}

		public interface IOnClickListener { void OnClick(View v); }
		public interface IOnFocusChangeListener { void OnFocusChange(View v, bool hasFocus); }

		public class LongClickEventArgs : EventArgs
		{
			public LongClickEventArgs(bool handled) { Handled = handled; }
			public bool Handled { get; set; }
		}
	}

	public abstract class ViewGroup : View, IViewParent
	{
		readonly List<View> children = new List<View>();
		protected ViewGroup(Context context) : base(context) { }
		public int ChildCount { get { return children.Count; } }
		public View GetChildAt(int index) { return index >= 0 && index < children.Count ? children[index] : null; }
		public void AddView(View child) { AddView(child, -1); }
		/// <summary>
		/// Here a child that already has a parent is moved, and an index past the end appends;
		/// Android throws IllegalStateException for the first and an index-out-of-bounds error for
		/// the second.
		/// </summary>
		public virtual void AddView(View child, int index)
		{
			(child.Parent as ViewGroup)?.RemoveView(child);
			children.Insert(index < 0 || index > children.Count ? children.Count : index, child);
			child.Parent = this;
		}
		public virtual void RemoveView(View view)
		{
			if (!children.Remove(view)) return;
			view.FindFocus()?.ClearFocus();
			view.Parent = null;
		}
		public void RemoveAllViews() { while (children.Count > 0) RemoveView(children[children.Count - 1]); }
		public override View FindFocus()
		{
			if (IsFocused) return this;
			foreach (var c in children) { var f = c.FindFocus(); if (f != null) return f; }
			return null;
		}
		internal override View FindViewTraversal(int id)
		{
			if (Id == id) return this;
			foreach (var c in children) { var v = c.FindViewTraversal(id); if (v != null) return v; }
			return null;
		}

		public class LayoutParams : Java.Lang.Object
		{
			public const int MatchParent = -1, WrapContent = -2;
			public LayoutParams(int width, int height) { Width = width; Height = height; }
			public int Width { get; set; }
			public int Height { get; set; }
		}

		public class MarginLayoutParams : LayoutParams
		{
			public MarginLayoutParams(int width, int height) : base(width, height) { }
			public int LeftMargin { get; set; }
			public int TopMargin { get; set; }
			public int RightMargin { get; set; }
			public int BottomMargin { get; set; }
		}
	}

	public class LayoutInflater : Java.Lang.Object
	{
		protected LayoutInflater(Context context) { Context = context; }
		public Context Context { get; }
		public static LayoutInflater From(Context context) { return new LayoutInflater(context); }
		public View Inflate(int resource, ViewGroup root) { return Inflate(resource, root, root != null); }
		public View Inflate(int resource, ViewGroup root, bool attachToRoot) { return Inflation.InflateLayout(Context, resource, root, attachToRoot); }
	}

	public class MenuInflater : Java.Lang.Object
	{
		readonly Context context;
		public MenuInflater(Context context) { this.context = context; }
		public void Inflate(int menuRes, IMenu menu) { Inflation.InflateMenu(context, menuRes, menu); }
	}

	public interface IMenu
	{
		IMenuItem Add(int groupId, int itemId, int order, string title);
		ISubMenu AddSubMenu(int groupId, int itemId, int order, string title);
		IMenuItem FindItem(int id);
		IMenuItem GetItem(int index);
		void RemoveGroup(int groupId);
		int Size();
	}

	public interface ISubMenu : IMenu
	{
		IMenuItem Item { get; }
	}

	public interface IMenuItem
	{
		int ItemId { get; }
		int GroupId { get; }
		Java.Lang.ICharSequence TitleFormatted { get; }
		IMenuItem SetTitle(Java.Lang.ICharSequence title);
		IMenuItem SetTitle(string title);
		Drawable Icon { get; }
		IMenuItem SetIcon(Drawable icon);
		bool IsVisible { get; }
		IMenuItem SetVisible(bool visible);
		bool IsEnabled { get; }
		IMenuItem SetEnabled(bool enabled);
		bool IsCheckable { get; }
		IMenuItem SetCheckable(bool checkable);
		bool IsChecked { get; }
		IMenuItem SetChecked(bool @checked);
		View ActionView { get; }
		IMenuItem SetActionView(View view);
		bool HasSubMenu { get; }
		ISubMenu SubMenu { get; }
	}

	public sealed class MotionEvent : Java.Lang.Object
	{
		float x, y;
		public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float x, float y, MetaState metaState)
		{
			// Only the action and position are kept; downTime, eventTime and metaState are
			// dropped, whereas Android stores them on the event.
			return new MotionEvent { Action = action, x = x, y = y };
		}
		public MotionEventActions Action { get; private set; }
		public float GetX() { return x; }
		public float GetY() { return y; }
	}

	public class GestureDetector : Java.Lang.Object
	{
		public interface IOnGestureListener
		{
			bool OnDown(MotionEvent e);
			bool OnSingleTapUp(MotionEvent e);
		}

		public class SimpleOnGestureListener : Java.Lang.Object, IOnGestureListener
		{
			public virtual bool OnDown(MotionEvent e) { return false; }
			public virtual bool OnSingleTapUp(MotionEvent e) { return false; }
		}
	}

	public class ContextThemeWrapper : ContextWrapper
	{
		public ContextThemeWrapper() { }
		/// <summary>
		/// The theme id is ignored; Android applies that theme to the wrapper.
		/// </summary>
		public ContextThemeWrapper(Context @base, int themeResId) : base(@base) { }
	}

	public class Window : Java.Lang.Object
	{
		public Window(Context context) { Context = context; }
		public Context Context { get; }
		public WindowManagerFlags Flags { get; private set; }
		public void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask) { Flags = (Flags & ~mask) | (flags & mask); }
		public void ClearFlags(WindowManagerFlags flags) { Flags &= ~flags; }
	}

	public class Display : Java.Lang.Object
	{
		// A new DisplayMetrics already holds the device's screen figures.
		public void GetMetrics(DisplayMetrics outMetrics) { }
	}

	public interface IViewManager : Android.Runtime.IJavaObject
	{
		void AddView(View view, ViewGroup.LayoutParams @params);
		void RemoveView(View view);
		void UpdateViewLayout(View view, ViewGroup.LayoutParams @params);
	}

	public interface IWindowManager : IViewManager
	{
		Display DefaultDisplay { get; }
		void RemoveViewImmediate(View view);
	}

	public class WindowManagerBadTokenException : Java.Lang.RuntimeException { }
}

namespace Android.Views.Animations
{
	public abstract class Animation : Java.Lang.Object
	{
		IAnimationListener listener;
		public void SetAnimationListener(IAnimationListener listener) { this.listener = listener; }
		// Runs at once: start now, end on the next turn of the UI loop.
		public void Start()
		{
			listener?.OnAnimationStart(this);
			DeviceHost.Post(() => listener?.OnAnimationEnd(this));
		}

		public interface IAnimationListener
		{
			void OnAnimationEnd(Animation animation);
			void OnAnimationRepeat(Animation animation);
			void OnAnimationStart(Animation animation);
		}
	}

	public class AnimationSet : Animation
	{
		public AnimationSet(bool shareInterpolator) { }
	}

	public class AnimationUtils : Java.Lang.Object
	{
		/// <summary>
		/// Any id gives an empty AnimationSet; Android reads the animation resource and throws
		/// Resources.NotFoundException for an unknown id.
		/// </summary>
		public static Animation LoadAnimation(Context context, int id) { return new AnimationSet(true); }
	}
}

namespace Android.Views.InputMethods
{
	public enum HideSoftInputFlags { None = 0 }

	public enum ImeAction { Done = 6 }

	public class InputMethodManager : Java.Lang.Object
	{
		public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags) { return true; }
	}
}
