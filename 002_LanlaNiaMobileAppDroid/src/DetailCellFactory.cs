/*
 * Maps each task field to an integer view type and builds the matching detail cell for it.
 * GetCellType picks the type from the field's kind and ReadOnly flag. CreateCell later turns that
 * integer back into a cell by indexing cellFactories, so each view-type constant must equal the
 * position of its factory in that array. CreateCell then attaches the owning fragment to the new
 * cell.
 */
using System;
using Android.Views;

namespace LanlaNia.MobileApp.Droid
{
	internal static class DetailCellFactory
	{
		public static int GetCellType(TaskField field)
		{
			switch (field.Type)
			{
				case FieldType.Text:
				case FieldType.GUID:
					return (field.ReadOnly) ? ViewTypeTextViewCell : ViewTypeTextEditCell;

				case FieldType.Phone:
				case FieldType.Email:
				case FieldType.Url:
					return (field.ReadOnly) ? ViewTypeUrlView : ViewTypeTextEditCell;

				case FieldType.Number:
					// Numbers get the numeric editor even when read-only, because that cell
					// switches its own input type to none for read-only fields.
					return ViewTypeNumericEditCell;

				case FieldType.Date:
					return (!field.ReadOnly) ? ViewTypeDateEditCell : ViewTypeTextViewCell;

				case FieldType.Checkbox:
					// The cast to CheckboxField runs only for read-only fields, because of
					// short-circuiting. A read-only checkbox without graphics shows as plain text,
					// and any other checkbox gets a checkbox cell.
					return (field.ReadOnly && !((CheckboxField)field).DisplayGraphics) ? ViewTypeTextViewCell : ViewTypeCheckboxCell;

				case FieldType.LongText:
					return (!field.ReadOnly) ? ViewTypeMultilineEditCell : ViewTypeMultilineView;

				case FieldType.Time:
					return (!field.ReadOnly) ? ViewTypeTimeEditCell : ViewTypeTextViewCell;

				case FieldType.TimeLog:
					return (!field.ReadOnly) ? ViewTypeDateTimeEditCell : ViewTypeTextViewCell;

				case FieldType.Choice:
				case FieldType.Related:
				case FieldType.Flags:
					// Choice, Related and Flags always use the select cell, which hides its
					// navigation mark and ignores taps when read-only.
					return ViewTypeSelectCell;

				case FieldType.Barcode:
					return (!field.ReadOnly) ? ViewTypeBarcodeCell : ViewTypeTextViewCell;

				case FieldType.File:
					return ViewTypeFileCell;

				case FieldType.ImageFile:
					return ViewTypeFileImageCell;

				case FieldType.Signature:
					return ViewTypeSignatureCell;

				default:
					return ViewTypeTextViewCell;
			}
		}

		// View type identifiers (like item view type)
		public const int ViewTypeTextViewCell = 0;
		public const int ViewTypeTextEditCell = 1;
		public const int ViewTypeNumericEditCell = 2;
		public const int ViewTypeCheckboxCell = 3;
		public const int ViewTypeMultilineEditCell = 4;
		public const int ViewTypeDateEditCell = 5;
		public const int ViewTypeTimeEditCell = 6;
		public const int ViewTypeDateTimeEditCell = 7;
		public const int ViewTypeSelectCell = 8;
		public const int ViewTypeBarcodeCell = 9;
		public const int ViewTypeFileCell = 10;
		public const int ViewTypeFileImageCell = 11;
		public const int ViewTypeSignatureCell = 12;
		public const int ViewTypeUrlView = 13;
		public const int ViewTypeMultilineView = 14;

		/// <summary>
		/// Positions 0 to 14 match the ViewType constants. Both FileCell entries share one class
		/// and differ only by the flag, false at 10 and true at 11.
		/// </summary>
		private static Func<ViewGroup, DetailCellBase>[] cellFactories = new Func<ViewGroup, DetailCellBase>[] {
			parent => new TextViewCell(parent),
			parent => new TextEditCell(parent),
			parent => new NumericEditCell(parent),
			parent => new CheckboxCell(parent),
			parent => new MultilineEditCell(parent),
			parent => new DateEditCell(parent),
			parent => new TimeEditCell(parent),
			parent => new DateTimeEditCell(parent),
			parent => new SelectCell(parent),
			parent => new BarcodeCell(parent),
			parent => new FileCell(parent, false),
			parent => new FileCell(parent, true),
			parent => new SignatureCell(parent),
			parent => new UrlViewCell(parent),
			parent => new MultilineViewCell(parent)
		};


		public static DetailCellBase CreateCell(DetailFragment parent, ViewGroup viewGroup, int viewType)
		{
			// A viewType outside 0..14 throws IndexOutOfRangeException. Parent is set after
			// construction, so cell constructors cannot use it.
			var cell = cellFactories[viewType](viewGroup);
			cell.Parent = parent;
			return cell;
		}
	}
}
