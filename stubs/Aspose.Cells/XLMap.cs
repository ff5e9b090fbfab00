// Stand-in for the Aspose.Cells library, built on ClosedXML: the mapping between ClosedXML styles
// and the detached Style copies.
//
// Fills: OOXML writes a fill as a pattern with a foreground colour (fgColor, the colour a solid
// fill shows) and a background colour (bgColor). ClosedXML calls the colour of a solid fill its
// BackgroundColor, and for the other patterns calls fgColor PatternColor and bgColor
// BackgroundColor. Style.ForegroundColor is always fgColor, so for a solid fill it is ClosedXML's
// BackgroundColor and Style.BackgroundColor is ClosedXML's PatternColor. A fill with no pattern
// reads with no colours.
//
// Writing: a style is applied by comparing it with the cell's current style and writing only the
// parts that differ, so applying a cell's own style changes nothing, and parts the Style does not
// model (a font's scheme, shadow...) stay as they are.

using System;
using System.Drawing;
using ClosedXML.Excel;
using Aspose.Cells.Drawing;

namespace Aspose.Cells
{
	internal static class XLMap
	{
		// Paired tables: the entry at an index of one table matches the entry at that index of the other.
		private static readonly XLThemeColor[] XLThemes =
		{
			XLThemeColor.Background1, XLThemeColor.Text1, XLThemeColor.Background2, XLThemeColor.Text2,
			XLThemeColor.Accent1, XLThemeColor.Accent2, XLThemeColor.Accent3, XLThemeColor.Accent4,
			XLThemeColor.Accent5, XLThemeColor.Accent6, XLThemeColor.Hyperlink, XLThemeColor.FollowedHyperlink
		};

		private static readonly ThemeColorType[] Themes =
		{
			ThemeColorType.Background1, ThemeColorType.Text1, ThemeColorType.Background2, ThemeColorType.Text2,
			ThemeColorType.Accent1, ThemeColorType.Accent2, ThemeColorType.Accent3, ThemeColorType.Accent4,
			ThemeColorType.Accent5, ThemeColorType.Accent6, ThemeColorType.Hyperlink, ThemeColorType.FollowedHyperlink
		};

		private static readonly XLFillPatternValues[] XLPatterns =
		{
			XLFillPatternValues.None, XLFillPatternValues.Solid, XLFillPatternValues.MediumGray,
			XLFillPatternValues.DarkGray, XLFillPatternValues.LightGray, XLFillPatternValues.Gray125,
			XLFillPatternValues.Gray0625, XLFillPatternValues.DarkHorizontal, XLFillPatternValues.DarkVertical,
			XLFillPatternValues.DarkDown, XLFillPatternValues.DarkUp, XLFillPatternValues.DarkGrid,
			XLFillPatternValues.DarkTrellis, XLFillPatternValues.LightHorizontal, XLFillPatternValues.LightVertical,
			XLFillPatternValues.LightDown, XLFillPatternValues.LightUp, XLFillPatternValues.LightGrid,
			XLFillPatternValues.LightTrellis
		};

		private static readonly BackgroundType[] Patterns =
		{
			BackgroundType.None, BackgroundType.Solid, BackgroundType.MediumGray,
			BackgroundType.DarkGray, BackgroundType.LightGray, BackgroundType.Gray125,
			BackgroundType.Gray0625, BackgroundType.DarkHorizontal, BackgroundType.DarkVertical,
			BackgroundType.DarkDown, BackgroundType.DarkUp, BackgroundType.DarkGrid,
			BackgroundType.DarkTrellis, BackgroundType.LightHorizontal, BackgroundType.LightVertical,
			BackgroundType.LightDown, BackgroundType.LightUp, BackgroundType.LightGrid,
			BackgroundType.LightTrellis
		};

