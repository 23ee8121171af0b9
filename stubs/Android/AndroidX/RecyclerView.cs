// Stand-in for AndroidX.RecyclerView.Widget (no Android SDK here): adapters really bind one holder per row, kept as the view's children in order; taps and swipes come from the device.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Stubs;
using Android.Util;
using Android.Views;

namespace AndroidX.RecyclerView.Widget
{
	public class RecyclerView : ViewGroup
	{
		public const int NoPosition = -1;
		Adapter adapter;
		LayoutManager layout;
		readonly ItemAnimator animator = new ItemAnimator();
		readonly List<ItemDecoration> decorations = new List<ItemDecoration>();
		readonly List<IOnItemTouchListener> touchListeners = new List<IOnItemTouchListener>();
		readonly List<ViewHolder> holders = new List<ViewHolder>();
		readonly List<ViewHolder> pool = new List<ViewHolder>();
		internal ItemTouchHelper touchHelper;
		bool binding, layoutPosted;
		public RecyclerView(Context context) : base(context) { }
		/// <summary>
		/// The attribute set is ignored here, unlike Android, which reads the view's XML
		/// attributes.
		/// </summary>
		public RecyclerView(Context context, IAttributeSet attrs) : base(context) { }

		public void SetAdapter(Adapter adapter)
		{
			if (this.adapter != null)
			{
				this.adapter.owner = null;
				foreach (var h in holders) Recycle(h);
				holders.Clear();
				pool.Clear();
				RemoveAllViews();
			}
			this.adapter = adapter;
			if (adapter != null) { adapter.owner = this; Relayout(); }
		}
		public Adapter GetAdapter() { return adapter; }
		public void SetLayoutManager(LayoutManager layout)
		{
			this.layout = layout;
			if (layout != null) { layout.owner = this; Relayout(); }
		}
		public LayoutManager GetLayoutManager() { return layout; }
		public ItemAnimator GetItemAnimator() { return animator; }
		public void AddItemDecoration(ItemDecoration decor) { decorations.Add(decor); }
		public void AddOnItemTouchListener(IOnItemTouchListener listener) { touchListeners.Add(listener); }
		// Rows are stacked one unit high: y = i is row i.
		public View FindChildViewUnder(float x, float y) { var i = (int)Math.Floor(y); return i >= 0 && i < ChildCount ? GetChildAt(i) : null; }
		public ViewHolder GetChildViewHolder(View child) { return holders.FirstOrDefault(h => h.ItemView == child); }
		public int GetChildAdapterPosition(View child) { return GetChildViewHolder(child)?.AdapterPosition ?? NoPosition; }
		public ViewHolder FindViewHolderForAdapterPosition(int position) { return holders.FirstOrDefault(h => h.position == position); }

		// Layout: when an adapter and a layout manager are set, after every change; a change made while binding is laid out on the next loop pass.
		internal void Relayout()
		{
			if (adapter == null || layout == null) return;
			if (!binding) { DoLayout(); return; }
			if (layoutPosted) return;
			layoutPosted = true;
			DeviceHost.Post(() => { layoutPosted = false; Relayout(); });
		}
		void DoLayout() { layout.OnLayoutChildren(new Recycler(), new State { ItemCount = adapter.ItemCount }); }
		internal void Fill()
		{
			if (adapter == null) return;
			binding = true;
			try
			{
				foreach (var h in holders.Where(h => h.invalid || h.position < 0)) { Recycle(h); pool.Add(h); }
				var kept = holders.Where(h => !h.invalid && h.position >= 0).ToDictionary(h => h.position);
				holders.Clear();
				var count = adapter.ItemCount;
				// Every position from 0 to ItemCount is bound on each pass, whereas the real
				// RecyclerView binds only the rows that fit on screen plus a small cache.
				for (var p = 0; p < count; p++)
				{
					var type = adapter.GetItemViewType(p);
					if (kept.TryGetValue(p, out var h) && h.viewType == type)
						kept.Remove(p);
					else
					{
						var id = adapter.HasStableIds ? adapter.GetItemId(p) : Adapter.NoId;
						h = pool.Where(c => c.viewType == type).OrderBy(c => adapter.HasStableIds ? (c.itemId == id ? 0 : 1) : (c.oldPosition == p ? 0 : 1)).FirstOrDefault();
						if (h != null) pool.Remove(h);
						else
						{
							h = adapter.OnCreateViewHolder(this, type) ?? throw new InvalidOperationException("OnCreateViewHolder returned null");
							h.viewType = type;
						}
						h.position = p;
						h.itemId = id;
						h.invalid = false;
						adapter.OnBindViewHolder(h, p);
					}
					holders.Add(h);
				}
				foreach (var h in kept.Values) { Recycle(h); pool.Add(h); }
			}
			finally
			{
				binding = false;
				RemoveAllViews();
				foreach (var h in holders) AddView(h.ItemView);
			}
		}
		void Recycle(ViewHolder h)
		{
			h.oldPosition = h.position;
			h.position = NoPosition;
			adapter?.OnViewRecycled(h);
		}
		internal void Changed(int start, int count, int shift)
		{
			foreach (var h in holders)
			{
				if (shift == 0 && h.position >= start && h.position < start + count) h.invalid = true;
				else if (shift < 0 && h.position >= start && h.position < start + count) h.position = NoPosition;
				else if (h.position >= start + (shift < 0 ? count : 0)) h.position += shift;
			}
			Relayout();
		}
		internal void Reset() { foreach (var h in holders) h.invalid = true; Relayout(); }

