// Stand-in for AndroidX.Fragment.App (no Android SDK here): fragments, their manager, transactions and back stack, driven by the activity's lifecycle.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Stubs;
using Android.Views;
using Android.Views.Animations;

namespace AndroidX.Fragment.App
{
	public class Fragment : Java.Lang.Object, IComponentCallbacks
	{
		public class SavedState : Java.Lang.Object, IParcelable
		{
			internal readonly Bundle State;
			internal SavedState(Bundle state) { State = state; }
		}
		// state: 0 none, 1 created, 2 view created, 3 started, 4 resumed
		internal int state, containerId;
		internal bool added, hidden;
		internal Bundle saved, restore;
		internal FragmentActivity lastHost;
		internal readonly string who = Guid.NewGuid().ToString("N");
		bool hasMenu;
		public Fragment() { }
		public FragmentActivity Activity { get; internal set; }
		public Context Context { get { return Activity; } }
		public View View { get; internal set; }
		public string Tag { get; internal set; }
		public bool IsAdded { get { return added && Activity != null; } }
		public bool HasOptionsMenu
		{
			get { return hasMenu; }
			set { if (hasMenu == value) return; hasMenu = value; if (IsAdded && !hidden) Activity.InvalidateOptionsMenu(); }
		}
		public void SetInitialSavedState(SavedState state) { saved = state?.State; }
		public virtual void OnAttach(Context context) { }
		public virtual void OnCreate(Bundle savedInstanceState) { }
		public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) { return null; }
		public virtual void OnViewCreated(View view, Bundle savedInstanceState) { }
		public virtual void OnActivityCreated(Bundle savedInstanceState) { }
		public virtual void OnStart() { }
		public virtual void OnResume() { }
		public virtual void OnPause() { }
		public virtual void OnStop() { }
		public virtual void OnDestroyView() { }
		public virtual void OnDestroy() { }
		public virtual void OnDetach() { }
		public virtual void OnSaveInstanceState(Bundle outState) { }
		public virtual void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater) { }
		public virtual void OnPrepareOptionsMenu(IMenu menu) { }
		public virtual void OnDestroyOptionsMenu() { }
		public virtual bool OnOptionsItemSelected(IMenuItem item) { return false; }
		public virtual Animation OnCreateAnimation(int transit, bool enter, int nextAnim) { return null; }
		public virtual void OnActivityResult(int requestCode, int resultCode, Intent data) { }
		public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }
		FragmentActivity Host { get { return Activity ?? throw new InvalidOperationException("Fragment " + this + " not attached to an activity."); } }
		public void RequestPermissions(string[] permissions, int requestCode) { AndroidX.Core.App.ActivityCompat.RequestPermissions(Host, permissions, Host.Route(this, requestCode)); }
		public void StartActivity(Intent intent) { Host.StartActivity(intent); }
		public void StartActivityForResult(Intent intent, int requestCode) { Host.StartActivityForResult(intent, Host.Route(this, requestCode)); }
		public override string ToString() { return GetType().Name + "{" + who.Substring(0, 7) + (Tag != null ? " " + Tag : "") + "}"; }
	}

	public class FragmentActivity : AndroidX.Core.App.ComponentActivity
	{
		FragmentManager fm;
		readonly Dictionary<int, Fragment> requests = new Dictionary<int, Fragment>();
		int nextRequest;
		public FragmentManager SupportFragmentManager { get { return fm ?? (fm = new FragmentManager(this)); } }
		internal int Route(Fragment f, int requestCode)
		{
			// A requestCode above 0xffff is silently masked to its low 16 bits here, while
			// Android's FragmentActivity throws for codes that use more than the lower 16 bits.
			nextRequest = nextRequest % 0x7ffe + 1;
			requests[nextRequest] = f;
			return (nextRequest << 16) | (requestCode & 0xffff);
		}
		bool Routed(int requestCode, out Fragment f, out int code)
		{
			code = requestCode & 0xffff;
			return requests.Remove(requestCode >> 16, out f) && f.IsAdded;
		}
		protected override void OnCreate(Bundle savedInstanceState) { base.OnCreate(savedInstanceState); SupportFragmentManager.Dispatch(1); }
		protected override void OnStart()
		{
			base.OnStart();
			SupportFragmentManager.ExecutePendingTransactions();
			fm.Dispatch(3);
		}
		protected override void OnPostResume() { base.OnPostResume(); SupportFragmentManager.ExecutePendingTransactions(); fm.Dispatch(4); }
		protected override void OnPause() { base.OnPause(); SupportFragmentManager.Dispatch(3); }
		protected override void OnStop() { base.OnStop(); SupportFragmentManager.Dispatch(2); }
		protected override void OnDestroy() { base.OnDestroy(); SupportFragmentManager.Dispatch(0); }
		public override bool OnCreatePanelMenu(int featureId, IMenu menu)
		{
			var show = base.OnCreatePanelMenu(featureId, menu);
			return SupportFragmentManager.DispatchCreateOptionsMenu(menu, MenuInflater) | show;
		}
		public override bool OnPreparePanel(int featureId, View view, IMenu menu)
		{
			var show = base.OnPreparePanel(featureId, view, menu);
			return SupportFragmentManager.DispatchPrepareOptionsMenu(menu) | show;
		}
		public override bool OnMenuItemSelected(int featureId, IMenuItem item)
		{
			return base.OnMenuItemSelected(featureId, item) || SupportFragmentManager.DispatchOptionsItemSelected(item);
		}
		public override void OnBackPressed()
		{
			if (SupportFragmentManager.BackStackEntryCount > 0 && fm.PopBackStackImmediate())
				return;
			base.OnBackPressed();
		}
		protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
		{
			if (Routed(requestCode, out var f, out var code))
				f.OnActivityResult(code, (int)resultCode, data);
			else
				base.OnActivityResult(requestCode, resultCode, data);
		}
		public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
		{
			if (Routed(requestCode, out var f, out var code))
				f.OnRequestPermissionsResult(code, permissions, grantResults);
			else
				base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
		}
	}

	public class FragmentTransaction : Java.Lang.Object
	{
		// Op: 1 add, 2 replace, 3 remove, 4 show, 5 hide; Old: what a replace took out, put back by a pop
		internal class Entry { public int Op, Container; public Fragment F; public string Tag; public List<Fragment> Old = new List<Fragment>(); }
		internal readonly List<Entry> ops = new List<Entry>();
		internal readonly FragmentManager fm;
		internal bool backStack;
		internal int enter, exit, popEnter, popExit;
		internal FragmentTransaction(FragmentManager fm) { this.fm = fm; }
		FragmentTransaction Op(int op, Fragment f, int container, string tag) { ops.Add(new Entry { Op = op, F = f, Container = container, Tag = tag }); return this; }
		public FragmentTransaction Add(int containerViewId, Fragment fragment, string tag) { return Op(1, fragment, containerViewId, tag); }
		public FragmentTransaction Add(int containerViewId, Fragment fragment) { return Op(1, fragment, containerViewId, null); }
		public FragmentTransaction Add(Fragment fragment, string tag) { return Op(1, fragment, 0, tag); }
		public FragmentTransaction Replace(int containerViewId, Fragment fragment, string tag) { return Op(2, fragment, containerViewId, tag); }
		public FragmentTransaction Replace(int containerViewId, Fragment fragment) { return Op(2, fragment, containerViewId, null); }
		public FragmentTransaction Remove(Fragment fragment) { return Op(3, fragment, 0, null); }
		public FragmentTransaction Show(Fragment fragment) { return Op(4, fragment, 0, null); }
		public FragmentTransaction Hide(Fragment fragment) { return Op(5, fragment, 0, null); }
		/// <summary>
		/// The name is ignored; this stub keeps no entry names.
		/// </summary>
		public FragmentTransaction AddToBackStack(string name) { backStack = true; return this; }
		public FragmentTransaction SetCustomAnimations(int enter, int exit, int popEnter, int popExit)
		{
			this.enter = enter; this.exit = exit; this.popEnter = popEnter; this.popExit = popExit;
			return this;
		}
		public FragmentTransaction SetCustomAnimations(int enter, int exit) { return SetCustomAnimations(enter, exit, 0, 0); }
		/// <summary>
		/// Neither commit checks whether the activity's state was saved, so Commit never throws
		/// here where Android's would, and both commits act alike.
		/// </summary>
		public int Commit() { return fm.Enqueue(this); }
		public int CommitAllowingStateLoss() { return fm.Enqueue(this); }
		public void CommitNow() { fm.Run(this); }
		public void CommitNowAllowingStateLoss() { fm.Run(this); }
	}

	public class FragmentManager : Java.Lang.Object
	{
		static readonly Dictionary<string, Fragment> keyed = new Dictionary<string, Fragment>();
		readonly FragmentActivity host;
		readonly List<Fragment> added = new List<Fragment>();
		readonly List<FragmentTransaction> stack = new List<FragmentTransaction>();
		readonly List<Action> pending = new List<Action>();
		readonly List<Fragment> menus = new List<Fragment>();
		int state, commits;
		bool executing, stackChanged;
		internal FragmentManager(FragmentActivity host) { this.host = host; }
		public event EventHandler BackStackChanged;
		public IList<Fragment> Fragments { get { return added.ToList(); } }
		public int BackStackEntryCount { get { return stack.Count; } }
		public FragmentTransaction BeginTransaction() { return new FragmentTransaction(this); }

		IEnumerable<Fragment> Active()
		{
			return Enumerable.Reverse(added).Concat(stack.SelectMany(t => t.ops.SelectMany(o => o.Old.Append(o.F)))).Where(f => f.state > 0).Distinct();
		}
		public Fragment FindFragmentByTag(string tag) { return tag == null ? null : Active().FirstOrDefault(f => f.Tag == tag); }
		public Fragment FindFragmentById(int id) { return Active().FirstOrDefault(f => f.containerId == id); }
		// The fragment is kept by key with its state, which it gets back when a new activity adds it again.
		public void PutFragment(Bundle bundle, string key, Fragment fragment)
		{
			fragment.restore = SaveFragmentInstanceState(fragment)?.State;
			// keyed is static, shared by every manager, and never emptied, so GetFragment finds
			// the fragment from any manager, unlike Android, which looks only among that manager's
			// active fragments.
			lock (keyed) keyed[fragment.who] = fragment;
			bundle.PutString(key, fragment.who);
		}
		public Fragment GetFragment(Bundle bundle, string key)
		{
			var who = bundle.GetString(key);
			if (who == null) return null;
			lock (keyed)
				return keyed.TryGetValue(who, out var f) ? f : throw new InvalidOperationException("Fragment no longer exists for key " + key + ": unique id " + who);
		}
		public Fragment.SavedState SaveFragmentInstanceState(Fragment f)
		{
			// Only OnSaveInstanceState's bundle is kept, with no view hierarchy state, and a
			// fragment of another manager is saved too, where Android throws for a fragment not in
			// its manager.
			if (f.state == 0) return null;
			var b = new Bundle();
			f.OnSaveInstanceState(b);
			return new Fragment.SavedState(b);
		}

		// Pending actions run on the UI loop, all in one pass, like Android's commit.
		void Schedule(Action a)
		{
			pending.Add(a);
			if (pending.Count == 1) DeviceHost.Post(() => ExecutePendingTransactions());
		}
		internal int Enqueue(FragmentTransaction t) { Schedule(() => Run(t)); return t.backStack ? commits++ : -1; }
		public bool ExecutePendingTransactions()
		{
			// A nested call returns false here, where Android throws IllegalStateException because
			// it is already executing transactions.
			if (executing) return false;
			var any = false;
			executing = true;
			try
			{
				while (pending.Count > 0)
				{
					var a = pending[0];
					pending.RemoveAt(0);
					a();
					any = true;
				}
			}
			finally { executing = false; }
			ReportBackStack();
			return any;
		}
		void ReportBackStack()
		{
			if (!stackChanged) return;
			stackChanged = false;
			BackStackChanged?.Invoke(this, EventArgs.Empty);
		}
		public void PopBackStack() { Schedule(() => Pop()); }
		public bool PopBackStackImmediate()
		{
			ExecutePendingTransactions();
			var popped = Pop();
			ReportBackStack();
			return popped;
		}

		internal void Run(FragmentTransaction t)
		{
			var entering = new List<Fragment>();
			foreach (var e in t.ops)
			{
				var f = e.F;
				if (e.Op == 1 || e.Op == 2)
				{
					if (e.Tag != null) f.Tag = e.Tag;
					if (e.Container != 0) f.containerId = e.Container;
					if (e.Op == 2)
						foreach (var old in added.Where(o => o.containerId == e.Container && o != f).ToList())
						{
							if (t.backStack) e.Old.Add(old);
							Remove(old, t.backStack, t.exit);
						}
					if (!f.added) { Add(f); entering.Add(f); }
				}
				else if (e.Op == 3) Remove(f, t.backStack, t.exit);
				else SetHidden(f, e.Op == 5);
			}
			if (t.backStack) { stack.Add(t); stackChanged = true; }
			foreach (var f in entering) Raise(f, t.enter);
		}
		bool Pop()
		{
			if (stack.Count == 0) return false;
			var t = stack[stack.Count - 1];
			stack.RemoveAt(stack.Count - 1);
			var entering = new List<Fragment>();
			foreach (var e in Enumerable.Reverse(t.ops))
			{
				var f = e.F;
				if (e.Op == 1 || e.Op == 2)
				{
					Remove(f, false, t.popExit);
					foreach (var old in e.Old) { Add(old); entering.Add(old); }
					e.Old.Clear();
				}
				else if (e.Op == 3) { Add(f); entering.Add(f); }
				else SetHidden(f, e.Op == 4);
			}
			stackChanged = true;
			foreach (var f in entering) Raise(f, t.popEnter);
			return true;
		}
		void Add(Fragment f)
		{
			if (f.added) throw new InvalidOperationException("Fragment already added: " + f);
			f.added = true;
			added.Add(f);
			if (f.HasOptionsMenu) host.InvalidateOptionsMenu();
		}
		void Raise(Fragment f, int anim)
		{
			if (!f.added) return;
			var hadView = f.View != null;
			Move(f, state);
			if (!hadView && f.View != null) Animate(f, true, anim);
		}
		void Remove(Fragment f, bool keep, int anim)
		{
			if (!f.added) return;
			added.Remove(f);
			f.added = false;
			if (f.HasOptionsMenu) host.InvalidateOptionsMenu();
			if (f.View != null) Animate(f, false, anim);
			Move(f, keep ? Math.Min(state, 1) : 0);
		}
		void SetHidden(Fragment f, bool hide)
		{
			if (f.hidden == hide) return;
			// No onHiddenChanged is called here, though Android calls it on show and hide; this
			// stub's Fragment has no such callback.
			f.hidden = hide;
			if (f.View != null) f.View.Visibility = hide ? ViewStates.Gone : ViewStates.Visible;
			if (f.HasOptionsMenu) host.InvalidateOptionsMenu();
		}
		static void Animate(Fragment f, bool enter, int anim)
		{
			// transit is always 0; a null result loads no animation from the resource id, as
			// Android would; and an exit animation does not delay removing the view, as it does on
			// Android.
			var a = f.OnCreateAnimation(0, enter, anim);
			a?.Start();
		}

		internal void Dispatch(int target)
		{
			state = target;
			if (target == 0) ExecutePendingTransactions();
			foreach (var f in added.ToList()) Move(f, target);
			foreach (var f in Active().Where(f => !f.added && f.state > Math.Min(target, 1)).ToList()) Move(f, Math.Min(target, 1));
			if (target == 0) { foreach (var f in added) f.added = false; added.Clear(); stack.Clear(); pending.Clear(); menus.Clear(); }
		}
		void Move(Fragment f, int target)
		{
			while (f.state < target)
			{
				switch (f.state)
				{
					case 0:
						if (f.saved == null && f.lastHost != null && f.lastHost != host) f.saved = f.restore;
						f.restore = null;
						f.Activity = host;
						f.OnAttach(host);
						f.OnCreate(f.saved);
						break;
					case 1:
						var container = f.containerId != 0 ? host.FindViewById(f.containerId) as ViewGroup : null;
						if (f.containerId != 0 && container == null)
							throw new ArgumentException("No view found for id 0x" + f.containerId.ToString("x") + " (" + DeviceHost.NameOf("Id", f.containerId) + ") for fragment " + f);
						var v = f.OnCreateView(host.LayoutInflater, container, f.saved);
						f.View = v;
						if (v != null)
						{
							if (container != null) container.AddView(v);
							if (f.hidden) v.Visibility = ViewStates.Gone;
							f.OnViewCreated(v, f.saved);
						}
						f.OnActivityCreated(f.saved);
						f.saved = null;
						break;
					case 2: f.OnStart(); break;
					case 3: f.OnResume(); break;
				}
				f.state++;
			}
			while (f.state > target)
			{
				switch (f.state)
				{
					case 4: f.OnPause(); break;
					case 3: f.OnStop(); break;
					case 2:
						f.OnDestroyView();
						(f.View?.Parent as ViewGroup)?.RemoveView(f.View);
						f.View = null;
						break;
					case 1:
						f.OnDestroy();
						f.OnDetach();
						f.lastHost = host;
						f.Activity = null;
						break;
				}
				f.state--;
			}
		}

		// Options menu: the host activity asks its fragments, in the order they were added.
		internal bool DispatchCreateOptionsMenu(IMenu menu, MenuInflater inflater)
		{
			var now = added.Where(f => f.HasOptionsMenu && !f.hidden && f.state > 0).ToList();
			foreach (var f in now) f.OnCreateOptionsMenu(menu, inflater);
			foreach (var f in menus.Except(now)) f.OnDestroyOptionsMenu();
			menus.Clear();
			menus.AddRange(now);
			return now.Count > 0;
		}
		internal bool DispatchPrepareOptionsMenu(IMenu menu)
		{
			var now = menus.Where(f => f.added).ToList();
			foreach (var f in now) f.OnPrepareOptionsMenu(menu);
			return now.Count > 0;
		}
		internal bool DispatchOptionsItemSelected(IMenuItem item)
		{
			foreach (var f in added.Where(f => f.HasOptionsMenu && !f.hidden).ToList())
				if (f.OnOptionsItemSelected(item)) return true;
			return false;
		}
	}
}