		private static readonly XLBorderStyleValues[] XLLines =
		{
			XLBorderStyleValues.None, XLBorderStyleValues.Thin, XLBorderStyleValues.Medium,
			XLBorderStyleValues.Dashed, XLBorderStyleValues.Dotted, XLBorderStyleValues.Thick,
			XLBorderStyleValues.Double, XLBorderStyleValues.Hair, XLBorderStyleValues.MediumDashed,
			XLBorderStyleValues.DashDot, XLBorderStyleValues.MediumDashDot, XLBorderStyleValues.DashDotDot,
			XLBorderStyleValues.MediumDashDotDot, XLBorderStyleValues.SlantDashDot
		};

		private static readonly CellBorderType[] Lines =
		{
			CellBorderType.None, CellBorderType.Thin, CellBorderType.Medium,
			CellBorderType.Dashed, CellBorderType.Dotted, CellBorderType.Thick,
			CellBorderType.Double, CellBorderType.Hair, CellBorderType.MediumDashed,
			CellBorderType.DashDot, CellBorderType.MediumDashDot, CellBorderType.DashDotDot,
			CellBorderType.MediumDashDotDot, CellBorderType.SlantedDashDot
		};

		private static readonly XLAlignmentHorizontalValues[] XLHorizontals =
		{
			XLAlignmentHorizontalValues.General, XLAlignmentHorizontalValues.Left, XLAlignmentHorizontalValues.Center,
			XLAlignmentHorizontalValues.Right, XLAlignmentHorizontalValues.Fill, XLAlignmentHorizontalValues.Justify,
			XLAlignmentHorizontalValues.CenterContinuous, XLAlignmentHorizontalValues.Distributed
		};

		private static readonly TextAlignmentType[] Horizontals =
		{
			TextAlignmentType.General, TextAlignmentType.Left, TextAlignmentType.Center,
			TextAlignmentType.Right, TextAlignmentType.Fill, TextAlignmentType.Justify,
			TextAlignmentType.CenterAcrossSelection, TextAlignmentType.Distributed
		};

		private static readonly XLAlignmentVerticalValues[] XLVerticals =
		{
			XLAlignmentVerticalValues.Top, XLAlignmentVerticalValues.Center, XLAlignmentVerticalValues.Bottom,
			XLAlignmentVerticalValues.Justify, XLAlignmentVerticalValues.Distributed
		};

		private static readonly TextAlignmentType[] Verticals =
		{
			TextAlignmentType.Top, TextAlignmentType.Center, TextAlignmentType.Bottom,
			TextAlignmentType.Justify, TextAlignmentType.Distributed
		};

		private static readonly XLAlignmentReadingOrderValues[] XLDirections =
		{
			XLAlignmentReadingOrderValues.ContextDependent, XLAlignmentReadingOrderValues.LeftToRight,
			XLAlignmentReadingOrderValues.RightToLeft
		};

		private static readonly TextDirectionType[] Directions =
		{
			TextDirectionType.Context, TextDirectionType.LeftToRight, TextDirectionType.RightToLeft
		};

		private static readonly XLFontUnderlineValues[] XLUnderlines =
		{
			XLFontUnderlineValues.None, XLFontUnderlineValues.Single, XLFontUnderlineValues.Double,
			XLFontUnderlineValues.SingleAccounting, XLFontUnderlineValues.DoubleAccounting
		};

		private static readonly FontUnderlineType[] Underlines =
		{
			FontUnderlineType.None, FontUnderlineType.Single, FontUnderlineType.Double,
			FontUnderlineType.Accounting, FontUnderlineType.DoubleAccounting
		};

		private static readonly BorderType[] Sides =
		{
			BorderType.LeftBorder, BorderType.RightBorder, BorderType.TopBorder, BorderType.BottomBorder
		};

		private static TTo Map<TFrom, TTo>(TFrom value, TFrom[] from, TTo[] to, TTo fallback)
		{
			int index = Array.IndexOf(from, value);
			return index >= 0 ? to[index] : fallback;
		}

