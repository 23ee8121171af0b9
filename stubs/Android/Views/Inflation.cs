// Stand-in's layout and menu inflation from the app's Resources/ XML (no Android SDK here), and the menu and window manager objects the stand-in hands out.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Views;
using Android.Widget;
using ICharSequence = Java.Lang.ICharSequence;

namespace Android.Stubs
{
	internal static class Inflation
	{
		static readonly Dictionary<string, XElement> files = new Dictionary<string, XElement>();
		static Dictionary<string, Type> viewTypes;
		static readonly Dictionary<string, int> inputTypes = new Dictionary<string, int>
		{
			["none"] = 0, ["text"] = 1, ["textCapSentences"] = 16385, ["textAutoCorrect"] = 32769, ["textMultiLine"] = 131073, ["textUri"] = 17,
			["textEmailAddress"] = 33, ["textPassword"] = 129, ["number"] = 2, ["numberSigned"] = 4098, ["numberDecimal"] = 8194, ["phone"] = 3
		};

		static string A(XElement e, string name) { return e.Attributes().FirstOrDefault(a => a.Name.LocalName == name)?.Value; }
		static string Name(string reference) { return reference.Substring(reference.IndexOf('/') + 1); }
		static XElement File(string folder, string name)
		{
			var path = name == null ? null : DeviceHost.ResourceFile(folder, name);
			if (path == null) throw new InvalidOperationException("Resource not found: " + folder + "/" + name);
			lock (files)
			{
				XElement x;
				if (!files.TryGetValue(path, out x)) files[path] = x = XElement.Load(path);
				return x;
			}
		}
		static XElement Layout(int id)
		{
			// The two platform list rows the app uses.
			if (id == Android.Resource.Layout.SimpleListItem1) return new XElement("TextView", new XAttribute("id", "@android:id/text1"));
			if (id == Android.Resource.Layout.SimpleListItemChecked) return new XElement("CheckedTextView", new XAttribute("id", "@android:id/text1"));
			// Any other platform layout is looked up among the app's own layouts, while Android
			// offers all of its platform layouts.
			return File("layout", DeviceHost.NameOf("Layout", id));
		}
		static int Id(string s)
		{
			if (s == null) return 0;
			var n = Name(s);
			return DeviceHost.IdOf("Id", s.Contains("android:") ? n.Replace("_", "") : n);
		}
		static string Str(string s)
		{
			if (s == null) return null;
			// Only @string/ references are resolved; any other reference, such as a platform
			// string, is kept as literal text, where Android would resolve it.
			if (s.StartsWith("@string/")) return DeviceHost.GetString(Name(s));
			return s.Replace("\\n", "\n").Replace("\\'", "'").Replace("\\\"", "\"");
		}
		/// <summary>
		/// No image is loaded: the drawable has a null bitmap and only records the reference, so
		/// its intrinsic size is -1, unlike Android, which decodes the resource.
		/// </summary>
		static Drawable Image(string s) { return s.StartsWith("@") && s != "@null" ? new BitmapDrawable(null, null) { HostSource = s.Substring(1) } : null; }
		static void Set<T>(object o, string name, T value)
		{
			var p = o.GetType().GetProperties().FirstOrDefault(q => q.Name == name && q.PropertyType == typeof(T) && q.GetSetMethod() != null);
			p?.SetValue(o, value);
		}

		static Type ViewType(string tag)
		{
			if (viewTypes == null)
			{
				var d = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
				foreach (var t in typeof(View).Assembly.GetTypes())
					if (t.IsPublic && !t.IsAbstract && typeof(View).IsAssignableFrom(t)) d[t.FullName] = t;
				viewTypes = d;
			}
			if (tag.StartsWith("com.")) tag = tag.Substring(4);
			foreach (var prefix in tag.Contains('.') ? new[] { "" } : new[] { "Android.Widget.", "Android.Views.", "Android.Webkit." })
			{
				Type t;
				if (viewTypes.TryGetValue(prefix + tag, out t)) return t;
			}
			return DeviceHost.AppAssembly?.GetType(tag);
		}
		static View Construct(Type t, Context context)
		{
			var c = t.GetConstructors().Where(k => k.GetParameters().Length is 1 or 2 && k.GetParameters()[0].ParameterType == typeof(Context)).OrderBy(k => k.GetParameters().Length).First();
			return (View)c.Invoke(c.GetParameters().Length == 1 ? new object[] { context } : new object[] { context, null });
		}

