// Stand-in for the Aspose.Cells library, built on ClosedXML: a cell style as a detached copy (read
// from and written to ClosedXML by XLMap), its font and borders, and the theme colour.
//
// Colours: every colour is built with Color.FromArgb (never a named colour) and Color.Empty means
// "no colour", so callers can compare with == and ToArgb(). A colour slot holds either a direct
// colour or a ThemeColor; setting one drops the other. A themed slot's Color is the theme's colour
// for that slot in this workbook, without the tint.

using System;
using System.Collections.Generic;
using System.Drawing;
using Aspose.Cells.Drawing;

namespace Aspose.Cells.Drawing
{
	/// <summary>A theme colour slot with a tint between -1 (darker) and 1 (lighter).</summary>
	public class ThemeColor
	{
		public ThemeColor(ThemeColorType type, double tint)
		{
			ColorType = type;
			Tint = tint;
		}

		public ThemeColorType ColorType { get; private set; }

		public double Tint { get; private set; }
	}
}

namespace Aspose.Cells
{
	public class Style
	{
		private readonly Dictionary<BorderType, Border> borders;
		private readonly HashSet<StyleModifyFlag> modified = new HashSet<StyleModifyFlag>();
		private Color foregroundColor = Color.Empty;
		private ThemeColor foregroundTheme;
		private Color backgroundColor = Color.Empty;
		private ThemeColor backgroundTheme;
		private GradientStyleType gradientStyle;
		private int gradientVariant;

		internal Style(Workbook workbook)
		{
			Workbook = workbook;
			Font = new Font(workbook);
			borders = new Dictionary<BorderType, Border>();
			foreach (BorderType type in Enum.GetValues(typeof(BorderType)))
			{
				borders.Add(type, new Border(workbook));
			}
			Borders = new BorderCollection(borders);
		}

		internal Workbook Workbook { get; private set; }

		public TextAlignmentType HorizontalAlignment { get; internal set; }

		public TextAlignmentType VerticalAlignment { get; internal set; }

		public int IndentLevel { get; internal set; }

		public int RotationAngle { get; internal set; }

		public bool IsTextWrapped { get; internal set; }

		public bool ShrinkToFit { get; internal set; }

		public bool IsJustifyDistributed { get; internal set; }

		public TextDirectionType TextDirection { get; internal set; }

		/// <summary>The custom number format, or empty when the format is a built-in one.</summary>
		public string Custom { get; internal set; }

		/// <summary>The custom number format as the user's culture would show it; the same as Custom.</summary>
		public string CultureCustom
		{
			get { return Custom; }
		}

		/// <summary>The built-in number format id (-1 for a custom format).</summary>
		public int Number { get; internal set; }

		public bool IsLocked { get; internal set; }

		public bool IsFormulaHidden { get; internal set; }

		/// <summary>Named cell styles are not read from ClosedXML: always null.</summary>
		public string Name
		{
			get { return null; }
		}

		/// <summary>Named cell styles are not read from ClosedXML: always null.</summary>
		public Style ParentStyle
		{
			get { return null; }
		}

		public Font Font { get; private set; }

		public BorderCollection Borders { get; private set; }

		public BackgroundType Pattern { get; set; }

		/// <summary>
		/// True for a two-colour gradient fill. ClosedXML reads gradient fills as no fill, so this is
		/// true only after SetTwoColorGradient; SetStyle then writes a solid fill in the first colour.
		/// </summary>
		public bool IsGradient { get; set; }

		/// <summary>The fill colour a solid pattern shows (OOXML fgColor); Color.Empty when there is none.</summary>
		public Color ForegroundColor
		{
			get { return foregroundTheme != null ? Workbook.ResolveTheme(foregroundTheme) : foregroundColor; }
			set
			{
				foregroundColor = XLMap.Plain(value);
				foregroundTheme = null;
			}
		}

		public int ForegroundArgbColor
		{
			get { return ForegroundColor.ToArgb(); }
		}

		/// <summary>The foreground colour's theme slot, or null when it is a direct colour.</summary>
		public ThemeColor ForegroundThemeColor
		{
			get { return foregroundTheme; }
			set
			{
				foregroundColor = value == null ? ForegroundColor : Color.Empty;
				foregroundTheme = value;
			}
		}

		/// <summary>The pattern's second colour (OOXML bgColor); Color.Empty when there is none.</summary>
		public Color BackgroundColor
		{
			get { return backgroundTheme != null ? Workbook.ResolveTheme(backgroundTheme) : backgroundColor; }
			set
			{
				backgroundColor = XLMap.Plain(value);
				backgroundTheme = null;
			}
		}

		public ThemeColor BackgroundThemeColor
		{
			get { return backgroundTheme; }
			set
			{
				backgroundColor = value == null ? BackgroundColor : Color.Empty;
				backgroundTheme = value;
			}
		}

		/// <summary>The gradient's two colours are the foreground and background colours.</summary>
		public void GetTwoColorGradient(out Color color1, out Color color2, out GradientStyleType gradientStyleType, out int variant)
		{
			color1 = IsGradient ? ForegroundColor : Color.Empty;
			color2 = IsGradient ? BackgroundColor : Color.Empty;
			gradientStyleType = IsGradient ? gradientStyle : GradientStyleType.Unknown;
			variant = IsGradient ? gradientVariant : 0;
		}

