// Stand-in for the Aspose.Cells library, built on ClosedXML: the enumerations the callers use.
// Only the members the callers name are guaranteed; the rest follow the OOXML names. Callers cast
// some of these to int or byte and store them, so the explicit values must not change.

namespace Aspose.Cells
{
	/// <summary>Line style of a cell border. The callers cast it to byte and back.</summary>
	public enum CellBorderType
	{
		None = 0,
		Thin,
		Medium,
		Dashed,
		Dotted,
		Thick,
		Double,
		Hair,
		MediumDashed,
		DashDot,
		MediumDashDot,
		DashDotDot,
		MediumDashDotDot,
		SlantedDashDot
	}

	/// <summary>
	/// Fill pattern of a cell. None and Solid come first, because the callers test
	/// "(int)Pattern &gt; 1" and "Pattern &gt;= Solid"; all values stay below 0x80, the bit
	/// the callers use to mark a gradient.
	/// </summary>
	public enum BackgroundType
	{
		None = 0,
		Solid = 1,
		MediumGray,
		DarkGray,
		LightGray,
		Gray125,
		Gray0625,
		DarkHorizontal,
		DarkVertical,
		DarkDown,
		DarkUp,
		DarkGrid,
		DarkTrellis,
		LightHorizontal,
		LightVertical,
		LightDown,
		LightUp,
		LightGrid,
		LightTrellis
	}

	/// <summary>Two-colour gradient direction. Unknown means no gradient; callers OR it with 0x80.</summary>
	public enum GradientStyleType
	{
		Unknown = 0,
		Horizontal,
		Vertical,
		DiagonalUp,
		DiagonalDown,
		FromCorner,
		FromCenter
	}

	/// <summary>
	/// Theme colour slot. The values of the twelve slots are the OOXML theme indexes; StyleColor is
	/// not a slot and is never read back from a file.
	/// </summary>
	public enum ThemeColorType
	{
		Background1 = 0,
		Text1 = 1,
		Background2 = 2,
		Text2 = 3,
		Accent1 = 4,
		Accent2 = 5,
		Accent3 = 6,
		Accent4 = 7,
		Accent5 = 8,
		Accent6 = 9,
		Hyperlink = 10,
		FollowedHyperlink = 11,
		StyleColor = 12
	}

	/// <summary>Horizontal and vertical text alignment.</summary>
	public enum TextAlignmentType
	{
		General,
		Left,
		Center,
		Right,
		Fill,
		Justify,
		CenterAcrossSelection,
		Distributed,
		Top,
		Bottom
	}

	public enum TextDirectionType
	{
		Context,
		LeftToRight,
		RightToLeft
	}

	public enum FontUnderlineType
	{
		None,
		Single,
		Double,
		Accounting,
		DoubleAccounting
	}

	/// <summary>Capitals style of a font; ClosedXML has none, so it is always None.</summary>
	public enum TextCapsType
	{
		None
	}

	public enum TextStrikeType
	{
		None,
		Single
	}

	/// <summary>The sides of a cell border. Horizontal and Vertical are always none for one cell.</summary>
	public enum BorderType
	{
		LeftBorder,
		RightBorder,
		TopBorder,
		BottomBorder,
		DiagonalDown,
		DiagonalUp,
		Horizontal,
		Vertical
	}

	/// <summary>Parts of a display style that a conditional format set (see Style.IsModified).</summary>
	public enum StyleModifyFlag
	{
		LeftBorder,
		RightBorder,
		TopBorder,
		BottomBorder,
		Pattern,
		ForegroundColor,
		BackgroundColor,
		FontColor
	}

	public enum VisibilityType
	{
		Visible,
		Hidden,
		VeryHidden
	}

	/// <summary>Only .xlsx is read, whatever the format says.</summary>
	public enum LoadFormat
	{
		Auto
	}

	/// <summary>Only .xlsx is written, whatever the format says.</summary>
	public enum SaveFormat
	{
		Auto
	}

	/// <summary>Accepted and ignored: a workbook is always held in memory by ClosedXML.</summary>
	public enum MemorySetting
	{
		Normal,
		MemoryPreference
	}

	/// <summary>Accepted and ignored: the whole workbook is always loaded.</summary>
	public enum LoadDataFilterOptions
	{
		All
	}
}
