/*
 * A barcode-scanning step passes each non-blank scanned value to its host SimpleTaskActivity, and
 * a Markdig-based renderer turns Markdown text into an Android SpannedString. The renderer owns a
 * SpannableStringBuilder. Markdig walks the parsed syntax tree and hands each node to the first
 * registered object renderer that accepts it. Each object renderer appends text through Append,
 * records the builder length before and after writing its children, and then attaches Android
 * spans over that range with SetStyle. List numbering lives on a stack: list blocks push and pop
 * it, and list items read and advance its top.
 */
using Android.Text;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZXing;
namespace LanlaNia.MobileApp.Droid
{
	/// <summary>
	/// Scanning step that always allows going back; whoever creates it sets the title and subtitle.
	/// </summary>
	class SimpleBarcodeFragment : BarcodeFragment, INavigationStep
	{
		public string Title { get; set; }
		public string Subtitle { get; set; }
		public bool AllowBack => true;
		public NavigationManager NavigationManager { get; set; }
		public SimpleBarcodeFragment()
		{
		}
		protected override ZXing.Mobile.MobileBarcodeScanningOptions GetOptions()
		{
			var options = base.GetOptions();
			// Asks ZXing to wait 1000 ms between results when scanning continuously.
			options.DelayBetweenContinuousScans = 1000;
			return options;
		}

		/// <summary>
		/// Feeds a fixed result, tagged with the fragment's Format, through the same Scanner_Result
		/// path a real scan takes, and reports the simulation as handled.
		/// </summary>
		protected override bool OnSimulatedItem()
		{
			Scanner_Result(new Result("0123456789012", Encoding.ASCII.GetBytes("0123456789012"), new ResultPoint[0], Format));
			return true;
		}

		void INavigationStep.SetResult(int code, object result)
		{
		}

		/// <summary>
		/// Blank or whitespace results stop here without touching the activity. Any other value
		/// goes to the host, which must be a SimpleTaskActivity or the cast throws.
		/// </summary>
		protected override bool OnResult(string result)
		{
			if (string.IsNullOrWhiteSpace(result))
				return false;
			((SimpleTaskActivity)Activity).SetResultValue(result);
			return false;
		}
	}
	/// <summary>
	/// An instance is single-use: the builder keeps growing, so each Render call on the same
	/// instance appends to earlier output. The static Render creates a fresh instance for every
	/// call.
	/// </summary>
	public class SpannableStringMarkupRenderer : Markdig.Renderers.RendererBase
	{
		/// <summary>
		/// Builder length, used as the start and end offsets of spans.
		/// </summary>
		public int Current => builder.Length();
		/// <summary>
		/// Shared pipeline: raw HTML is disabled, and single newlines inside a paragraph become
		/// hard line breaks rather than spaces.
		/// </summary>
		private static readonly Markdig.MarkdownPipeline markdownPipeline = Markdig.MarkdownExtensions.UseSoftlineBreakAsHardlineBreak(Markdig.MarkdownExtensions.DisableHtml(new Markdig.MarkdownPipelineBuilder())).Build();
		public SpannableStringBuilder builder;
		public static SpannedString Render(string markup) => (SpannedString)new SpannableStringMarkupRenderer().Render(Markdig.Markdown.Parse(markup, markdownPipeline));
		// The nest level of the current list
		public int NestLevel = -1;

		// The ordered start of each list, or null if the list is not ordered
		private readonly Stack<int?> ListInfo = new Stack<int?>();

		/// <summary>
		/// Markdig uses the first renderer whose Accept matches. Headings, paragraphs and code
		/// blocks are all leaf blocks, so their renderers must stay ahead of the catch-all
		/// LeafBlockRenderer.
		/// </summary>
		public SpannableStringMarkupRenderer()
		{
			builder = new SpannableStringBuilder();

			ObjectRenderers.Add(new HeadingBlockRenderer());
			ObjectRenderers.Add(new ParagraphBlockRenderer());
			ObjectRenderers.Add(new LineBreakInlineRenderer());
			ObjectRenderers.Add(new BlockQuoteRenderer());
			ObjectRenderers.Add(new ListBlockRenderer());
			ObjectRenderers.Add(new ListItemBlockRenderer());
			ObjectRenderers.Add(new CodeBlockRenderer());
			ObjectRenderers.Add(new AnchorRenderer());
			ObjectRenderers.Add(new BoldItalicRenderer());
			ObjectRenderers.Add(new InlineCodeRenderer());
			ObjectRenderers.Add(new InlineTextRenderer());
			ObjectRenderers.Add(new LeafBlockRenderer());
		}
		/// <summary>
		/// Returns a SpannedString built from everything in the builder so far.
		/// </summary>
		public override object Render(Markdig.Syntax.MarkdownObject markdownObject)
		{
			Write(markdownObject);
			return new SpannedString(builder);
		}

