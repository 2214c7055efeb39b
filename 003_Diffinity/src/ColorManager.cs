/*
 * The brushes, pens and packed colours every view draws with, built from the app's Settings by
 * UpdateColors (App.ApplySettings calls it before anything is drawn). The per-type arrays are
 * indexed by SequenceEditType, and ThumbColors by ThumbColorType. Packed colours are Bgra32
 * ints (A in the top byte, B in the lowest), the layout the thumbnail and splitter bitmaps use.
 * Brushes and pens are frozen, so each UpdateColors replaces them instead of changing them.
 */
using System;
using System.Windows;
using System.Windows.Media;
using DiffCore;

namespace Diffinity
{
	public static class ColorManager
	{
		const int c_diffTypeCount = (int)SequenceEditType.Locked + 1;

		/// <summary>
		/// Fill per display type; Match is null, so matching lines get neither fill nor borders.
		/// </summary>
		public static readonly SolidColorBrush[] DiffTypeBrushes = new SolidColorBrush[c_diffTypeCount];
		public static readonly Pen[] DiffTypeBorderPens = new Pen[c_diffTypeCount];
		/// <summary>
		/// Packed colour per display type; Match is the text background.
		/// </summary>
		public static readonly int[] DiffTypeColors = new int[c_diffTypeCount];
		public static readonly int[] DiffTypeColorsDarker = new int[c_diffTypeCount];
		public static readonly int[] ThumbColors = new int[(int)ThumbColorType.Indicator + 1];

		public static SolidColorBrush TextBrush;
		public static SolidColorBrush HalfTransparentTextBrush;
		public static SolidColorBrush BackgroundBrush;
		public static SolidColorBrush ChangeCharacterBrush;
		public static SolidColorBrush NonPrintableCharacterBrush;
		public static SolidColorBrush InvalidPathBackgroundBrush;
		public static SolidColorBrush ActiveTextEditorBorderBrush;
		public static SolidColorBrush InactiveTextEditorBorderBrush;
		public static readonly SolidColorBrush TransparentBrush = Brushes.Transparent;

		/// <summary>
		/// The single border marking where lines exist only on the other side.
		/// </summary>
		public static Pen OnlyInLeftPen;
		public static Pen OnlyInRightPen;
		public static Pen SelectedEditBorderPen;

		public static int SelectedEditBorderColor;
		public static int SplitterColor;
		public static int TextBackgroundColor;

		public static readonly TextDecorationCollection StrikeThruTextDecorationCollection = TextDecorations.Strikethrough;

		public static void UpdateColors()
		{
			var s = (Application.Current as App).Settings;

			Color background = s.BackgroundColor;
			Color[] typeColors = new Color[c_diffTypeCount];
			typeColors[(int)SequenceEditType.Processing] = s.EditedLineColor;
			typeColors[(int)SequenceEditType.Match] = background;
			typeColors[(int)SequenceEditType.OnlyInLeft] = s.RemoveLineColor;
			typeColors[(int)SequenceEditType.OnlyInRight] = s.AddLineColor;
			typeColors[(int)SequenceEditType.Changed] = s.ChangeLineColor;
			typeColors[(int)SequenceEditType.Edited] = s.EditedLineColor;
			typeColors[(int)SequenceEditType.Locked] = s.ForcedLineColor;

			for (int i = 0; i < c_diffTypeCount; i++)
			{
				Color darker = Darken(typeColors[i], 0.8f);
				DiffTypeColors[i] = ToInt(typeColors[i]);
				DiffTypeColorsDarker[i] = ToInt(darker);
				if (i == (int)SequenceEditType.Match)
				{
					DiffTypeBrushes[i] = null;
					DiffTypeBorderPens[i] = null;
					continue;
				}
				DiffTypeBrushes[i] = MakeBrush(typeColors[i]);
				DiffTypeBorderPens[i] = MakePen(darker, 1);
			}

			OnlyInLeftPen = MakePen(Darken(s.RemoveLineColor, 0.8f), 2);
			OnlyInRightPen = MakePen(Darken(s.AddLineColor, 0.8f), 2);
			SelectedEditBorderPen = MakePen(s.SelectedEditBorderColor, 2);

			TextBrush = MakeBrush(s.TextColor);
			HalfTransparentTextBrush = MakeBrush(Color.FromArgb((byte)(s.TextColor.A / 2), s.TextColor.R, s.TextColor.G, s.TextColor.B));
			BackgroundBrush = MakeBrush(background);
			ChangeCharacterBrush = MakeBrush(s.ChangeCharacterColor);
			NonPrintableCharacterBrush = MakeBrush(s.WhitespaceCharacterColor);
			InvalidPathBackgroundBrush = MakeBrush(s.InvalidPathBackgroundColor);
			ActiveTextEditorBorderBrush = MakeBrush(s.SelectionColor);
			InactiveTextEditorBorderBrush = MakeBrush(FromInt(BlendIntColors(ToInt(s.WindowTextColor), ToInt(s.WindowBackgroundColor), 0.3)));

			SelectedEditBorderColor = ToInt(s.SelectedEditBorderColor);
			SplitterColor = ToInt(s.SplitterColor);
			TextBackgroundColor = ToInt(background);

			// Diff types are drawn in the thumbnail at ThumbColorStrength times their distance
			// from the background.
			for (int i = 0; i < c_diffTypeCount; i++)
			{
				ThumbColors[i] = BlendIntColors(DiffTypeColors[i], TextBackgroundColor, s.ThumbColorStrength);
			}
			ThumbColors[(int)ThumbColorType.Transparent] = 0;
			ThumbColors[(int)ThumbColorType.Margin] = ToInt(s.WindowBackgroundColor);
			ThumbColors[(int)ThumbColorType.EditHighlight] = ToInt(s.SelectionHighlightColorInThumb);
			ThumbColors[(int)ThumbColorType.Indicator] = ToInt(s.ThumbViewIndicatorColor);
		}

		/// <summary>
		/// Mixes two packed colours channel by channel, b + (a - b) * amount clamped: amount 1 gives
		/// a, 0 gives b, and amounts above 1 push a further from b.
		/// </summary>
		public static int BlendIntColors(int a, int b, double amount)
		{
			int result = 0;
			for (int shift = 0; shift < 32; shift += 8)
			{
				int ca = (a >> shift) & 0xFF;
				int cb = (b >> shift) & 0xFF;
				int c = (int)Math.Round(cb + (ca - cb) * amount);
				result |= Math.Clamp(c, 0, 255) << shift;
			}
			return result;
		}

		static int ToInt(Color c) => (c.A << 24) | (c.R << 16) | (c.G << 8) | c.B;

		static Color FromInt(int c) => Color.FromArgb((byte)(c >> 24), (byte)(c >> 16), (byte)(c >> 8), (byte)c);

		static Color Darken(Color c, float factor) => Color.FromArgb(c.A, (byte)(c.R * factor), (byte)(c.G * factor), (byte)(c.B * factor));

		static SolidColorBrush MakeBrush(Color c)
		{
			var brush = new SolidColorBrush(c);
			brush.Freeze();
			return brush;
		}

		static Pen MakePen(Color c, double thickness)
		{
			var pen = new Pen(MakeBrush(c), thickness);
			pen.Freeze();
			return pen;
		}
	}
}
