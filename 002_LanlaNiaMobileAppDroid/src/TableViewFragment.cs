/*
 * Subclasses supply row counts, cell types and cell binding, and a RecyclerView adapter forwards
 * every data request back to these fragment methods. A subclass calls SetTableView once its
 * RecyclerView exists. That call wires up the adapter, an optional divider, tap detection and a
 * layout manager, and restores any scroll state that OnSaveInstanceState stored. Tap detection
 * watches touches without consuming them and reports taps on a cell to OnCellClicked.
 * OnDestroyView clears the view and the adapter, after which reload and visible-cell calls do
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.Core.View;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using Debug = System.Diagnostics.Debug;

namespace LanlaNia.MobileApp.Droid
{
	public abstract class TableViewFragment : AndroidX.Fragment.App.Fragment
	{
		/// <summary>
		/// Bundle key for the layout state, which is stored as a one-element parcelable array.
		/// </summary>
		const string BUNDLE_RECYCLER_LAYOUT = "tableviewfragment.recycler.layout";
		public RecyclerView TableView { get; protected set; }
		public TableViewDataAdapter Adapter { get; protected set; }
		/// <summary>
		/// When true, the adapter asks GetItemId for each row; otherwise rows report NoId.
		/// </summary>
		public abstract bool HasStableIds { get; }

		protected void SetTableView(RecyclerView recyclerView, Bundle savedInstanceState, bool itemDivider = true)
		{
			TableView = recyclerView;
			Adapter = new TableViewDataAdapter(this, HasStableIds);
			TableView.SetAdapter(Adapter);
			if (itemDivider)
				TableView.AddItemDecoration(new DividerItemDecoration(Context, DividerItemDecoration.Vertical));
			TableView.AddOnItemTouchListener(new ItemClickListener(this));
			var layoutManager = new NpaLinearLayoutManager(Context);
			TableView.SetLayoutManager(layoutManager);
			// State is restored into the layout manager that was just set on the view. A wrong
			// array length or a null element throws; the catch logs it, so bad saved state only
			// loses the scroll position.
			if (savedInstanceState != null)
				try
				{
					var layoutState = savedInstanceState.GetParcelableArray(BUNDLE_RECYCLER_LAYOUT);
					if (layoutState != null)
						if (layoutState.Length == 1)
							if (layoutState[0] != null)
								layoutManager.OnRestoreInstanceState(layoutState[0]);
							else
								throw new NullReferenceException($"No parcelable at index 0 in saved state for TableView id: {TableView.Id}");
						else
							throw new IndexOutOfRangeException($"Invalid array length {layoutState.Length} for TableView id: {TableView.Id}");
				}
				catch (Exception ex)
				{
					ex.LogError();
				}
		}
		public override void OnResume()
		{
			base.OnResume();
		}

		public override void OnPause()
		{
			base.OnPause();
		}

		/// <summary>
		/// Requires SetTableView to have run, since TableView is dereferenced here. Once Adapter is
		/// null, queued ReloadCell messages and ReloadTable find nothing to update.
		/// </summary>
		public override void OnDestroyView()
		{
			Adapter = null;
			TableView.SetAdapter(null);
			TableView = null;
			base.OnDestroyView();
		}

		/// <summary>
		/// Returns the holders of the currently attached child views, in child order, or an empty
		/// array when no view exists. Each holder must be a TableCell or the cast throws.
		/// </summary>
		public TableCell[] GetVisibleCells()
		{
			if (TableView != null)
			{
				var childCount = TableView.ChildCount;
				var result = new TableCell[childCount];
				for (int i = 0; i < childCount; i++)
				{
					var child = TableView.GetChildAt(i);
					var holder = TableView.GetChildViewHolder(child);
					result[i] = (TableCell)holder;
				}
				return result;
			}
			return new TableCell[0];
		}

		public override void OnSaveInstanceState(Bundle outState)
		{
			if (TableView != null)
			{
				// Saved as a one-element array to match the length check in SetTableView.
				var listState = TableView.GetLayoutManager().OnSaveInstanceState();
				if (listState != null)
					outState.PutParcelableArray(BUNDLE_RECYCLER_LAYOUT, new IParcelable[] { listState });
			}
			base.OnSaveInstanceState(outState);
		}

		/// <summary>
		/// Consulted only when HasStableIds is true.
		/// </summary>
		public virtual long GetItemId(int position)
		{
			return -1;
		}
		/// <summary>
		/// Queues the change through a Handler message instead of notifying at once. By the time
		/// the message is handled, the view may be gone or the cell rebound, so both are rechecked
		/// and the position is read then. Cells outside the adapter (NoPosition) are skipped;
		/// errors are logged and rethrown.
		/// </summary>
		public void ReloadCell(TableCell cell)
		{
			new Handler(msg =>
			{
				try
				{
					if (Adapter != null && TableView != null)
					{
						var cell = (TableCell)msg.Obj;
						if (cell.AdapterPosition != RecyclerView.NoPosition)
							Adapter.NotifyItemChanged(cell.AdapterPosition);
					}
				}
				catch (Exception ex)
				{
					ex.LogError();
					throw;
				}
			}).SendMessage(new Message { Obj = cell });
		}

		public virtual void ReloadTable()
		{
			Adapter?.NotifyDataSetChanged();
		}

		protected virtual int GetNumberOfRows() => 0;
		protected abstract TableCell CreateCellAt(ViewGroup parent, int viewType);
		protected virtual int GetCellTypeAt(int row) => 0;
		protected abstract void PrepareCellAt(int row, TableCell cell);
		protected virtual void OnCellClicked(TableCell cell)
		{ }
		protected virtual void CollectDebugInfo(Dictionary<string, object> debugData) 
		{ }

		private class ItemClickListener : Java.Lang.Object, RecyclerView.IOnItemTouchListener
		{
			private TableViewFragment context;
			private AndroidX.Core.View.GestureDetectorCompat gestureDetector;
			public ItemClickListener(TableViewFragment context)
			{
				this.context = context;
				gestureDetector = new AndroidX.Core.View.GestureDetectorCompat(context.Context, new SimpleTapListener());
			}
			/// <summary>
			/// Each touch over a cell is fed to the gesture detector, which returns true only on
			/// the up event that completes a single tap; that cell is then reported. Touches over
			/// empty space are not fed. Returning false leaves the gesture with the RecyclerView,
			/// so scrolling and child views still receive it.
			/// </summary>
			public bool OnInterceptTouchEvent(RecyclerView rv, MotionEvent e)
			{
				var view = rv.FindChildViewUnder(e.GetX(), e.GetY());
				if (view != null && gestureDetector.OnTouchEvent(e))
				{
					var cell = (TableCell)rv.GetChildViewHolder(view);
					if (cell != null)
						context.OnCellClicked(cell);
				}
				return false;
			}
			public void OnRequestDisallowInterceptTouchEvent(bool disallowIntercept)
			{
			}

			public void OnTouchEvent(RecyclerView rv, MotionEvent e)
			{
			}
			class SimpleTapListener : Android.Views.GestureDetector.SimpleOnGestureListener
			{
				public override bool OnSingleTapUp(MotionEvent e)
				{
					return true;
				}
			}
		}

		class NpaLinearLayoutManager : LinearLayoutManager
		{
			public NpaLinearLayoutManager(Android.Content.Context context) : base(context) { }

			/// <summary>
			/// Exceptions from the base layout pass are logged and do not propagate.
			/// </summary>
			public override void OnLayoutChildren(RecyclerView.Recycler recycler, RecyclerView.State state)
			{
				try
				{
					base.OnLayoutChildren(recycler, state);
				}
				catch (Exception ex)
				{
					ex.LogError(); // indexoutofrangeexception on null cells
				}
			}

			/// <summary>
			/// When the base returns a ViewGroup with no focusable direct child, null is returned
			/// instead, meaning there is no focus target.
			/// </summary>
			public override Android.Views.View OnFocusSearchFailed(Android.Views.View focused, int direction, RecyclerView.Recycler recycler, RecyclerView.State state)
			{
				var view = base.OnFocusSearchFailed(focused, direction, recycler, state); // sometimes return empty layouts
				if (view is ViewGroup viewGroup)
				{
					for (int i = 0; i < viewGroup.ChildCount; i++)
					{
						var child = viewGroup.GetChildAt(i);
						if (child.Focusable)
							return view;
					}
					view = null;
				}
				return view;
			}
			/// <summary>
			/// Turns off RecyclerView's predictive item animation pass.
			/// </summary>
			public override bool SupportsPredictiveItemAnimations() => false;
		}

		public class TableViewDataAdapter : RecyclerView.Adapter
		{
			private TableViewFragment context;
			public TableViewDataAdapter(TableViewFragment context, bool hasStableIds)
			{
				this.context = context;
				HasStableIds = hasStableIds;
			}
			public override long GetItemId(int position)
			{
				// Returns NoId when ids are not stable, whatever the fragment's GetItemId would
				// return.
				if (!HasStableIds)
					return NoId;
				return context.GetItemId(position);
			}
			public override int ItemCount => context.GetNumberOfRows();
			public override int GetItemViewType(int position) => context.GetCellTypeAt(position);
			public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
			{
				return context.CreateCellAt(parent, viewType);
			}
			public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
			{
				var cell = (TableCell)holder;
				context.PrepareCellAt(position, cell);
			}

			/// <summary>
			/// Unbind gives the cell a hook to release whatever PrepareCellAt attached.
			/// </summary>
			public override void OnViewRecycled(Java.Lang.Object holder)
			{
				base.OnViewRecycled(holder);
				var cell = (TableCell)holder;
				cell.Unbind();
			}
			/// <summary>
			/// Example result: the base string, then
			/// ",\r\nfragment:MyListFragment{count:3,filter:null}", with whatever entries
			/// CollectDebugInfo added.
			/// </summary>
			public override string ToString()
			{
				var debugData = new Dictionary<string, object>();
				context.CollectDebugInfo(debugData);
				return base.ToString() + ",\r\nfragment:" + context.GetType().Name + "{" + string.Join(",", debugData.Select(kv => $"{kv.Key}:{kv.Value ?? "null"}")) + "}";
			}
		}

		public abstract class TableCell : RecyclerView.ViewHolder
		{
			protected TableCell(View view) : base(view) { }
			/// <summary>
			/// attachToRoot is false because RecyclerView attaches item views itself.
			/// </summary>
			protected static View FromResource(ViewGroup parent, int resId) => LayoutInflater.From(parent.Context).Inflate(resId, parent, false);
			public virtual void Unbind()
			{
			}
		}

		public class TextTableCell : TableCell
		{
			protected TextView titleView;
			private TextTableCell(View view) : base(view) { }
			/// <summary>
			/// Uses Android's built-in one-line list item layout and its text view.
			/// </summary>
			public TextTableCell(ViewGroup parent) : base(FromResource(parent, Android.Resource.Layout.SimpleListItem1))
			{
				titleView = ItemView.FindViewById<TextView>(Android.Resource.Id.Text1);
			}
			public string Title { get => titleView.Text; set { titleView.Text = value; } }
		}
	}
}