		internal static XLThemeColor ToXL(ThemeColorType type)
		{
			return Map(type, Themes, XLThemes, XLThemeColor.Text1);
		}

		/// <summary>A colour without a name, so == compares by value; Color.Empty for "no colour".</summary>
		internal static Color Plain(Color color)
		{
			int argb = color.ToArgb();
			return argb == 0 ? Color.Empty : Color.FromArgb(argb);
		}

		private static void ReadColor(XLColor xl, out Color color, out ThemeColor theme)
		{
			color = Color.Empty;
			theme = null;
			if (xl == null || !xl.HasValue)
			{
				return;
			}
			switch (xl.ColorType)
			{
				case XLColorType.Theme:
					theme = new ThemeColor(Map(xl.ThemeColor, XLThemes, Themes, ThemeColorType.Text1), xl.ThemeTint);
					break;
				case XLColorType.Indexed:
					// 64 and 65 are the system's foreground and background: "no colour" here.
					if (xl.Indexed != 64 && xl.Indexed != 65)
					{
						try
						{
							color = Plain(xl.Color);
						}
						catch (Exception)
						{
							// An index outside the palette reads as no colour.
						}
					}
					break;
				default:
					color = Plain(xl.Color);
					break;
			}
		}

		private static XLColor ToXLColor(Color color, ThemeColor theme)
		{
			if (theme != null && theme.ColorType != ThemeColorType.StyleColor)
			{
				return XLColor.FromTheme(ToXL(theme.ColorType), theme.Tint);
			}
			int argb = color.ToArgb();
			return argb == 0 ? XLColor.FromIndex(64) : XLColor.FromArgb(argb);
		}

		private static bool SameColor(Color color1, ThemeColor theme1, Color color2, ThemeColor theme2)
		{
			if (theme1 != null || theme2 != null)
			{
				return theme1 != null && theme2 != null && theme1.ColorType == theme2.ColorType && theme1.Tint == theme2.Tint;
			}
			return color1.ToArgb() == color2.ToArgb();
		}

		private static bool SameColor(Border border1, Border border2)
		{
			Color color1, color2;
			ThemeColor theme1, theme2;
			border1.GetColor(out color1, out theme1);
			border2.GetColor(out color2, out theme2);
			return SameColor(color1, theme1, color2, theme2);
		}

		private static bool SameBorder(Border border1, Border border2)
		{
			return border1.LineStyle == border2.LineStyle && (border1.LineStyle == CellBorderType.None || SameColor(border1, border2));
		}

