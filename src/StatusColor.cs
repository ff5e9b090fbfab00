/*
 * Pairs a display color with a label for one comparison status, plus shared status name strings.
 */
using System.Drawing;
using System.Xml.Serialization;

namespace MakeDiffs
{
	class StatusColor
	{
		public static string Different = "Different";
		public static string Unique = "Unique";
		public static string Matched = "Matched";

		public Color Color;
		public string Label;
	}
}