		// Device hooks: a tap (down, up) or a long press (down, then cancel as the press turns long) on row i goes to the item touch listeners, and to the row's view when none takes it; a swipe of row i goes to the attached ItemTouchHelper.
		public bool HostTapRow(int row) { return Touch(row, false); }
		public bool HostLongTapRow(int row) { return Touch(row, true); }
		bool Touch(int row, bool longPress)
		{
			var child = GetChildAt(row);
			if (child == null) return false;
			var taken = false;
			foreach (var action in new[] { MotionEventActions.Down, longPress ? MotionEventActions.Cancel : MotionEventActions.Up })
			{
				var e = MotionEvent.Obtain(DeviceHost.Now, DeviceHost.Now, action, 0, row + 0.5f, MetaState.None);
				// Each listener only ever sees OnInterceptTouchEvent here; on Android, once a
				// listener intercepts, the rest of that gesture goes to its OnTouchEvent, which
				// this stub does not call.
				foreach (var l in touchListeners.ToList())
					if (l.OnInterceptTouchEvent(this, e)) { taken = true; break; }
			}
			if (!taken && child.Enabled) { if (longPress) child.PerformLongClick(); else child.PerformClick(); }
			return true;
		}
		public bool HostSwipe(int row, int direction)
		{
			var cb = touchHelper?.callback;
			var h = FindViewHolderForAdapterPosition(row);
			if (cb == null || h == null) return false;
			// The allowed directions come only from SimpleCallback.GetSwipeDirs, so a callback of
			// any other kind gets no direction check here, and the swipe is applied at once with
			// no drag or animation.
			if (((cb as ItemTouchHelper.SimpleCallback)?.GetSwipeDirs(this, h) & direction) == 0) return false;
			cb.OnSwiped(h, direction);
			return true;
		}

		public abstract class Adapter : Java.Lang.Object
		{
			public const long NoId = -1;
			internal RecyclerView owner;
			bool stable;
			protected Adapter() { }
			public bool HasStableIds
			{
				get { return stable; }
				set { if (owner != null) throw new InvalidOperationException("Cannot change whether this adapter has stable IDs while the adapter has registered observers."); stable = value; }
			}
			public abstract int ItemCount { get; }
			public virtual long GetItemId(int position) { return NoId; }
			public virtual int GetItemViewType(int position) { return 0; }
			public abstract ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType);
			public abstract void OnBindViewHolder(ViewHolder holder, int position);
			public virtual void OnViewRecycled(Java.Lang.Object holder) { }
			public void NotifyDataSetChanged() { owner?.Reset(); }
			public void NotifyItemChanged(int position) { owner?.Changed(position, 1, 0); }
			public void NotifyItemRangeChanged(int positionStart, int itemCount) { owner?.Changed(positionStart, itemCount, 0); }
			public void NotifyItemInserted(int position) { owner?.Changed(position, 1, 1); }
			public void NotifyItemRemoved(int position) { owner?.Changed(position, 1, -1); }
		}