		internal static Style ReadStyle(IXLStyle xl, Workbook workbook)
		{
			Style style = new Style(workbook);
			IXLAlignment alignment = xl.Alignment;
			style.HorizontalAlignment = Map(alignment.Horizontal, XLHorizontals, Horizontals, TextAlignmentType.General);
			style.VerticalAlignment = Map(alignment.Vertical, XLVerticals, Verticals, TextAlignmentType.Bottom);
			style.IndentLevel = alignment.Indent;
			style.RotationAngle = alignment.TextRotation;
			style.IsTextWrapped = alignment.WrapText;
			style.ShrinkToFit = alignment.ShrinkToFit;
			style.IsJustifyDistributed = alignment.JustifyLastLine;
			style.TextDirection = Map(alignment.ReadingOrder, XLDirections, Directions, TextDirectionType.Context);
			style.Custom = xl.NumberFormat.Format ?? string.Empty;
			style.Number = xl.NumberFormat.NumberFormatId;
			style.IsLocked = xl.Protection.Locked;
			style.IsFormulaHidden = xl.Protection.Hidden;

			IXLFont xlFont = xl.Font;
			Font font = style.Font;
			font.Name = xlFont.FontName;
			font.DoubleSize = xlFont.FontSize;
			font.IsBold = xlFont.Bold;
			font.IsItalic = xlFont.Italic;
			font.Underline = Map(xlFont.Underline, XLUnderlines, Underlines, FontUnderlineType.None);
			font.IsStrikeout = xlFont.Strikethrough;
			font.IsSubscript = xlFont.VerticalAlignment == XLFontVerticalTextAlignmentValues.Subscript;
			font.IsSuperscript = xlFont.VerticalAlignment == XLFontVerticalTextAlignmentValues.Superscript;
			font.Charset = (int)xlFont.FontCharSet;
			Color color;
			ThemeColor theme;
			ReadColor(xlFont.FontColor, out color, out theme);
			font.SetColor(color, theme);

			IXLFill fill = xl.Fill;
			style.Pattern = Map(fill.PatternType, XLPatterns, Patterns, BackgroundType.None);
			if (style.Pattern != BackgroundType.None)
			{
				bool solid = fill.PatternType == XLFillPatternValues.Solid;
				Color foreground, background;
				ThemeColor foregroundTheme, backgroundTheme;
				ReadColor(solid ? fill.BackgroundColor : fill.PatternColor, out foreground, out foregroundTheme);
				ReadColor(solid ? fill.PatternColor : fill.BackgroundColor, out background, out backgroundTheme);
				style.SetFill(foreground, foregroundTheme, background, backgroundTheme);
			}

			IXLBorder xlBorder = xl.Border;
			ReadBorder(style.Borders[BorderType.LeftBorder], xlBorder.LeftBorder, xlBorder.LeftBorderColor);
			ReadBorder(style.Borders[BorderType.RightBorder], xlBorder.RightBorder, xlBorder.RightBorderColor);
			ReadBorder(style.Borders[BorderType.TopBorder], xlBorder.TopBorder, xlBorder.TopBorderColor);
			ReadBorder(style.Borders[BorderType.BottomBorder], xlBorder.BottomBorder, xlBorder.BottomBorderColor);
			// ClosedXML holds one diagonal line with a flag for each direction.
			ReadBorder(style.Borders[BorderType.DiagonalDown], xlBorder.DiagonalDown ? xlBorder.DiagonalBorder : XLBorderStyleValues.None, xlBorder.DiagonalBorderColor);
			ReadBorder(style.Borders[BorderType.DiagonalUp], xlBorder.DiagonalUp ? xlBorder.DiagonalBorder : XLBorderStyleValues.None, xlBorder.DiagonalBorderColor);
			return style;
		}

		private static void ReadBorder(Border border, XLBorderStyleValues line, XLColor xlColor)
		{
			border.LineStyle = Map(line, XLLines, Lines, CellBorderType.None);
			Color color = Color.Empty;
			ThemeColor theme = null;
			if (border.LineStyle != CellBorderType.None)
			{
				ReadColor(xlColor, out color, out theme);
			}
			border.SetColor(color, theme);
		}

		/// <summary>Applies the style to the cell: all of it when flag is null, else the flagged parts.</summary>
		internal static void WriteStyle(Cell cell, Style style, StyleFlag flag)
		{
			IXLCell xlCell = cell.Xl;
			IXLStyle xl = xlCell.Style;
			Style current = ReadStyle(xl, cell.Worksheet.Workbook);
			bool all = flag == null;
			if (all)
			{
				WriteAlignment(xl.Alignment, current, style);
				if (style.Custom != current.Custom || style.Number != current.Number)
				{
					if (style.Custom.Length > 0)
					{
						xl.NumberFormat.Format = style.Custom;
					}
					else
					{
						xl.NumberFormat.NumberFormatId = style.Number;
					}
				}
				if (style.IsLocked != current.IsLocked)
				{
					xl.Protection.Locked = style.IsLocked;
				}
				if (style.IsFormulaHidden != current.IsFormulaHidden)
				{
					xl.Protection.Hidden = style.IsFormulaHidden;
				}
				WriteFont(xl.Font, current.Font, style.Font);
				WriteFill(xl.Fill, current, style);
			}
			if (all || flag.FontColor)
			{
				Color color, currentColor;
				ThemeColor theme, currentTheme;
				style.Font.GetColor(out color, out theme);
				current.Font.GetColor(out currentColor, out currentTheme);
				if (!SameColor(color, theme, currentColor, currentTheme))
				{
					xl.Font.FontColor = ToXLColor(color, theme);
				}
			}
			if (all || flag.Borders)
			{
				WriteBorders(xl.Border, current, style);
			}
		}

