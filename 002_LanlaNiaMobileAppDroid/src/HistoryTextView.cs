/*
 * Shows formatted multiline history text as a non-focusable text view.
 */
using Android.Content;
using Android.Graphics;
using Android.Text;
using Android.Text.Style;
using Android.Views;
using Android.Widget;

using AndroidX.AppCompat.Widget;

namespace LanlaNia.MobileApp.Droid
{
    public class HistoryTextView : AppCompatTextView, View.IOnClickListener
    {
        public HistoryTextView(Context context)
            : base(context)
        {
            Focusable = false;
        }

        public void SetText(bool pre, string value)
        {
            // Segments from FormatMultilineText are joined with CRLF before every segment but the
            // first. Header segments use the Caption text appearance and the rest use Small.
            var result = new SpannableStringBuilder();
            Utilities.FormatMultilineText(value, (index, segment, header) =>
            {
                if (index != 0)
                    result.Append("\r\n");
                OSUtilities.Append(result, segment, new TextAppearanceSpan(Context, header ? Resource.Style.TextAppearance_AppCompat_Caption : Resource.Style.TextAppearance_AppCompat_Small));
            });
            SetText(new SpannableString(result), BufferType.Spannable);
        }

        public void OnClick(View v)
        {
        }
    }
}