		/// <summary>
		/// ExclusiveExclusive spans do not grow when text is later appended at their end, so a
		/// newline written right after a heading stays unstyled.
		/// </summary>
		public void SetStyle(int start, int end, Java.Lang.Object span)
		{
			// Null is allowed and means no style, which is what GetStyles returns by default.
			if (span != null)
				builder.SetSpan(span, start, end, SpanTypes.ExclusiveExclusive);
		}

		public void SetStyle(int start, int end, IEnumerable<Java.Lang.Object> spans)
		{
			if (spans != null)
				foreach (var style in spans)
					builder.SetSpan(style, start, end, SpanTypes.ExclusiveExclusive);
		}

		public void Append(string text)
		{
			builder.Append(text);
		}
		/// <summary>
		/// Here end is exclusive, as in Android's Append(CharSequence, start, end).
		/// </summary>
		public void Append(string text, int start, int end)
		{
			builder.Append(text, start, end);
		}

		/// <summary>
		/// Adapts Markdig's renderer interface to this renderer type; the casts assume it is only
		/// registered with a SpannableStringMarkupRenderer.
		/// </summary>
		private abstract class ObjectRenderer : Markdig.Renderers.IMarkdownObjectRenderer
		{
			protected abstract bool Accept(SpannableStringMarkupRenderer renderer, Markdig.Syntax.MarkdownObject obj);
			protected abstract void Write(SpannableStringMarkupRenderer renderer, Markdig.Syntax.MarkdownObject obj);

			bool Markdig.Renderers.IMarkdownObjectRenderer.Accept(Markdig.Renderers.RendererBase renderer, Markdig.Syntax.MarkdownObject obj)
			{
				return Accept((SpannableStringMarkupRenderer)renderer, obj);
			}

			void Markdig.Renderers.IMarkdownObjectRenderer.Write(Markdig.Renderers.RendererBase renderer, Markdig.Syntax.MarkdownObject obj)
			{
				Write((SpannableStringMarkupRenderer)renderer, obj);
			}

			/// <summary>
			/// Blocks with parsed inline content render those inlines. Blocks without inlines, such
			/// as code blocks, get their raw source lines instead, each ending in a newline. The
			/// loop is bounded by Count rather than by the length of the Lines array.
			/// </summary>
			protected void WriteLeafBlock(SpannableStringMarkupRenderer renderer, Markdig.Syntax.LeafBlock obj)
			{
				if (obj.Inline != null)
					renderer.WriteChildren(obj.Inline);
				else
					if (obj.Lines.Lines != null)
					for (int i = 0; i < obj.Lines.Count; i++)
					{
						renderer.Append(obj.Lines.Lines[i].ToString());
						renderer.Append("\n");
					}
			}

			/// <summary>
			/// Dispatches on node shape: leaf blocks go to WriteLeafBlock, while container blocks
			/// and container inlines go to the renderer's child walk.
			/// </summary>
			protected void WriteChildren(SpannableStringMarkupRenderer renderer, Markdig.Syntax.MarkdownObject obj)
			{
				if (obj is Markdig.Syntax.LeafBlock leafBlock)
					WriteLeafBlock(renderer, leafBlock);
				if (obj is Markdig.Syntax.ContainerBlock containerBlock)
					renderer.WriteChildren(containerBlock);
				if (obj is Markdig.Syntax.Inlines.ContainerInline containerInline)
					renderer.WriteChildren(containerInline);
			}

