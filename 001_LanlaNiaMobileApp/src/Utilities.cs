/*
 * Holds small shared helpers. RGBColor parses hex color strings and picks black or white as a
 * contrasting color. Utilities builds "file(line)" labels and user-agent strings, shows UTC dates
 * in local time, moves files with optional replacement, and splits multiline text while localising
 * bracketed timestamps.
 */
using System;
using System.Globalization;
using System.IO;

namespace LanlaNia.MobileApp
{
	public struct RGBColor
	{
		/// <summary>
		/// Never assigned, so it keeps the default value with all channels at 0.
		/// </summary>
		public static RGBColor Black;

		public RGBColor(byte r, byte g, byte b)
		{
			R = r;
			G = g;
			B = b;
		}

		/// <summary>
		/// Reads hex digits two per byte after an optional '#', e.g. "#FF8000" gives 255,128,0.
		/// Non-hex characters count as 0; shorter input leaves the later channels at 0, and digits
		/// past the sixth are ignored.
		/// </summary>
		public RGBColor(string color)
		{
			if (color != null)
			{
				int pos = 0;
				if (pos < color.Length && color[pos] == '#') pos++;
				var parsed = new byte[3];
				// Short forms are not expanded: "#F80" gives 248,0,0. A channel is at most
				// 15*16+15 = 255, so the byte cast never overflows.
				for (int i = 0; pos < color.Length && i < 6; pos++, i++)
					parsed[i / 2] = (byte)(parsed[i / 2] * 16 + (
						color[pos] >= '0' && color[pos] <= '9' ? color[pos] - '0' :
						color[pos] >= 'A' && color[pos] <= 'F' ? color[pos] - 'A' + 10 :
						color[pos] >= 'a' && color[pos] <= 'f' ? color[pos] - 'a' + 10 : 0));
				R = parsed[0];
				G = parsed[1];
				B = parsed[2];
			}
			else
			{
				R = 0;
				G = 0;
				B = 0;
			}
		}

		public RGBColor ContrastColor()
		{
			// Black is chosen when weighted luminance exceeds half of 255. For 255,128,0: (76.245
			// + 75.136 + 0) / 255 ≈ 0.594, and 1 - 0.594 = 0.406 is below 0.5, so the result is
			// black.
			byte t = (1 - (0.299 * R + 0.587 * G + 0.114 * B) / 255) < 0.5 ? (byte)0 : (byte)255;
			return new RGBColor(t, t, t);
		}

		public byte R { get; private set; }
		public byte G { get; private set; }
		public byte B { get; private set; }
	}

	public static class Utilities
	{
		static readonly char[] slashes = new[] { '/', '\\' };

		public static string GetFileLine(string fileName, int lineNumber)
		{
			if (fileName != null && lineNumber != 0)
			{
				int rightmostSeparator = fileName.LastIndexOfAny(slashes);
				if (rightmostSeparator > 0)
				{
					fileName = fileName.Substring(rightmostSeparator + 1);
				}
				return string.Format("{0}({1})", fileName, lineNumber);
			}
			else
				return null;
		}

		public static string GetUserAgent(this IApplicationInfo info)
		{
			// Characters outside the accepted token set are dropped, so "My App" becomes "MyApp".
			// A name that is left empty becomes "Custom".
			string name = new string(Array.FindAll(info.AppName.ToCharArray(), IsValidTokenChar));
			if (name.Length == 0)
				name = "Custom";

			return name + ".MobileClient." + info.Platform + "/" + info.ApplicationVersion + " (" + info.DeviceModel + "; " + info.Platform + " " + info.PlatformVersion + ")";
		}

		static bool IsValidTokenChar(char ch)
		{
			switch (ch)
			{
				case '!':
				case '#':
				case '$':
				case '%':
				case '&':
				case '*':
				case '+':
				case '-':
				case '.':
				case '0':
				case '1':
				case '2':
				case '3':
				case '4':
				case '5':
				case '6':
				case '7':
				case '8':
				case '9':
				case '^':
				case '_':
				case '`':
				case '|':
				case '~':
					return true;
				default:
					return ch >= 'A' && ch <= 'Z' || ch >= 'a' && ch <= 'z';
			}
		}

		public static string FormatUtcDate(this DateTime date, bool forceTime = false)
		{
			// The ticks are reinterpreted as UTC whatever the Kind, then converted to local time.
			// Dates that fall today show only the short time ("t"). Other dates show the short
			// date ("d"), or date and time ("g") when forceTime is set.
			date = TimeZoneInfo.ConvertTime(new DateTime(date.Ticks, DateTimeKind.Utc), TimeZoneInfo.Utc, TimeZoneInfo.Local);
			return date.ToString(date.Date == DateTime.Today ? "t" : forceTime ? "g" : "d", CultureInfo.CurrentCulture);
		}

		public static bool FileMove(string path, string moveTo, bool replaceAtDestination)
		{
			// Returns false when the source is missing, or when the destination exists and
			// replacement is not allowed. An existing destination is deleted first, because
			// File.Move(string, string) throws when the target exists.
			if (File.Exists(path))
			{
				if (File.Exists(moveTo))
				{
					if (!replaceAtDestination)
						return false;
					File.Delete(moveTo);
				}
				File.Move(path, moveTo);
				return true;
			}
			return false;
		}

		public static void FormatMultilineText(string value, Action<int, string, bool> segmentHandler)
		{
			if (value == null)
				return;
			// Splitting on '\n' and trimming '\r' handles both LF and CRLF. The handler receives
			// the line index, the text, and whether the line is wrapped in brackets.
			var lines = value.Split('\n');
			for (int t = 0; t < lines.Length; t++)
			{
				value = lines[t].TrimEnd('\r');
				if (value.StartsWith("[") && value.EndsWith("]"))
				{
					DateTime date;
					// A 20-character "...Z" stamp after the bracket is converted from UTC to local
					// time. The text after index 21 is kept. A bracketed line with no matching
					// stamp is passed on unchanged but still flagged true.
					if (value.Length > 20 && DateTime.TryParseExact(value.Substring(1, 20), "yyyy-MM-ddTHH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out date))
					{
						value = "[" + TimeZoneInfo.ConvertTime(date, TimeZoneInfo.Local).ToString("g", CultureInfo.CurrentCulture) + value.Substring(21);
					}
					else if (value.Length > 19 && DateTime.TryParseExact(value.Substring(1, 19), "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
					{
						// A 19-character stamp without Z is reformatted without any time-zone
						// conversion.
						value = "[" + date.ToString("g", CultureInfo.CurrentCulture) + value.Substring(20);
					}
					segmentHandler(t, value, true);
				}
				else
				{
					segmentHandler(t, value, false);
				}
			}
		}
	}
}
