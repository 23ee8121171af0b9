// Device stand-in: starts the app as Android does and acts as the user's finger and the phone's sensors, one command a line from standard input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Android.App;
using Android.Stubs;
using Android.Text;
using Android.Text.Style;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using AndroidX.DrawerLayout.Widget;
using AndroidX.RecyclerView.Widget;
using AndroidX.SwipeRefreshLayout.Widget;
using Google.Android.Material.Navigation;
using Google.Android.Material.TextField;

static class Program
{
	static int toastsSeen;
	static readonly Dictionary<int, string> idNames = new Dictionary<int, string>();

	static int Main(string[] args)
	{
		Console.OutputEncoding = Encoding.UTF8;
		DeviceHost.StoragePath = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "lanlania-device");
		DeviceHost.AppBase = System.AppContext.BaseDirectory;
		DeviceHost.AppAssembly = typeof(LanlaNia.MobileApp.Droid.MainApplication).Assembly;
		DeviceHost.UnhandledException += e => { Console.Error.WriteLine(e); Console.WriteLine("! " + e.GetType().Name + ": " + e.Message); };
		DeviceHost.Start();
		try { DeviceHost.Boot(); }
		catch (Exception e) { Console.Error.WriteLine(e); Console.WriteLine("! start failed: " + e.GetType().Name + ": " + e.Message); }
		Settle(30000);
		Console.WriteLine("device ready, storage " + DeviceHost.StoragePath);
		var lines = new BlockingCollection<string>();
		var reader = new System.Threading.Thread(() =>
		{
			string l;
			while ((l = Console.ReadLine()) != null) lines.Add(l);
			lines.CompleteAdding();
		}) { IsBackground = true };
		reader.Start();
		while (true)
		{
			string line;
			while (!lines.TryTake(out line, 10))
			{
				if (lines.IsCompleted) { line = "quit"; break; }
				DeviceHost.RunPending();
			}
			line = line.Trim();
			if (line == "quit") break;
			if (line.Length == 0 || line.StartsWith("#")) continue;
			Console.WriteLine("> " + line);
			try { Run(line); }
			catch (Exception e) { Console.WriteLine("! " + e.Message); }
			Settle(line == "wait" ? 120000 : 30000);
		}
		Console.Out.Flush();
		Environment.Exit(0);
		return 0;
	}

	static void Settle(int ms)
	{
		try { if (!DeviceHost.RunUntilIdle(ms)) Console.WriteLine("! still busy after " + ms / 1000 + " s"); }
		catch (Exception e) { Console.Error.WriteLine(e); Console.WriteLine("! " + e.GetType().Name + ": " + e.Message); }
	}

	static void Run(string line)
	{
		var sp = line.IndexOf(' ');
		var cmd = sp < 0 ? line : line.Substring(0, sp);
		var rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
		var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		switch (cmd)
		{
			case "screen": Screen(); break;
			case "tap": Tap(Find(rest), false); break;
			case "longtap": Tap(Find(rest), true); break;
			case "type": TypeText(rest); break;
			case "back": DeviceHost.Back(); break;
			case "rotate": DeviceHost.Rotate(); break;
			case "locale": File.WriteAllText(Path.Combine(DeviceHost.StoragePath, "locale"), rest); break;
			case "up": if (!(DeviceHost.TopActivity is AppCompatActivity a && a.HostUp())) throw Fail("no up button"); break;
			case "drawer": Drawer(); break;
			case "menu": Menu(rest); break;
			case "refresh": if (!(All().OfType<SwipeRefreshLayout>().FirstOrDefault()?.HostRefresh() ?? false)) throw Fail("nothing to refresh"); break;
			case "swipe":
				if (words.Length != 2 || !int.TryParse(words[0], out var row)) throw Fail("usage: swipe ROW left|right");
				if (!(List()?.HostSwipe(row - 1, words[1] == "left" ? ItemTouchHelper.Left : ItemTouchHelper.Right) ?? false)) throw Fail("row " + row + " does not swipe " + words[1]);
				break;
			case "scan": if (!ZXing.Mobile.ZXingScannerFragment.HostScan(rest)) throw Fail("no scanner is open"); break;
			case "gps":
				DeviceHost.SetLocation(Num(words, 0), Num(words, 1), words.Length > 2 ? (float)Num(words, 2) : 5f);
				break;
			case "pick": if (!DeviceHost.Pick(Path.GetFullPath(rest))) throw Fail("no picker is open"); break;
			case "sign":
				var pad = Xamarin.Controls.SignaturePadCanvasView.Current;
				if (pad == null || !pad.IsShown) throw Fail("no signature pad");
				// Always draws the same fixed five-point stroke, so one "sign" is enough for the
				// pad to stop being blank.
				pad.AddStroke(new PointF(20, 60), new PointF(60, 20), new PointF(100, 70), new PointF(140, 30), new PointF(180, 60));
				break;
			case "push": DeviceHost.Push(words.Select(w => w.Split('=', 2)).ToDictionary(p => p[0], p => (object)(p.Length > 1 ? p[1] : ""))); break;
			case "token": DeviceHost.PushToken(rest); break;
			case "online": DeviceHost.Online = true; break;
			case "offline": DeviceHost.Online = false; break;
			case "sync": DeviceHost.RunPeriodicSyncs(); break;
			case "deny": case "grant":
				var permission = rest.Contains('.') ? rest : "android.permission." + rest.ToUpperInvariant();
				if (cmd == "deny") DeviceHost.DeniedPermissions.Add(permission); else DeviceHost.DeniedPermissions.Remove(permission);
				break;
			case "notifications":
				List<Notification> ns;
				lock (DeviceHost.Notifications) ns = DeviceHost.Notifications.ToList();
				if (ns.Count == 0) Console.WriteLine("no notifications");
				for (var i = 0; i < ns.Count; i++)
					Console.WriteLine((i + 1) + ": " + ns[i].HostTitle + " | " + ns[i].HostText + string.Concat(ns[i].Actions.Select(x => " [" + x.Title + "]")));
				break;
			case "open-notification":
				int n;
				lock (DeviceHost.Notifications) n = int.TryParse(rest, out n) && n >= 1 && n <= DeviceHost.Notifications.Count ? n : 0;
				if (n == 0) throw Fail("no notification " + rest);
				DeviceHost.OpenNotification(n - 1);
				break;
			case "wait": break;
			default: throw Fail("unknown command " + cmd);
		}
	}

	static Exception Fail(string message) { return new InvalidOperationException(message); }
	static double Num(string[] w, int i)
	{
		if (i >= w.Length || !double.TryParse(w[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) throw Fail("usage: gps LAT LON [ACCURACY]");
		return d;
	}

	// The top window: the open dialog, else the top activity's content and the views added to its window.
	static Dialog TopDialog { get { lock (DeviceHost.Dialogs) return DeviceHost.Dialogs.LastOrDefault(d => d.IsShowing); } }
	static IEnumerable<View> Roots()
	{
		var d = TopDialog;
		if (d != null) return d.HostView == null ? new View[0] : new[] { d.HostView };
		var a = DeviceHost.TopActivity;
		if (a == null) return new View[0];
		var r = new List<View> { a.HostContentView };
		if (a.WindowManager is HostWindowManager w) r.AddRange(w.Views);
		return r.Where(v => v != null);
	}
	static IEnumerable<View> Walk(View v)
	{
		if (v == null || v.Visibility != ViewStates.Visible) yield break;
		yield return v;
		if (v is ViewGroup g)
			for (var i = 0; i < g.ChildCount; i++)
				foreach (var c in Walk(g.GetChildAt(i))) yield return c;
	}
	static IEnumerable<View> All() { return Roots().SelectMany(Walk); }
	static RecyclerView List() { return All().OfType<RecyclerView>().FirstOrDefault(r => r.ChildCount > 0) ?? All().OfType<RecyclerView>().FirstOrDefault(); }
	static string IdName(View v)
	{
		if (v.Id == View.NoId) return null;
		if (!idNames.TryGetValue(v.Id, out var s)) idNames[v.Id] = s = DeviceHost.NameOf("Id", v.Id);
		return s;
	}
	static string Title(IMenuItem i) { return i.TitleFormatted?.ToString() ?? ""; }
	static string Quote(string s) { return "\"" + (s ?? "").Replace("\r", "").Replace("\n", "\\n") + "\""; }
	static bool Same(string a, string b) { return a != null && string.Equals(a.Trim(), b, StringComparison.OrdinalIgnoreCase); }

	// X: "row N" (a list row, or a dialog item), a dialog button or item by text, a view by id name, text or hint, or an item of the open drawer.
	static object Find(string x)
	{
		var w = x.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		var d = TopDialog;
		if (w.Length >= 2 && w[0] == "row" && int.TryParse(w[1], out var row))
		{
			if (d?.HostItems != null) return row >= 1 && row <= d.HostItems.Count ? (object)(Action)(() => d.HostItemClick(row - 1)) : throw Fail("no item " + row);
			var list = List();
			if (list == null || row < 1 || row > list.ChildCount) throw Fail("no row " + row);
			if (w.Length == 2) return (list, row - 1);
			var sub = string.Join(" ", w.Skip(2));
			return Walk(list.GetChildAt(row - 1)).FirstOrDefault(o => Same(IdName(o), sub) || Same(o.GetType().Name, sub) || (o is TextView t && Same(t.Text, sub))) ?? throw Fail("no " + sub + " in row " + row);
		}
		if (d != null)
		{
			var b = d.HostButtons.FirstOrDefault(t => Same(t.Text, x));
			if (b.Click != null) return b.Click;
			var i = d.HostItems?.ToList().FindIndex(t => Same(t, x)) ?? -1;
			if (i >= 0) return (Action)(() => d.HostItemClick(i));
		}
		var views = All().ToList();
		var v = views.FirstOrDefault(o => IdName(o) == x) ?? views.FirstOrDefault(o => Same(IdName(o), x))
			?? views.FirstOrDefault(o => o is TextView t && Same(t.Text, x))
			?? views.FirstOrDefault(o => Same((o as TextView)?.Hint ?? (o as TextInputLayout)?.Hint, x));
		if (v != null) return v;
		var nav = views.OfType<NavigationView>().FirstOrDefault();
		var item = nav == null ? null : Items((HostMenu)nav.Menu).FirstOrDefault(m => Same(DeviceHost.NameOf("Id", m.ItemId), x) || Same(Title(m), x));
		if (item != null) return (Action)(() => { if (!nav.HostSelect(item)) throw Fail(Title(item) + " does nothing"); });
		throw Fail("no " + x + " on screen");
	}
	static IEnumerable<HostMenuItem> Items(HostMenu m)
	{
		foreach (var i in m.Items.Where(i => i.IsVisible))
		{
			yield return i;
			if (i.Sub != null) foreach (var s in Items(i.Sub)) yield return s;
		}
	}

	static void Tap(object target, bool longTap)
	{
		if (target is Action a) { if (longTap) throw Fail("no long tap here"); a(); return; }
		if (target is ValueTuple<RecyclerView, int> r) { if (longTap) r.Item1.HostLongTapRow(r.Item2); else r.Item1.HostTapRow(r.Item2); return; }
		var v = (View)target;
		// A tap on a disabled view fails the command here; on a real device the tap simply does
		// nothing.
		if (!v.Enabled) throw Fail((IdName(v) ?? Quote((v as TextView)?.Text)) + " is disabled");
		for (var p = v; p != null; p = p.Parent as View)
		{
			if (p.Parent is RecyclerView list)
			{
				var i = list.GetChildAdapterPosition(p);
				if (longTap) list.HostLongTapRow(i); else list.HostTapRow(i);
				return;
			}
			if (longTap ? p.PerformLongClick() : p.PerformClick()) return;
			if (!longTap && p is TextView t && t.TextFormatted is ISpanned s && s.GetSpans(0, s.Length(), null).OfType<ClickableSpan>().FirstOrDefault() is ClickableSpan c)
			{
				c.OnClick(t);
				return;
			}
		}
		throw Fail("nothing happens");
	}

	// type X text: X is "row N" (its first input), a view, a search item of the options menu, or anything when the open dialog takes typed input (date, time).
	static void TypeText(string rest)
	{
		var w = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		var n = w.Length >= 2 && w[0] == "row" && int.TryParse(w[1], out _) ? 2 : 1;
		if (w.Length == 0) throw Fail("usage: type X text");
		var x = string.Join(" ", w.Take(n));
		var text = string.Join(" ", w.Skip(n));
		var d = TopDialog;
		var search = DeviceHost.TopActivity?.HostMenu is HostMenu m ? Items(m).FirstOrDefault(i => i.ActionView is SearchView && (Same(DeviceHost.NameOf("Id", i.ItemId), x) || Same(Title(i), x))) : null;
		if (search != null && d == null) { ((SearchView)search.ActionView).SetQuery(text, false); return; }
		object target;
		try { target = Find(x); }
		catch (InvalidOperationException) when (d?.HostInput != null) { d.HostInput(text); return; }
		var v = target is ValueTuple<RecyclerView, int> r ? r.Item1.GetChildAt(r.Item2) : target as View;
		if (v is SearchView sv) { sv.SetQuery(text, false); return; }
		var input = Walk(v).OfType<TextView>().FirstOrDefault(t => t is EditText) ?? v as TextView;
		if (input == null || !input.HostType(text)) throw Fail(x + " takes no text");
	}

	static void Drawer()
	{
		var dl = All().OfType<DrawerLayout>().FirstOrDefault();
		var nav = dl == null ? null : Walk(dl).Concat(Enumerable.Range(0, dl.ChildCount).Select(dl.GetChildAt)).OfType<NavigationView>().FirstOrDefault();
		if (nav == null) throw Fail("no drawer");
		if (!nav.IsShown && !dl.HostToggle()) throw Fail("the drawer is locked");
		DeviceHost.RunUntilIdle(5000);
		PrintMenu((HostMenu)nav.Menu, "  ");
	}
	static void PrintMenu(HostMenu m, string indent)
	{
		foreach (var i in m.Items.Where(i => i.IsVisible))
		{
			var badge = (i.ActionView as TextView)?.Text;
			Console.WriteLine(indent + (DeviceHost.NameOf("Id", i.ItemId) ?? "-") + " " + Quote(Title(i)) + (string.IsNullOrEmpty(badge) ? "" : " (" + badge + ")")
				+ (i.IsChecked ? " checked" : "") + (i.IsEnabled ? "" : " disabled") + (i.ActionView is SearchView ? " search" : ""));
			if (i.Sub != null) PrintMenu(i.Sub, indent + "  ");
		}
	}

	static void Menu(string x)
	{
		var a = DeviceHost.TopActivity;
		var m = a?.HostMenu as HostMenu;
		if (x.Length == 0)
		{
			if (m == null || m.Items.Count(i => i.IsVisible) == 0) Console.WriteLine("no options menu");
			else PrintMenu(m, "  ");
			return;
		}
		var item = m == null ? null : Items(m).FirstOrDefault(i => DeviceHost.NameOf("Id", i.ItemId) == x) ?? Items(m).FirstOrDefault(i => Same(DeviceHost.NameOf("Id", i.ItemId), x) || Same(Title(i), x));
		if (item == null) throw Fail("no menu item " + x);
		if (!item.IsEnabled) throw Fail(x + " is disabled");
		if (item.ActionView is SearchView) return;
		a.HostMenuItemSelected(item);
	}

	static void Screen()
	{
		var a = DeviceHost.TopActivity;
		if (a == null) { Console.WriteLine("no activity (the app is closed)"); }
		else
		{
			var bar = (a as AppCompatActivity)?.SupportActionBar;
			Console.WriteLine("activity " + a.GetType().Name);
			Console.WriteLine("title " + Quote(bar != null ? bar.Title : a.Title) + (string.IsNullOrEmpty(bar?.Subtitle) ? "" : " subtitle " + Quote(bar.Subtitle)));
			var content = new List<View> { a.HostContentView };
			if (a.WindowManager is HostWindowManager w) content.AddRange(w.Views);
			foreach (var v in content.Where(v => v != null)) Print(v, "  ");
			if (a.HostMenu is HostMenu m && m.Items.Any(i => i.IsVisible))
				Console.WriteLine("  menu: " + string.Join(", ", m.Items.Where(i => i.IsVisible).Select(i => DeviceHost.NameOf("Id", i.ItemId) ?? Quote(Title(i)))));
		}
		if (DeviceHost.PendingPick != null) Console.WriteLine("picker " + DeviceHost.PendingPickKind);
		if (ZXing.Mobile.ZXingScannerFragment.Current?.IsAnalyzing == true) Console.WriteLine("scanner open");
		List<Dialog> ds;
		lock (DeviceHost.Dialogs) ds = DeviceHost.Dialogs.Where(x => x.IsShowing).ToList();
		foreach (var d in ds)
		{
			Console.WriteLine("dialog " + Quote(d.HostTitle));
			if (!string.IsNullOrEmpty(d.HostMessage)) Console.WriteLine("  message " + Quote(d.HostMessage));
			if (d.HostView != null) Print(d.HostView, "  ");
			if (d.HostItems != null) for (var i = 0; i < d.HostItems.Count; i++) Console.WriteLine("  item " + (i + 1) + ": " + d.HostItems[i]);
			foreach (var b in d.HostButtons) Console.WriteLine("  button " + Quote(b.Text));
		}
		List<string> ts;
		lock (DeviceHost.Toasts) { ts = DeviceHost.Toasts.Skip(toastsSeen).ToList(); toastsSeen = DeviceHost.Toasts.Count; }
		foreach (var t in ts) Console.WriteLine("toast " + Quote(t));
	}

	static string State(View v)
	{
		var s = "";
		if (v is ICheckable c) s += c.Checked ? " checked" : " unchecked";
		if (!v.Enabled) s += " disabled";
		if (v.IsFocused) s += " focused";
		if (v is TextView t && !string.IsNullOrEmpty(t.Hint)) s += " hint " + Quote(t.Hint);
		if (v is TextInputLayout l)
		{
			if (!string.IsNullOrEmpty(l.Hint)) s += " hint " + Quote(l.Hint);
			if (!string.IsNullOrEmpty(l.Error)) s += " error " + Quote(l.Error);
		}
		return s;
	}
	static string Line(View v)
	{
		var id = IdName(v);
		var type = v.GetType().Name;
		switch (v)
		{
			case TextView t: return t.Text.Length == 0 && id == null && !(v is EditText || v is ICheckable) ? null : (id ?? "-") + " " + type + " " + Quote(t.Text) + State(v) + (t.TextFormatted is ISpanned s && s.GetSpans(0, s.Length(), null).OfType<ClickableSpan>().Any() ? " link" : "");
			case TextInputLayout l: return State(v).Length == 0 ? null : (id ?? "-") + " " + type + State(v);
			case SearchView q: return (id ?? "-") + " SearchView " + Quote(q.Query);
			case SwipeRefreshLayout r: return r.Refreshing ? (id ?? "-") + " refreshing" : null;
			case Xamarin.Controls.SignaturePadCanvasView p: return (id ?? "-") + " SignaturePad " + (p.IsBlank ? "blank" : "signed");
			case ProgressBar _: return (id ?? "-") + " ProgressBar";
			case Toolbar _: case DrawerLayout _: case RecyclerView _: return null;
		}
		return id != null && (v.Clickable || v is ImageView || !(v is ViewGroup)) ? id + " " + type + State(v) : null;
	}
	static void Print(View v, string indent)
	{
		if (v == null || v.Visibility != ViewStates.Visible) return;
		if (v is NavigationView nav)
		{
			Console.WriteLine(indent + "drawer " + (IdName(v) ?? ""));
			PrintMenu((HostMenu)nav.Menu, indent + "  ");
			return;
		}
		var line = Line(v);
		if (line != null) Console.WriteLine(indent + line);
		if (v is RecyclerView list)
		{
			Console.WriteLine(indent + (IdName(v) ?? "-") + " RecyclerView, " + list.ChildCount + " rows");
			for (var i = 0; i < list.ChildCount; i++)
			{
				var row = Walk(list.GetChildAt(i)).ToList();
				var texts = row.OfType<TextView>().Where(t => !(t is EditText || t is ICheckable || t is Button) && t.Text.Length > 0).Select(t => t.Text.Replace("\r", "").Replace("\n", "\\n"));
				var inputs = row.Where(o => o is EditText || o is ICheckable || o is Button || (o is ImageButton && IdName(o) != null) || o is SearchView || o is Xamarin.Controls.SignaturePadCanvasView)
					.Select(o => " [" + Line(o) + "]");
				Console.WriteLine(indent + "  row " + (i + 1) + ": " + string.Join(" | ", texts) + string.Concat(inputs));
			}
			return;
		}
		if (v is ViewGroup g)
			for (var i = 0; i < g.ChildCount; i++) Print(g.GetChildAt(i), indent);
	}
}