			/// <summary>
			/// Adds a newline at half size, which gives a smaller gap between blocks than a full
			/// blank line.
			/// </summary>
			protected void RenderParaBreak(SpannableStringMarkupRenderer renderer)
			{
				var start = renderer.Current;
				renderer.Append("\n");
				var end = renderer.Current;
				renderer.SetStyle(start, end, new Android.Text.Style.RelativeSizeSpan(0.5f));
			}
		}
		/// <summary>
		/// Typed base: accepts nodes of T or any subclass, and by default renders the children and
		/// then covers them with GetStyles.
		/// </summary>
		private abstract class ObjectRenderer<T> : ObjectRenderer where T : Markdig.Syntax.MarkdownObject
		{
			protected override bool Accept(SpannableStringMarkupRenderer renderer, Markdig.Syntax.MarkdownObject obj)
			{
				return obj is T;
			}

			protected override void Write(SpannableStringMarkupRenderer renderer, Markdig.Syntax.MarkdownObject obj)
			{
				Write(renderer, (T)obj);
			}

			protected virtual void Write(SpannableStringMarkupRenderer renderer, T obj)
			{
				var start = renderer.Current;
				WriteChildren(renderer, obj);
				var end = renderer.Current;
				// Empty ranges get no span.
				if (start < end)
					renderer.SetStyle(start, end, GetStyles(obj));
			}

