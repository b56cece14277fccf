/*
 * Parses CSS-style rgb() and rgba() strings into System.Drawing colors and throws
 * ArgumentException when the text does not match the pattern.
 */
using System;
using System.Drawing;
using System.Text.RegularExpressions;

namespace SelraRen.Helpers
{
	public static class ColorHelper
	{
		public static Color FromRgbaString(string rgba)
		{
			var match = Regex.Match(rgba, @"rgba?\s*\(\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)\s*,\s*([\d\.]+)\s*\)");
			if (!match.Success)
				throw new ArgumentException("Invalid RGBA string format", nameof(rgba));

			int r = int.Parse(match.Groups[1].Value);
			int g = int.Parse(match.Groups[2].Value);
			int b = int.Parse(match.Groups[3].Value);
			double alpha = double.Parse(match.Groups[4].Value, System.Globalization.CultureInfo.InvariantCulture);
			// Alpha from 0 to 1 is scaled to 0–255 and truncated, so 0.5 gives 127; above 1,
			// FromArgb throws.
			int aInt = (int)(alpha * 255);

			return Color.FromArgb(aInt, r, g, b);
		}

		public static Color FromRgbString(string rgb)
		{
			// The b is optional, so "rg(" also matches; channel values above 255 make
			// Color.FromArgb throw.
			var match = Regex.Match(rgb, @"rgb?\s*\(\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)\s*\)");
			if (!match.Success)
				throw new ArgumentException("Invalid RGBA string format", nameof(rgb));

			int r = int.Parse(match.Groups[1].Value);
			int g = int.Parse(match.Groups[2].Value);
			int b = int.Parse(match.Groups[3].Value);

			return Color.FromArgb(255, r, g, b);
		}

	}
}