		internal static View InflateLayout(Context context, int id, ViewGroup root, bool attach)
		{
			var x = Layout(id);
			if (x.Name.LocalName == "merge")
			{
				Children(context, x, root);
				return root;
			}
			var v = Create(context, x);
			// With attach false the root is ignored, while Android's LayoutInflater still uses it
			// to build the view's LayoutParams.
			if (root == null || !attach) return v;
			root.AddView(v);
			return root;
		}
		/// <summary>
		/// Lowercase tags other than view and include, such as fragment, requestFocus or tag, are
		/// skipped here, whereas Android's inflater handles them.
		/// </summary>
		static void Children(Context context, XElement x, ViewGroup g)
		{
			foreach (var c in x.Elements())
			{
				var n = c.Name.LocalName;
				if (n == "include" && File("layout", Name(A(c, "layout"))) is var inc && inc.Name.LocalName == "merge") Children(context, inc, g);
				else if (n.Contains('.') || char.IsUpper(n[0]) || n == "view" || n == "include") g.AddView(Create(context, c));
			}
		}
		/// <summary>
		/// A tag whose class cannot be found becomes a FrameLayout or a plain View instead of
		/// failing, where Android throws InflateException.
		/// </summary>
		static View Create(Context context, XElement x)
		{
			var include = x.Name.LocalName == "include";
			View v;
			if (include) v = Create(context, File("layout", Name(A(x, "layout"))));
			else v = Construct(ViewType(x.Name.LocalName == "view" ? A(x, "class") : x.Name.LocalName) ?? (x.HasElements ? typeof(FrameLayout) : typeof(View)), context);
			foreach (var a in x.Attributes())
			{
				var s = a.Value;
				var n = a.Name.LocalName;
				// Only these attributes are read; layout sizes, margins, padding, styles and the
				// rest are dropped, unlike Android.
				switch (n)
				{
					case "id": v.Id = Id(s) is var id && id != 0 ? id : View.NoId; break;
					case "visibility": v.Visibility = s == "gone" ? ViewStates.Gone : s == "invisible" ? ViewStates.Invisible : ViewStates.Visible; break;
					case "enabled": v.Enabled = s != "false"; break;
					case "clickable": v.Clickable = s == "true"; break;
					case "focusable": v.Focusable = s == "true"; break;
					case "text": case "hint": case "title": case "subtitle": Set(v, char.ToUpper(n[0]) + n.Substring(1), Str(s)); break;
					case "checked": Set(v, "Checked", s == "true"); break;
					case "inputType": if (v is TextView t) t.InputType = (InputTypes)s.Split('|').Aggregate(0, (r, k) => { int b; return r | (inputTypes.TryGetValue(k.Trim(), out b) ? b : 1); }); break;
					case "src": case "srcCompat": if (v is ImageView i) i.SetImageDrawable(Image(s)); break;
					case "menu": if (v.GetType().GetProperty("Menu")?.GetValue(v) is IMenu m) Items(context, File("menu", Name(s)), m, 0, null); break;
				}
			}
			if (include) return v;
			if (v is ViewGroup g) Children(context, x, g);
			v.FinishInflate();
			return v;
		}

		internal static void InflateMenu(Context context, int menuRes, IMenu menu)
		{
			Items(context, File("menu", DeviceHost.NameOf("Menu", menuRes)), menu, 0, null);
		}
		static void Items(Context context, XElement x, IMenu menu, int group, string behavior)
		{
			foreach (var e in x.Elements())
			{
				// Only the group's id and checkableBehavior are read, so visible, enabled and
				// orderInCategory on a group have no effect here, unlike Android's MenuInflater.
				if (e.Name.LocalName == "group") Items(context, e, menu, Id(A(e, "id")), A(e, "checkableBehavior"));
				if (e.Name.LocalName != "item") continue;
				int order;
				int.TryParse(A(e, "orderInCategory"), out order);
				var sub = e.Elements().FirstOrDefault(c => c.Name.LocalName == "menu");
				IMenuItem item;
				if (sub == null) item = menu.Add(group, Id(A(e, "id")), order, Str(A(e, "title")));
				else
				{
					var sm = menu.AddSubMenu(group, Id(A(e, "id")), order, Str(A(e, "title")));
					Items(context, sub, sm, 0, null);
					item = sm.Item;
				}
				if (item is HostMenuItem h)
				{
					h.Exclusive = behavior == "single";
					h.ShowAsAction = A(e, "showAsAction");
				}
				var s = A(e, "icon");
				if (s != null) item.SetIcon(Image(s));
				item.SetVisible(A(e, "visible") != "false").SetEnabled(A(e, "enabled") != "false").SetCheckable(behavior == "single" || behavior == "all" || A(e, "checkable") == "true");
				if (A(e, "checked") == "true") item.SetChecked(true);
				if ((s = A(e, "actionLayout")) != null) item.SetActionView(Create(context, File("layout", Name(s))));
				else if ((s = A(e, "actionViewClass")) != null) item.SetActionView(Construct(ViewType(s), context));
			}
		}
	}