		private static void WriteAlignment(IXLAlignment xl, Style current, Style style)
		{
			if (style.HorizontalAlignment != current.HorizontalAlignment)
			{
				xl.Horizontal = Map(style.HorizontalAlignment, Horizontals, XLHorizontals, XLAlignmentHorizontalValues.General);
			}
			if (style.VerticalAlignment != current.VerticalAlignment)
			{
				xl.Vertical = Map(style.VerticalAlignment, Verticals, XLVerticals, XLAlignmentVerticalValues.Bottom);
			}
			if (style.IndentLevel != current.IndentLevel)
			{
				xl.Indent = style.IndentLevel;
			}
			if (style.RotationAngle != current.RotationAngle)
			{
				xl.TextRotation = style.RotationAngle;
			}
			if (style.IsTextWrapped != current.IsTextWrapped)
			{
				xl.WrapText = style.IsTextWrapped;
			}
			if (style.ShrinkToFit != current.ShrinkToFit)
			{
				xl.ShrinkToFit = style.ShrinkToFit;
			}
			if (style.IsJustifyDistributed != current.IsJustifyDistributed)
			{
				xl.JustifyLastLine = style.IsJustifyDistributed;
			}
			if (style.TextDirection != current.TextDirection)
			{
				xl.ReadingOrder = Map(style.TextDirection, Directions, XLDirections, XLAlignmentReadingOrderValues.ContextDependent);
			}
		}

		// The font colour is written by WriteStyle, since a flag can ask for it alone.
		private static void WriteFont(IXLFont xl, Font current, Font font)
		{
			if (font.Name != current.Name)
			{
				xl.FontName = font.Name;
			}
			if (font.DoubleSize != current.DoubleSize)
			{
				xl.FontSize = font.DoubleSize;
			}
			if (font.IsBold != current.IsBold)
			{
				xl.Bold = font.IsBold;
			}
			if (font.IsItalic != current.IsItalic)
			{
				xl.Italic = font.IsItalic;
			}
			if (font.Underline != current.Underline)
			{
				xl.Underline = Map(font.Underline, Underlines, XLUnderlines, XLFontUnderlineValues.None);
			}
			if (font.IsStrikeout != current.IsStrikeout)
			{
				xl.Strikethrough = font.IsStrikeout;
			}
			if (font.IsSubscript != current.IsSubscript || font.IsSuperscript != current.IsSuperscript)
			{
				xl.VerticalAlignment = font.IsSuperscript ? XLFontVerticalTextAlignmentValues.Superscript
					: font.IsSubscript ? XLFontVerticalTextAlignmentValues.Subscript : XLFontVerticalTextAlignmentValues.Baseline;
			}
			if (font.Charset != current.Charset)
			{
				xl.FontCharSet = (XLFontCharSet)font.Charset;
			}
		}

