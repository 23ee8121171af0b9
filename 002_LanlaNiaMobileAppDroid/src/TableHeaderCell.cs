/*
 * Section header row whose Text reads and writes the root of the inflated layout, so that root
 * must be a TextView.
 */
using Android.Widget;
using Android.Views;

namespace LanlaNia.MobileApp.Droid
{
	internal class TableHeaderCell : TableViewFragment.TableCell
	{
		public TableHeaderCell(ViewGroup parent)
			: base(FromResource(parent, Resource.Layout.cell_section_header))
		{
		}

		public string Text
		{
			get { return ((TextView)ItemView).Text; }
			set { ((TextView)ItemView).Text = value; }
		}
	}
}