	// The menu the stand-in hands out (options menus, navigation menus, sub-menus): its items in order.
	public class HostMenu : Java.Lang.Object, ISubMenu
	{
		public List<HostMenuItem> Items { get; } = new List<HostMenuItem>();
		public IMenuItem Item { get; internal set; }
		public IMenuItem Add(int groupId, int itemId, int order, string title)
		{
			var i = new HostMenuItem(this, groupId, itemId, order);
			i.SetTitle(title);
			var at = Items.FindIndex(o => o.Order > order);
			Items.Insert(at < 0 ? Items.Count : at, i);
			return i;
		}
		public ISubMenu AddSubMenu(int groupId, int itemId, int order, string title)
		{
			var i = (HostMenuItem)Add(groupId, itemId, order, title);
			return i.Sub = new HostMenu { Item = i };
		}
		public IMenuItem FindItem(int id)
		{
			foreach (var i in Items)
			{
				if (i.ItemId == id) return i;
				var f = i.Sub?.FindItem(id);
				if (f != null) return f;
			}
			return null;
		}
		public IMenuItem GetItem(int index) { return Items[index]; }
		public void RemoveGroup(int groupId) { Items.RemoveAll(i => i.GroupId == groupId); }
		public int Size() { return Items.Count; }
	}

	public class HostMenuItem : Java.Lang.Object, IMenuItem
	{
		readonly HostMenu menu;
		internal HostMenuItem(HostMenu menu, int groupId, int itemId, int order) { this.menu = menu; GroupId = groupId; ItemId = itemId; Order = order; }
		public int ItemId { get; }
		public int GroupId { get; }
		public int Order { get; }
		// Checked alone in its group (checkableBehavior="single"); showAsAction as written in the menu XML.
		public bool Exclusive { get; set; }
		public string ShowAsAction { get; set; }
		public HostMenu Sub { get; internal set; }
		public bool HasSubMenu { get { return Sub != null; } }
		public ISubMenu SubMenu { get { return Sub; } }
		public ICharSequence TitleFormatted { get; private set; }
		public IMenuItem SetTitle(ICharSequence title) { TitleFormatted = title; return this; }
		public IMenuItem SetTitle(string title) { return SetTitle(title == null ? null : new Java.Lang.String(title)); }
		public Drawable Icon { get; private set; }
		public IMenuItem SetIcon(Drawable icon) { Icon = icon; return this; }
		public bool IsVisible { get; private set; } = true;
		public IMenuItem SetVisible(bool visible) { IsVisible = visible; return this; }
		public bool IsEnabled { get; private set; } = true;
		public IMenuItem SetEnabled(bool enabled) { IsEnabled = enabled; return this; }
		public bool IsCheckable { get; private set; }
		public IMenuItem SetCheckable(bool checkable) { IsCheckable = checkable; return this; }
		public bool IsChecked { get; private set; }
		public IMenuItem SetChecked(bool @checked)
		{
			if (@checked && Exclusive)
				foreach (var o in menu.Items)
					if (o.GroupId == GroupId && o.Exclusive) o.IsChecked = false;
			IsChecked = @checked;
			return this;
		}
		public View ActionView { get; private set; }
		public IMenuItem SetActionView(View view) { ActionView = view; return this; }
		public override string ToString() { return TitleFormatted?.ToString(); }
	}

	// The window manager the stand-in hands out (Activity.WindowManager, the "window" service): the default display and the views added to the window.
	public class HostWindowManager : Java.Lang.Object, IWindowManager
	{
		public List<View> Views { get; } = new List<View>();
		public Display DefaultDisplay { get; } = new Display();
		/// <summary>
		/// Layout params are ignored, and UpdateViewLayout below does nothing, while Android
		/// applies them to the window.
		/// </summary>
		public void AddView(View view, ViewGroup.LayoutParams @params) { Views.Add(view); }
		public void RemoveView(View view) { Views.Remove(view); }
		public void RemoveViewImmediate(View view) { Views.Remove(view); }
		public void UpdateViewLayout(View view, ViewGroup.LayoutParams @params) { }
	}
}
