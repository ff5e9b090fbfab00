// Stand-in for the Aspose.Cells library, built on ClosedXML: workbook, worksheets, load and save
// options, the library's exception and its licence check.

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization;
using Aspose.Cells.Drawing;
using ClosedXML.Excel;

namespace Aspose.Cells
{
	/// <summary>
	/// An .xlsx workbook held by ClosedXML. The whole file is read at construction, so the caller
	/// may close or overwrite the source stream's file before Save.
	/// </summary>
	public class Workbook : IDisposable
	{
		private MemoryStream source;
		private readonly WorksheetCollection worksheets;

		public Workbook(Stream stream, LoadOptions loadOptions)
		{
			try
			{
				// ClosedXML keeps the stream it loaded from and copies it again on save, so it gets a
				// private copy instead of the caller's file stream.
				source = new MemoryStream();
				stream.CopyTo(source);
				source.Position = 0;
				Xl = new XLWorkbook(source);
			}
			catch (Exception e)
			{
				source.Dispose();
				throw new CellsException("The workbook could not be read as an .xlsx file: " + e.Message, e);
			}
			worksheets = new WorksheetCollection(this);
			Settings = new WorkbookSettings();
		}

		internal XLWorkbook Xl { get; private set; }

		public WorksheetCollection Worksheets
		{
			get { return worksheets; }
		}

		public WorkbookSettings Settings { get; private set; }

		/// <summary>A new copy of the style a never-formatted cell has.</summary>
		public Style DefaultStyle
		{
			get { return XLMap.ReadStyle(Xl.Style, this); }
		}

		/// <summary>
		/// Writes the workbook as .xlsx to the path; the options change nothing. ClosedXML saves into
		/// a new stream that it then keeps as its source (saved to a file, it would keep the file,
		/// which the callers move away before a second save).
		/// </summary>
		public void Save(string fileName, OoxmlSaveOptions saveOptions)
		{
			try
			{
				MemoryStream saved = new MemoryStream();
				Xl.SaveAs(saved);
				File.WriteAllBytes(fileName, saved.ToArray());
				source.Dispose();
				source = saved;
			}
			catch (Exception e)
			{
				throw new CellsException("The workbook could not be saved to '" + fileName + "': " + e.Message, e);
			}
		}

		public void Dispose()
		{
			if (Xl != null)
			{
				Xl.Dispose();
				Xl = null;
			}
			if (source != null)
			{
				source.Dispose();
				source = null;
			}
		}

		/// <summary>The colour a theme slot has in this workbook's theme, without the tint.</summary>
		internal Color ResolveTheme(ThemeColor themeColor)
		{
			if (themeColor.ColorType == ThemeColorType.StyleColor)
			{
				return Color.Empty;
			}
			try
			{
				XLColor color = Xl.Theme.ResolveThemeColor(XLMap.ToXL(themeColor.ColorType));
				return color.ColorType == XLColorType.Color ? Color.FromArgb(color.Color.ToArgb()) : Color.Empty;
			}
			catch (Exception)
			{
				return Color.Empty;
			}
		}
	}

	public class WorkbookSettings
	{
		/// <summary>
		/// Kept as set; each cell keeps its own borders in ClosedXML, so a border change touches no
		/// other cell either way.
		/// </summary>
		public bool UpdateAdjacentCellsBorder { get; set; }
	}

	public class WorksheetCollection
	{
		private readonly Workbook workbook;
		private readonly Dictionary<IXLWorksheet, Worksheet> wrappers = new Dictionary<IXLWorksheet, Worksheet>();

		internal WorksheetCollection(Workbook workbook)
		{
			this.workbook = workbook;
		}

		/// <summary>The sheet with that name (case-insensitive), or null.</summary>
		public Worksheet this[string name]
		{
			get
			{
				IXLWorksheet sheet;
				return workbook.Xl.TryGetWorksheet(name, out sheet) ? Wrap(sheet) : null;
			}
		}

		public Worksheet Add(string name)
		{
			return Wrap(workbook.Xl.AddWorksheet(name));
		}

		public void RemoveAt(string name)
		{
			IXLWorksheet sheet;
			if (!workbook.Xl.TryGetWorksheet(name, out sheet))
			{
				throw new CellsException("There is no sheet named '" + name + "'.");
			}
			wrappers.Remove(sheet);
			sheet.Delete();
		}

		private Worksheet Wrap(IXLWorksheet sheet)
		{
			Worksheet wrapper;
			if (!wrappers.TryGetValue(sheet, out wrapper))
			{
				wrapper = new Worksheet(workbook, sheet);
				wrappers.Add(sheet, wrapper);
			}
			return wrapper;
		}
	}

	public class Worksheet
	{
		internal Worksheet(Workbook workbook, IXLWorksheet sheet)
		{
			Workbook = workbook;
			Xl = sheet;
			Cells = new Cells(this);
		}

		internal IXLWorksheet Xl { get; private set; }

		public Workbook Workbook { get; private set; }

		public Cells Cells { get; private set; }

		/// <summary>Setting false hides a visible sheet; a very hidden sheet stays very hidden.</summary>
		public bool IsVisible
		{
			get { return Xl.Visibility == XLWorksheetVisibility.Visible; }
			set
			{
				if (value)
				{
					Xl.Visibility = XLWorksheetVisibility.Visible;
				}
				else if (Xl.Visibility == XLWorksheetVisibility.Visible)
				{
					Xl.Visibility = XLWorksheetVisibility.Hidden;
				}
			}
		}

		public VisibilityType VisibilityType
		{
			get
			{
				switch (Xl.Visibility)
				{
					case XLWorksheetVisibility.Hidden:
						return VisibilityType.Hidden;
					case XLWorksheetVisibility.VeryHidden:
						return VisibilityType.VeryHidden;
					default:
						return VisibilityType.Visible;
				}
			}
			set
			{
				switch (value)
				{
					case VisibilityType.Hidden:
						Xl.Visibility = XLWorksheetVisibility.Hidden;
						break;
					case VisibilityType.VeryHidden:
						Xl.Visibility = XLWorksheetVisibility.VeryHidden;
						break;
					default:
						Xl.Visibility = XLWorksheetVisibility.Visible;
						break;
				}
			}
		}
	}

	public class LoadOptions
	{
		public LoadOptions(LoadFormat loadFormat)
		{
		}

		public MemorySetting MemorySetting { get; set; }

		public LoadFilter LoadFilter { get; set; }
	}

	public class LoadFilter
	{
		public LoadFilter(LoadDataFilterOptions options)
		{
		}
	}

	public class OoxmlSaveOptions
	{
		public OoxmlSaveOptions(SaveFormat saveFormat)
		{
		}

		/// <summary>Accepted and ignored: the zip writer switches to Zip64 by itself when needed.</summary>
		public bool EnableZip64 { get; set; }
	}

	/// <summary>Thrown for files that cannot be read or written, bad cell names, and the licence.</summary>
	[Serializable]
	public class CellsException : Exception
	{
		public CellsException(string message) : base(message)
		{
		}

		public CellsException(string message, Exception innerException) : base(message, innerException)
		{
		}

		protected CellsException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}

	/// <summary>The licence check. No licence is accepted: SetLicense always throws.</summary>
	public class License
	{
		public void SetLicense(string licenseName)
		{
			throw new CellsException("The licence file '" + licenseName + "' could not be validated; no licence is accepted here.");
		}
	}
}