		// ClosedXML cannot hold a gradient fill, so a gradient is written as a solid fill in its first
		// colour (the foreground colour). ClosedXML's setters are used in an order that keeps its
		// own pattern adjustments out: the pattern goes first, except for "none", which goes last.
		private static void WriteFill(IXLFill xl, Style current, Style style)
		{
			Color foreground, background, currentForeground, currentBackground;
			ThemeColor foregroundTheme, backgroundTheme, currentForegroundTheme, currentBackgroundTheme;
			style.GetFill(out foreground, out foregroundTheme, out background, out backgroundTheme);
			current.GetFill(out currentForeground, out currentForegroundTheme, out currentBackground, out currentBackgroundTheme);
			// A gradient is written as a solid fill here: color2 goes into the solid fill's second
			// colour, while the gradient style and variant are not written, and a style read back
			// has IsGradient false. This differs from Aspose.Cells, which keeps a two-colour
			// gradient fill.
			BackgroundType pattern = style.IsGradient ? BackgroundType.Solid : style.Pattern;
			if (pattern == current.Pattern && (pattern == BackgroundType.None
				|| (SameColor(foreground, foregroundTheme, currentForeground, currentForegroundTheme)
				&& SameColor(background, backgroundTheme, currentBackground, currentBackgroundTheme))))
			{
				return;
			}
			XLColor xlForeground = ToXLColor(foreground, foregroundTheme);
			XLColor xlBackground = ToXLColor(background, backgroundTheme);
			if (pattern == BackgroundType.None)
			{
				xl.PatternColor = XLColor.FromIndex(64);
				xl.BackgroundColor = XLColor.FromIndex(64);
				xl.PatternType = XLFillPatternValues.None;
			}
			else if (pattern == BackgroundType.Solid)
			{
				xl.PatternType = XLFillPatternValues.Solid;
				xl.BackgroundColor = xlForeground;
				xl.PatternColor = xlBackground;
			}
			else
			{
				xl.PatternType = Map(pattern, Patterns, XLPatterns, XLFillPatternValues.None);
				xl.PatternColor = xlForeground;
				xl.BackgroundColor = xlBackground;
			}
		}

		private static void WriteBorders(IXLBorder xl, Style current, Style style)
		{
			foreach (BorderType side in Sides)
			{
				Border border = style.Borders[side];
				if (SameBorder(border, current.Borders[side]))
				{
					continue;
				}
				WriteSide(xl, side, border);
			}

			Border down = style.Borders[BorderType.DiagonalDown];
			Border up = style.Borders[BorderType.DiagonalUp];
			if (!SameBorder(down, current.Borders[BorderType.DiagonalDown]) || !SameBorder(up, current.Borders[BorderType.DiagonalUp]))
			{
				Border line = down.LineStyle != CellBorderType.None ? down : up;
				xl.DiagonalDown = down.LineStyle != CellBorderType.None;
				xl.DiagonalUp = up.LineStyle != CellBorderType.None;
				xl.DiagonalBorder = Map(line.LineStyle, Lines, XLLines, XLBorderStyleValues.None);
				if (line.LineStyle != CellBorderType.None)
				{
					xl.DiagonalBorderColor = BorderColor(line);
				}
			}
		}

		// A side with no line keeps whatever colour ClosedXML has for it.
		private static void WriteSide(IXLBorder xl, BorderType side, Border border)
		{
			XLBorderStyleValues line = Map(border.LineStyle, Lines, XLLines, XLBorderStyleValues.None);
			bool hasLine = line != XLBorderStyleValues.None;
			switch (side)
			{
				case BorderType.LeftBorder:
					xl.LeftBorder = line;
					if (hasLine)
					{
						xl.LeftBorderColor = BorderColor(border);
					}
					break;
				case BorderType.RightBorder:
					xl.RightBorder = line;
					if (hasLine)
					{
						xl.RightBorderColor = BorderColor(border);
					}
					break;
				case BorderType.TopBorder:
					xl.TopBorder = line;
					if (hasLine)
					{
						xl.TopBorderColor = BorderColor(border);
					}
					break;
				default:
					xl.BottomBorder = line;
					if (hasLine)
					{
						xl.BottomBorderColor = BorderColor(border);
					}
					break;
			}
		}

		private static XLColor BorderColor(Border border)
		{
			Color color;
			ThemeColor theme;
			border.GetColor(out color, out theme);
			return ToXLColor(color, theme);
		}
	}
}
