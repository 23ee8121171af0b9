/*
 * Shows a checkable list for picking one or several options from Options, with a search box in the
 * menu when there are more than eight. FilteredOptions holds copies of the options whose text
 * contains the filter text and is rebuilt on creation and on each change of the query. Each copy
 * carries its 1-based position in Options as its Id, which keeps item ids stable while filtering.
 * In single-choice mode a click selects that option and pops the step at once. In multi-choice
 * mode clicks toggle options until the Done action pops the step. Options, title, mode and filter
 * text are carried across recreation in the saved-instance bundle.
 */
using System;
using System.Linq;

using Android.App;
using Android.OS;
using Android.Views;

using AndroidX.AppCompat.Widget;
using AndroidX.RecyclerView.Widget;

using LanlaNia.MobileApp.Properties;

namespace LanlaNia.MobileApp.Droid
{
	public class SelectFragment : TableViewFragment, INavigationStep, SearchView.IOnQueryTextListener
	{
		public SelectFragment() : base()
		{
			HasOptionsMenu = true;
		}

		/// <summary>
		/// Ids come from Option.Id, the position in Options, so an option keeps the same id
		/// whatever filter is applied.
		/// </summary>
		public override bool HasStableIds => true;

		public bool AllowMultiple { get; set; }
		public SelectFieldBase.SelectedOption[] Options { get; set; }
		Option[] FilteredOptions { get; set; }
		public NavigationManager NavigationManager { get; set; }
		public string Title { get; set; }

		bool INavigationStep.AllowBack => true;
		string INavigationStep.Subtitle => null;
		/// <summary>
		/// Results sent to this step are ignored.
		/// </summary>
		void INavigationStep.SetResult(int code, object result) { }

		public override Android.Views.Animations.Animation OnCreateAnimation(int transit, bool enter, int nextAnim)
		{
			return OSUtilities.LoadAnimationWithNoInteraction(this, nextAnim);
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			SetTableView((RecyclerView)inflater.Inflate(Resource.Layout.table_choice, container, false), savedInstanceState, true);
			// REM: Eliminates ConcurrentModificationException
			TableView.GetLayoutManager().ItemPrefetchEnabled = false;
			return TableView;
		}

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			// The filter is reset first, so a new fragment with no saved state starts unfiltered.
			filterText = null;
			if (savedInstanceState != null)
			{
				// Each option was written as a Bundle with four keys by OnSaveInstanceState, and
				// the array order matches Options.
				var arr = savedInstanceState.GetParcelableArray("options"); if (arr != null)
				{
					Options = new SelectFieldBase.SelectedOption[arr.Length];
					for (int i = 0; i < arr.Length; i++)
					{
						var bundle = (Bundle)arr[i];
						Options[i] = new SelectFieldBase.SelectedOption {
							Color = bundle.GetString("color"),
							Text = bundle.GetString("text"),
							Value = bundle.GetString("value"),
							Selected = bundle.GetBoolean("selected")
						};
					}
				}
				Title = savedInstanceState.GetString("title");
				AllowMultiple = savedInstanceState.GetBoolean("allowMultiple");
				// When the key is missing, the default keeps the null set above.
				filterText = savedInstanceState.GetString("filterText", filterText);
			}
			FilteredOptions = CreateFilteredOptions();
		}
		public override void OnSaveInstanceState(Bundle outState)
		{
			// With null or empty Options no "options" key is written, so a restore then leaves
			// Options as it is.
			var arr = Options; if (arr is object && arr.Length > 0)
			{
				var bundles = new Bundle[arr.Length];
				for (var i = 0; i < arr.Length; i++)
				{
					var op = arr[i];
					var bundle = new Bundle();
					bundle.PutString("color", op.Color);
					bundle.PutString("value", op.Value);
					bundle.PutString("text", op.Text);
					bundle.PutBoolean("selected", op.Selected);
					bundles[i] = bundle;
				}
				outState.PutParcelableArray("options", bundles);
			}
			outState.PutString("filterText", filterText);
			outState.PutString("title", Title);
			outState.PutBoolean("allowMultiple", AllowMultiple);
			base.OnSaveInstanceState(outState);
		}

		/// <summary>
		/// Matching is a case-insensitive substring test in the current culture, so the filter "ap"
		/// keeps both "Apple" and "Grape". Id is the index in Options plus one: if only the third
		/// option matches, it is row 0 with Id 3. This returns null when Options is null.
		/// </summary>
		Option[] CreateFilteredOptions()
		{
			var o = Options; if (o != null)
			{
				var arr = new System.Collections.Generic.List<Option>(o.Length);
				for (var i = 0; i < o.Length; i++)
				{
					var op = o[i];
					if (filterText == null || op.Text.IndexOf(filterText, StringComparison.CurrentCultureIgnoreCase) >= 0)
					{
						arr.Add(new Option {
							Id = i + 1,
							Color = op.Color,
							Value = op.Value,
							Text = op.Text,
							Selected = op.Selected
						});
					}
				}
				return arr.ToArray();
			}
			return null;
		}