		public void SetTwoColorGradient(Color color1, Color color2, GradientStyleType gradientStyleType, int variant)
		{
			IsGradient = true;
			ForegroundColor = color1;
			BackgroundColor = color2;
			gradientStyle = gradientStyleType;
			gradientVariant = variant;
		}

		public void SetBorder(BorderType borderType, CellBorderType lineStyle, Color color)
		{
			Border border = borders[borderType];
			border.LineStyle = lineStyle;
			border.Color = color;
		}

		/// <summary>
		/// Whether a conditional format set that part. Only a style from Cell.GetDisplayStyle can
		/// answer true.
		/// </summary>
		public bool IsModified(StyleModifyFlag flag)
		{
			return modified.Contains(flag);
		}

		internal void MarkModified(StyleModifyFlag flag)
		{
			modified.Add(flag);
		}

		// The two fill colour slots as stored, for XLMap.
		internal void GetFill(out Color foreground, out ThemeColor foregroundThemeColor, out Color background, out ThemeColor backgroundThemeColor)
		{
			foreground = foregroundColor;
			foregroundThemeColor = foregroundTheme;
			background = backgroundColor;
			backgroundThemeColor = backgroundTheme;
		}

		internal void SetFill(Color foreground, ThemeColor foregroundThemeColor, Color background, ThemeColor backgroundThemeColor)
		{
			foregroundColor = foreground;
			foregroundTheme = foregroundThemeColor;
			backgroundColor = background;
			backgroundTheme = backgroundThemeColor;
		}
	}

	/// <summary>Parts of a style that SetStyle and ApplyStyle apply when given a flag.</summary>
	public class StyleFlag
	{
		/// <summary>The left, right, top, bottom and diagonal borders.</summary>
		public bool Borders { get; set; }

		public bool FontColor { get; set; }
	}

	/// <summary>The colour of a font or a border side: a direct colour or a theme colour.</summary>
	public abstract class ColorSlot
	{
		private readonly Workbook workbook;
		private Color color = Color.Empty;
		private ThemeColor theme;

		internal ColorSlot(Workbook workbook)
		{
			this.workbook = workbook;
		}

		/// <summary>Setting a colour makes it a direct colour and drops any theme colour.</summary>
		public Color Color
		{
			get { return theme != null ? workbook.ResolveTheme(theme) : color; }
			set
			{
				color = XLMap.Plain(value);
				theme = null;
			}
		}

		public int ArgbColor
		{
			get { return Color.ToArgb(); }
		}

		/// <summary>Null for a direct colour; setting one makes the colour themed, null keeps the colour as it shows.</summary>
		public ThemeColor ThemeColor
		{
			get { return theme; }
			set
			{
				color = value == null ? Color : Color.Empty;
				theme = value;
			}
		}

		internal void GetColor(out Color direct, out ThemeColor themeColor)
		{
			direct = color;
			themeColor = theme;
		}

		internal void SetColor(Color direct, ThemeColor themeColor)
		{
			color = direct;
			theme = themeColor;
		}
	}

	public class Font : ColorSlot
	{
		internal Font(Workbook workbook) : base(workbook)
		{
		}

		public string Name { get; internal set; }

		/// <summary>The size in points, rounded to a whole number; DoubleSize is exact.</summary>
		public int Size
		{
			get { return (int)Math.Round(DoubleSize, MidpointRounding.AwayFromZero); }
		}

		public double DoubleSize { get; internal set; }

		public bool IsBold { get; internal set; }

		public bool IsItalic { get; internal set; }

		public FontUnderlineType Underline { get; internal set; }

		public bool IsStrikeout { get; internal set; }

		public TextStrikeType StrikeType
		{
			get { return IsStrikeout ? TextStrikeType.Single : TextStrikeType.None; }
		}

		public bool IsSubscript { get; internal set; }

		public bool IsSuperscript { get; internal set; }

		/// <summary>Not held by ClosedXML: always 0.</summary>
		public int ScriptOffset
		{
			get { return 0; }
		}

		/// <summary>Not held by ClosedXML: always None.</summary>
		public TextCapsType CapsType
		{
			get { return TextCapsType.None; }
		}

		public int Charset { get; internal set; }

		/// <summary>Not held by ClosedXML: always false.</summary>
		public bool IsNormalizeHeights
		{
			get { return false; }
		}
	}

	/// <summary>One side of a cell's border. A side with no line has no colour.</summary>
	public class Border : ColorSlot
	{
		internal Border(Workbook workbook) : base(workbook)
		{
		}

		public CellBorderType LineStyle { get; set; }
	}

	/// <summary>The eight border entries of a style, live: changing one changes the style.</summary>
	public class BorderCollection
	{
		private readonly Dictionary<BorderType, Border> borders;

		internal BorderCollection(Dictionary<BorderType, Border> borders)
		{
			this.borders = borders;
		}

		public Border this[BorderType borderType]
		{
			get { return borders[borderType]; }
		}

		/// <summary>The colour of the diagonal line (down, else up).</summary>
		public Color DiagonalColor
		{
			get { return Diagonal.Color; }
		}

		/// <summary>The line style of the diagonal line (down, else up).</summary>
		public CellBorderType DiagonalStyle
		{
			get { return Diagonal.LineStyle; }
		}

		private Border Diagonal
		{
			get
			{
				Border down = borders[BorderType.DiagonalDown];
				return down.LineStyle != CellBorderType.None ? down : borders[BorderType.DiagonalUp];
			}
		}
	}
}
