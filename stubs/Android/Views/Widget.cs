// Stand-in for Android.Widget and Android.Webkit (no Android SDK here): only the members the app uses; widgets keep text, state and listeners, nothing is drawn.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Stubs;
using Android.Text;
using Android.Text.Method;
using Android.Views;
using Android.Views.InputMethods;
using ICharSequence = Java.Lang.ICharSequence;

namespace Android.Widget
{
	public enum ToastLength { Short = 0, Long = 1 }

	public interface ICheckable
	{
		bool Checked { get; set; }
		void Toggle();
	}

	public class TextView : View
	{
		ICharSequence text = new Java.Lang.String("");
		IInputFilter[] filters = new IInputFilter[0];
		ColorStateList textColors;
		public TextView(Context context) : base(context) { }
		public string Text { get { return text.ToString(); } set { SetText(value == null ? null : new Java.Lang.String(value), BufferType.Normal); } }
		public ICharSequence TextFormatted { get { return text; } set { SetText(value, BufferType.Normal); } }
		/// <summary>
		/// The buffer type is ignored, so the text is kept as given; Android wraps it as a
		/// Spannable or Editable when that type is asked for.
		/// </summary>
		public void SetText(ICharSequence text, BufferType type) { Replace(Filter(text ?? new Java.Lang.String(""), "")); }
		public event EventHandler<TextChangedEventArgs> TextChanged;
		void Replace(ICharSequence t)
		{
			var before = text.Length();
			text = t;
			TextChanged?.Invoke(this, new TextChangedEventArgs(t, 0, before, t.Length()));
		}
		ICharSequence Filter(ICharSequence source, string dest)
		{
			foreach (var f in filters)
				source = f.FilterFormatted(source, 0, source.Length(), new SpannedString(new Java.Lang.String(dest)), dest.Length, dest.Length) ?? source;
			return source;
		}
		// Device hook: the keyboard replaces the text with s, typed one character at a time through the input filters, after taking focus; false when the view takes no input.
		public bool HostType(string s)
		{
			if (!Enabled || InputType == InputTypes.Null) return false;
			RequestFocus();
			var t = "";
			foreach (var c in s ?? "") t += Filter(new Java.Lang.String(c.ToString()), t).ToString();
			Replace(new Java.Lang.String(t));
			return true;
		}
		public void SetFilters(IInputFilter[] filters) { this.filters = filters ?? new IInputFilter[0]; }
		public string Hint { get; set; }
		public InputTypes InputType { get; set; }
		public void SetRawInputType(InputTypes type) { InputType = type; }
		/// <summary>
		/// Ignored here; Android limits the view to a single line.
		/// </summary>
		public void SetSingleLine(bool singleLine) { }
		public void SetImeActionLabel(string label, ImeAction actionId) { }
		public event EventHandler<EditorActionEventArgs> EditorAction;
		public virtual void OnEditorAction(ImeAction actionCode) { EditorAction?.Invoke(this, new EditorActionEventArgs(false, actionCode)); }
		public IMovementMethod MovementMethod { get; set; }
		public TextUtils.TruncateAt Ellipsize { get; set; }
		public float TextSize { get; set; } = 14f;
		public int CompoundDrawablePadding { get; set; }
		public void SetCompoundDrawablesWithIntrinsicBounds(Drawable left, Drawable top, Drawable right, Drawable bottom) { }
		/// <summary>
		/// Both overloads ignore the style; Android applies its text size, color and typeface.
		/// </summary>
		public void SetTextAppearance(int resId) { }
		public void SetTextAppearance(Context context, int resId) { }
		public ColorStateList TextColors { get { return textColors ?? (textColors = ColorStateList.ValueOf(Color.Black)); } }
		public void SetTextColor(ColorStateList colors) { textColors = colors; }

		public enum BufferType { Normal = 0, Spannable = 1, Editable = 2 }

		public class EditorActionEventArgs : EventArgs
		{
			public EditorActionEventArgs(bool handled, ImeAction actionId) { Handled = handled; ActionId = actionId; }
			public ImeAction ActionId { get; }
			public bool Handled { get; set; }
		}
	}

	public class EditText : TextView
	{
		public EditText(Context context) : base(context) { Focusable = true; InputType = InputTypes.ClassText; }
	}

	public class Button : TextView
	{
		public Button(Context context) : base(context) { }
	}