			protected virtual IEnumerable<Java.Lang.Object> GetStyles(T obj) => null;
		}
		private class HeadingBlockRenderer : ObjectRenderer<Markdig.Syntax.HeadingBlock>
		{
			/// <summary>
			/// Level 1 headings are 1.5× size, level 3 is 1.3× and level 6 is 1.0×, all bold.
			/// </summary>
			protected override IEnumerable<Java.Lang.Object> GetStyles(Markdig.Syntax.HeadingBlock obj) => new Java.Lang.Object[]
			{
				new Android.Text.Style.RelativeSizeSpan(1f + (6 - obj.Level) * 0.1f),
				new Android.Text.Style.StyleSpan(Android.Graphics.TypefaceStyle.Bold)
			};
			/// <summary>
			/// The newline is appended after the styled range, so it takes no heading size; the
			/// half-size break follows it.
			/// </summary>
			protected override void Write(SpannableStringMarkupRenderer renderer, Markdig.Syntax.HeadingBlock obj)
			{
				base.Write(renderer, obj);
				renderer.Append("\n");
				RenderParaBreak(renderer);
			}
		}
		private class ParagraphBlockRenderer : ObjectRenderer<Markdig.Syntax.ParagraphBlock>
		{
			protected override void Write(SpannableStringMarkupRenderer renderer, Markdig.Syntax.ParagraphBlock obj)
			{
				WriteChildren(renderer, obj);
				renderer.Append("\n");
				// Only a paragraph followed by a sibling gets the extra break, so the last
				// paragraph of the document, of a quote or of a list item ends with just its
				// newline.
				if (obj.Parent.LastChild != obj)
					RenderParaBreak(renderer);
			}
		}
		private class LineBreakInlineRenderer : ObjectRenderer<Markdig.Syntax.Inlines.LineBreakInline>
		{
			protected override void Write(SpannableStringMarkupRenderer renderer, Markdig.Syntax.Inlines.LineBreakInline obj)
			{
				renderer.Append("\n");
			}
		}
		private class BlockQuoteRenderer : ObjectRenderer<Markdig.Syntax.QuoteBlock>
		{
			/// <summary>
			/// Draws a quote stripe beside the whole quoted range.
			/// </summary>
			protected override IEnumerable<Java.Lang.Object> GetStyles(Markdig.Syntax.QuoteBlock obj) => Enumerable.Repeat(new Android.Text.Style.QuoteSpan(), 1);
			protected override void Write(SpannableStringMarkupRenderer renderer, Markdig.Syntax.QuoteBlock obj)
			{
				base.Write(renderer, obj);
				RenderParaBreak(renderer);
			}
		}
		private class ListBlockRenderer : ObjectRenderer<Markdig.Syntax.ListBlock>
		{
			protected override void Write(SpannableStringMarkupRenderer renderer, Markdig.Syntax.ListBlock obj)
			{
				var start = renderer.Current;
				// Ordered lists push their start number, or 1 when OrderedStart does not parse;
				// bullet lists push null.
				renderer.ListInfo.Push(obj.IsOrdered ? (int.TryParse(obj.OrderedStart, out int s) ? s : 1) : default(int?));
				WriteChildren(renderer, obj);
				// Popping before measuring makes Count the number of enclosing lists. A top-level
				// list gets no margin, a list inside one list gets 32 px, and a list inside two
				// gets 64 px.
				renderer.ListInfo.Pop();
				var end = renderer.Current;
				if (start < end && renderer.ListInfo.Count >= 1)
					renderer.SetStyle(start, end, new Android.Text.Style.LeadingMarginSpanStandard(32 * renderer.ListInfo.Count));
				RenderParaBreak(renderer);
			}
		}
		private class ListItemBlockRenderer : ObjectRenderer<Markdig.Syntax.ListItemBlock>
		{
			protected override void Write(SpannableStringMarkupRenderer renderer, Markdig.Syntax.ListItemBlock obj)
			{
				// Items get a marker only when a list entry is on the stack; its top belongs to
				// the nearest list.
				if (renderer.ListInfo.TryPeek(out int? res))
				{
					if (res.HasValue)
					{
						renderer.Append($"{res}. ");
						// Replaces the top with the next number, so a list starting at 3 labels
						// its items 3., 4., 5.
						renderer.ListInfo.Pop();
						res++;
						renderer.ListInfo.Push(res);
					}
					else
						renderer.Append("• ");
				}
				WriteChildren(renderer, obj);
			}
		}
		/// <summary>
		/// Code blocks have no inlines, so their raw lines are written and then set in monospace.
		/// </summary>
		private class CodeBlockRenderer : ObjectRenderer<Markdig.Syntax.CodeBlock>
		{
			protected override IEnumerable<Java.Lang.Object> GetStyles(Markdig.Syntax.CodeBlock obj) => Enumerable.Repeat(new CustomTypefaceSpan(Android.Graphics.Typeface.Monospace), 1);
		}
		/// <summary>
		/// Link text comes from the children and is made clickable with the link's Url.
		/// </summary>
		private class AnchorRenderer : ObjectRenderer<Markdig.Syntax.Inlines.LinkInline>
		{
			protected override IEnumerable<Java.Lang.Object> GetStyles(Markdig.Syntax.Inlines.LinkInline obj) => new Java.Lang.Object[] { new Android.Text.Style.URLSpan(obj.Url) };
		}
		private class BoldItalicRenderer : ObjectRenderer<Markdig.Syntax.Inlines.EmphasisInline>
		{
			protected override IEnumerable<Java.Lang.Object> GetStyles(Markdig.Syntax.Inlines.EmphasisInline obj)
			{
				var style = Android.Graphics.TypefaceStyle.Normal;
				// One delimiter (*x*) gives italic, two give bold and three give bold italic; any
				// other count yields a normal-style span.
				switch (obj.DelimiterCount)
				{
					case 1:
						style = Android.Graphics.TypefaceStyle.Italic;
						break;
					case 2:
						style = Android.Graphics.TypefaceStyle.Bold;
						break;
					case 3:
						style = Android.Graphics.TypefaceStyle.BoldItalic;
						break;
				}
				return Enumerable.Repeat(new Android.Text.Style.StyleSpan(style), 1);
			}
		}
		private class InlineCodeRenderer : ObjectRenderer<Markdig.Syntax.Inlines.CodeInline>
		{
			protected override IEnumerable<Java.Lang.Object> GetStyles(Markdig.Syntax.Inlines.CodeInline obj) => Enumerable.Repeat(new CustomTypefaceSpan(Android.Graphics.Typeface.Monospace), 1);
		}
		/// <summary>
		/// Fallback for leaf blocks that no earlier renderer claimed, written without styling.
		/// </summary>
		private class LeafBlockRenderer : ObjectRenderer<Markdig.Syntax.LeafBlock>
		{
			protected override void Write(SpannableStringMarkupRenderer renderer, Markdig.Syntax.LeafBlock obj)
			{
				WriteLeafBlock(renderer, obj);
			}
		}
		private class InlineTextRenderer : ObjectRenderer<Markdig.Syntax.Inlines.LiteralInline>
		{
			protected override void Write(SpannableStringMarkupRenderer renderer, Markdig.Syntax.Inlines.LiteralInline obj)
			{
				// StringSlice.End is inclusive while Append's end is exclusive, hence the +1: a
				// slice from 4 to 6 appends characters 4, 5 and 6.
				renderer.Append(obj.Content.Text, obj.Content.Start, obj.Content.End + 1);
			}
		}
	}
}