		public abstract class ViewHolder : Java.Lang.Object
		{
			internal int position = NoPosition, oldPosition = NoPosition, viewType;
			internal long itemId = Adapter.NoId;
			internal bool invalid;
			protected ViewHolder(View itemView) { ItemView = itemView ?? throw new ArgumentNullException(nameof(itemView)); }
			public View ItemView { get; }
			/// <summary>
			/// AdapterPosition and LayoutPosition are always the same here; on Android they can
			/// differ while adapter changes wait for the next layout.
			/// </summary>
			public int AdapterPosition { get { return position; } }
			public int LayoutPosition { get { return position; } }
		}

		public abstract class LayoutManager : Java.Lang.Object
		{
			internal RecyclerView owner;
			public int ChildCount { get { return owner?.ChildCount ?? 0; } }
			public View GetChildAt(int index) { return owner?.GetChildAt(index); }
			public bool ItemPrefetchEnabled { get; set; } = true;
			public virtual void OnLayoutChildren(Recycler recycler, State state) { }
			public virtual View OnFocusSearchFailed(View focused, int direction, Recycler recycler, State state) { return null; }
			public virtual bool SupportsPredictiveItemAnimations() { return false; }
			public virtual IParcelable OnSaveInstanceState() { return null; }
			public virtual void OnRestoreInstanceState(IParcelable state) { }
		}

		public class Recycler : Java.Lang.Object { }
		public class State : Java.Lang.Object { public int ItemCount { get; internal set; } }
		/// <summary>
		/// IsRunning is fixed at false because this stub runs no item animations.
		/// </summary>
		public class ItemAnimator : Java.Lang.Object { public bool IsRunning { get { return false; } } }
		public abstract class ItemDecoration : Java.Lang.Object
		{
			public virtual void OnDraw(Canvas c, RecyclerView parent, State state) { }
		}
		public interface IOnItemTouchListener : Android.Runtime.IJavaObject
		{
			bool OnInterceptTouchEvent(RecyclerView rv, MotionEvent e);
			void OnTouchEvent(RecyclerView rv, MotionEvent e);
			void OnRequestDisallowInterceptTouchEvent(bool disallowIntercept);
		}
	}

	public class LinearLayoutManager : RecyclerView.LayoutManager
	{
		public LinearLayoutManager(Context context) { }
		public override void OnLayoutChildren(RecyclerView.Recycler recycler, RecyclerView.State state) { owner?.Fill(); }
		public override bool SupportsPredictiveItemAnimations() { return true; }
		// Every row is laid out, so the first visible row is always 0.
		public override IParcelable OnSaveInstanceState() { var b = new Bundle(); b.PutInt("anchorPosition", 0); return b; }
		public override void OnRestoreInstanceState(IParcelable state) { }
	}

	public class DividerItemDecoration : RecyclerView.ItemDecoration
	{
		public const int Vertical = 1;
		/// <summary>
		/// Both arguments are ignored and nothing is drawn, unlike Android, which draws a divider
		/// between rows.
		/// </summary>
		public DividerItemDecoration(Context context, int orientation) { }
	}

	public class ItemTouchHelper : RecyclerView.ItemDecoration
	{
		public const int Up = 1, Down = 2, Left = 4, Right = 8, Start = 16, End = 32;
		internal readonly Callback callback;
		public ItemTouchHelper(Callback callback) { this.callback = callback; }
		public void AttachToRecyclerView(RecyclerView recyclerView)
		{
			if (recyclerView == null) return;
			recyclerView.AddItemDecoration(this);
			recyclerView.touchHelper = this;
		}

		public abstract class Callback : Java.Lang.Object
		{
			public abstract bool OnMove(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder, RecyclerView.ViewHolder target);
			public abstract void OnSwiped(RecyclerView.ViewHolder viewHolder, int direction);
			public virtual void OnChildDraw(Canvas c, RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder, float dX, float dY, int actionState, bool isCurrentlyActive) { }
		}

		public abstract class SimpleCallback : Callback
		{
			readonly int dragDirs, swipeDirs;
			protected SimpleCallback(int dragDirs, int swipeDirs) { this.dragDirs = dragDirs; this.swipeDirs = swipeDirs; }
			public virtual int GetSwipeDirs(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder) { return swipeDirs; }
			public virtual int GetDragDirs(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder) { return dragDirs; }
		}
	}
}