	public abstract class CompoundButton : Button, ICheckable
	{
		bool isChecked;
		IOnCheckedChangeListener listener;
		protected CompoundButton(Context context) : base(context) { }
		public bool Checked
		{
			get { return isChecked; }
			set
			{
				if (isChecked == value) return;
				isChecked = value;
				listener?.OnCheckedChanged(this, value);
				CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
			}
		}
		public void Toggle() { Checked = !Checked; }
		/// <summary>
		/// Returns true even with no click handler; Android returns whether a click listener
		/// handled the click.
		/// </summary>
		public override bool PerformClick() { Toggle(); base.PerformClick(); return true; }
		public void SetOnCheckedChangeListener(IOnCheckedChangeListener listener) { this.listener = listener; }
		public event EventHandler<CheckedChangeEventArgs> CheckedChange;

		public interface IOnCheckedChangeListener { void OnCheckedChanged(CompoundButton buttonView, bool isChecked); }

		public class CheckedChangeEventArgs : EventArgs
		{
			public CheckedChangeEventArgs(bool isChecked) { IsChecked = isChecked; }
			public bool IsChecked { get; }
		}
	}

	public class Switch : CompoundButton
	{
		public Switch(Context context) : base(context) { }
	}

	public class CheckedTextView : TextView, ICheckable
	{
		public CheckedTextView(Context context) : base(context) { }
		public bool Checked { get; set; }
		public void Toggle() { Checked = !Checked; }
	}

	public class ImageView : View
	{
		public ImageView(Context context) : base(context) { }
		public Drawable Drawable { get; private set; }
		public void SetImageDrawable(Drawable drawable) { Drawable = drawable; }
	}

	public class ImageButton : ImageView
	{
		public ImageButton(Context context) : base(context) { Clickable = true; }
	}

	public class ProgressBar : View
	{
		public ProgressBar(Context context) : base(context) { }
		public bool Indeterminate { get; set; }
		public int Progress { get; set; }
	}

	public class FrameLayout : ViewGroup
	{
		public FrameLayout(Context context) : base(context) { }
	}

	public class LinearLayout : ViewGroup
	{
		public LinearLayout(Context context) : base(context) { }

		public new class LayoutParams : MarginLayoutParams
		{
			public LayoutParams(int width, int height) : base(width, height) { }
		}
	}

	public class DatePicker : FrameLayout
	{
		public DatePicker(Context context) : base(context) { }
		public DateTime DateTime { get; set; } = DateTime.Today;
	}

	public class TimePicker : FrameLayout
	{
		public TimePicker(Context context) : base(context) { }
	}

	public interface IAdapter
	{
		int Count { get; }
		Java.Lang.Object GetItem(int position);
		View GetView(int position, View convertView, ViewGroup parent);
	}

	public interface IListAdapter : IAdapter { }

	public abstract class BaseAdapter : Java.Lang.Object, IListAdapter
	{
		public abstract int Count { get; }
		public abstract Java.Lang.Object GetItem(int position);
		public abstract View GetView(int position, View convertView, ViewGroup parent);
	}

	public class ArrayAdapter : BaseAdapter
	{
		readonly Context context;
		readonly int resource, textViewResourceId;
		protected readonly List<object> items = new List<object>();
		public ArrayAdapter(Context context, int resource, int textViewResourceId, System.Collections.IEnumerable objects)
		{
			this.context = context;
			this.resource = resource;
			this.textViewResourceId = textViewResourceId;
			foreach (var o in objects) items.Add(o);
		}
		public override int Count { get { return items.Count; } }
		public override Java.Lang.Object GetItem(int position) { return items[position] as Java.Lang.Object; }
		public override View GetView(int position, View convertView, ViewGroup parent)
		{
			var view = convertView ?? LayoutInflater.From(context).Inflate(resource, parent, false);
			var text = textViewResourceId == 0 ? (TextView)view : view.FindViewById<TextView>(textViewResourceId);
			text.Text = items[position]?.ToString();
			return view;
		}
	}

	public class ArrayAdapter<T> : ArrayAdapter
	{
		public ArrayAdapter(Context context, int resource, int textViewResourceId, T[] objects) : base(context, resource, textViewResourceId, objects) { }
		public new T GetItem(int position) { return (T)items[position]; }
	}

	public class Toast : Java.Lang.Object
	{
		public Toast(Context context) { }
		public string Text { get; private set; }
		public static Toast MakeText(Context context, string text, ToastLength duration) { return new Toast(context) { Text = text }; }
		public void SetGravity(GravityFlags gravity, int xOffset, int yOffset) { }
		/// <summary>
		/// Only records the text in DeviceHost.Toasts for the device host to list; nothing appears,
		/// and SetGravity and Cancel do nothing, unlike Android, which shows, places and hides the
		/// toast.
		/// </summary>
		public void Show() { lock (DeviceHost.Toasts) DeviceHost.Toasts.Add(Text); }
		public void Cancel() { }
	}
}

namespace Android.Webkit
{
	public class WebView : ViewGroup
	{
		public WebView(Context context) : base(context) { }
	}
}