		protected override int GetNumberOfRows() => FilteredOptions?.Length ?? 0;
		/// <summary>
		/// The position indexes the filtered list, not Options.
		/// </summary>
		public override long GetItemId(int position) => FilteredOptions[position].Id;

		protected override TableCell CreateCellAt(ViewGroup parent, int viewType)
		{
			return new SelectItemCell(parent);
		}

		protected override void PrepareCellAt(int row, TableCell cell)
		{
			var scell = (SelectItemCell)cell;
			var opt = FilteredOptions[row];
			scell.Value = opt.Value;
			scell.Text = opt.Text;
			scell.Checked = opt.Selected;
		}

		protected override void OnCellClicked(TableCell cell)
		{
			base.OnCellClicked(cell);

			var scell = (SelectItemCell)cell;
			if (AllowMultiple)
			{
				// Options and FilteredOptions hold separate objects, so each is updated. Rows are
				// matched by Value, the first match wins, and First throws if no option has that
				// value.
				var opt = Options.First(o => o.Value == scell.Value);
				opt.Selected = !opt.Selected;
				// The shown row keeps the new state when it is bound again.
				FilteredOptions.First(o => o.Value == scell.Value).Selected = opt.Selected;
				scell.Checked = !scell.Checked;
			}
			else
			{
				// Do the changes in the underlying data…
				for (var i = 0; i < Options.Length; i++)
				{
					var o = Options[i];
					// Every option whose Value equals the clicked one becomes selected, and all
					// the others are cleared.
					o.Selected = o.Value == scell.Value;
				}
				// …and synchronize the views without reloading the table
				foreach (SelectItemCell c in GetVisibleCells())
					c.Checked = c.Value == scell.Value;
				// In single-choice mode the step ends right after the click.
				SelectionDone();
			}
		}

		class Option : SelectFieldBase.SelectedOption
		{
			public int Id;
		}

		class SelectItemCell : TableCell, Android.Widget.ICheckable
		{
			public SelectItemCell(ViewGroup parent) : base(TableCell.FromResource(parent, Resource.Layout.table_choice_item))
			{ }

			public AppCompatCheckedTextView CellView => (AppCompatCheckedTextView)base.ItemView;
			public bool Checked { get => CellView.Checked; set => CellView.Checked = value; }
			public void Toggle() => CellView.Toggle();

			public string Value { get; set; }
			public string Text { get => CellView.Text; set => CellView.Text = value; }
		}

		/// <summary>
		/// The pop is posted so that it runs after the current click or menu handler returns. The
		/// result joins the selected values in Options order, for example "a,c", and is an empty
		/// string when nothing is selected or there are no options.
		/// </summary>
		void SelectionDone()
		{
			// This Handler is created without a looper, so it posts to the current thread's
			// looper.
			new Handler(msg => {
				NavigationManager.PopStep(DetailFragment.SelectOptionFragmentRequest, string.Join(",", Options?.Where(o => o.Selected).Select(o => o.Value).ToArray() ?? new string[0]));
			}).SendEmptyMessage(0);
		}

		public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
		{
			base.OnCreateOptionsMenu(menu, inflater);
			OSUtilities.LoadOptionsMenu(this, Resource.Menu.select_menu, menu, inflater);

			// With null Options the lifted comparison is false, so the search is hidden. Nine
			// options show it and eight do not.
			bool hasSearch = Options?.Length > 8;
			// Set filter
			var itemSearch = menu.FindItem(Resource.Id.action_search);
			itemSearch.SetTitle(Res.ActionSearch);
			itemSearch.SetVisible(hasSearch);
			if (hasSearch)
			{
				var searchView = (SearchView)itemSearch.ActionView;
				// The search view starts expanded when a filter is already set, so a query
				// restored after recreation stays visible.
				searchView.SetIconifiedByDefault(string.IsNullOrEmpty(filterText));
				searchView.SetQuery(filterText, false);
				searchView.SetOnQueryTextListener(this);
			}

			var itemDone = menu.FindItem(Resource.Id.action_done);
			itemDone.SetTitle(Res.ActionDone);
		}

		string filterText;
		public bool OnQueryTextChange(string value)
		{
			// An empty query is turned into null so that clearing the search shows every option,
			// and an unchanged query skips the rebuild and reload.
			if (value == string.Empty) value = null;
			if (filterText != value)
			{
				filterText = value;
				FilteredOptions = CreateFilteredOptions();
				ReloadTable();
			}
			return true;
		}
		/// <summary>
		/// Filtering already happens as the text changes, so a submit is only marked as handled.
		/// </summary>
		public bool OnQueryTextSubmit(string query) => true;

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			if (base.OnOptionsItemSelected(item)) return true;
			switch (item.ItemId)
			{
				case Resource.Id.action_done:
					SelectionDone();
					return true;
				default:
					return false;
			}
		}
	}
}
