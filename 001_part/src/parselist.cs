/*
 * Parses the text of an FTP LIST reply into FileStruct records. GetList splits it into lines,
 * chooses Unix or Windows style once from the first recognizable line, and passes each line to the
 * matching record parser. Both parsers peel fields off the front of the line with
 * _cutSubstringFromStringWithTrim and keep the rest as the name, so names may contain spaces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

internal class ParseList
{
	public enum FileListStyle
	{
		UnixStyle,
		WindowsStyle,
		Unknown
	}

	public struct FileStruct
	{
		public string Flags;
		public string Owner;
		public string Group;
		/// <summary>
		/// 0x10 marks a directory, 0 a file.
		/// </summary>
		public int Attributes;
		public DateTime CreateTime;
		public long Size;
		public string Name;
	}

	public static FileStruct[] GetList(string datastring)
	{
		List<FileStruct> myListArray = new List<FileStruct>();
		// Lines are split on '\n' only; a trailing '\r' is removed by the Trim in each record
		// parser.
		string[] dataRecords = datastring.Split('\n');
		FileListStyle _directoryListStyle = GuessFileListStyle(dataRecords);
		foreach (string s in dataRecords)
		{
			// If the style is Unknown, no line is parsed and the result is an empty array.
			if (_directoryListStyle != FileListStyle.Unknown && s != "")
			{
				FileStruct f = new FileStruct();
				// "." and ".." entries, and the "total" line of a Unix listing, are dropped.
				f.Name = "..";

				switch (_directoryListStyle)
				{
					case FileListStyle.UnixStyle:
						if (!s.StartsWith("total "))
						{
							f = ParseFileStructFromUnixStyleRecord(s);
						}
						break;
					case FileListStyle.WindowsStyle:
						f = ParseFileStructFromWindowsStyleRecord(s);
						break;
				}

				if(f.Name != "." && f.Name != "..")
				{
					myListArray.Add(f);
				}
			}
		}
		return myListArray.ToArray();
	}

	/// <summary>
	/// Expects "MM-dd-yy  hh:mmtt  &lt;DIR&gt;|size  name"; the name is the whole rest of the line.
	/// </summary>
	private static FileStruct ParseFileStructFromWindowsStyleRecord(string Record)
	{
		FileStruct f = new FileStruct();
		string processstr = Record.Trim();

		// The date and time have fixed widths, as in "01-15-16  10:30AM  <DIR>  docs": date
		// "01-15-16", time "10:30AM", directory flag, name "docs".
		string dateStr = processstr.Substring(0, 8);
		processstr = processstr.Substring(8, processstr.Length - 8).Trim();
		string timeStr = processstr.Substring(0, 7);
		processstr = processstr.Substring(7, processstr.Length - 7).Trim();

		// DateTime.Parse uses the current culture to read the month/day order.
		f.CreateTime = DateTime.Parse(dateStr + " " + timeStr);

		if (processstr.Substring(0, 5) == "<DIR>")
		{
			f.Attributes = 0x10;
			processstr = processstr.Substring(5, processstr.Length - 5).Trim();
		}
		else
		{
			f.Size = long.Parse(_cutSubstringFromStringWithTrim(ref processstr, ' ', 0));
			f.Attributes = 0;
		}

		f.Name = processstr;

		return f;
	}

	public static FileListStyle GuessFileListStyle(string[] recordList)
	{
		foreach (string s in recordList)
		{
			// Each pattern has as many characters as the substring it is tested on, so the whole
			// prefix must match; lines before the first match are ignored.
			if (s.Length > 10
			 && Regex.IsMatch(s.Substring(0, 10), "(-|d)(-|r)(-|w)(-|x)(-|r)(-|w)(-|x)(-|r)(-|w)(-|x)"))
			{
				return FileListStyle.UnixStyle;
			}
			else if (s.Length > 8
			 && Regex.IsMatch(s.Substring(0, 8), "[0-9][0-9]-[0-9][0-9]-[0-9][0-9]"))
			{
				return FileListStyle.WindowsStyle;
			}
		}
		return FileListStyle.Unknown;
	}

	private static FileStruct ParseFileStructFromUnixStyleRecord(string Record)
	{
		// Assuming record style as
		// dr-xr-xr-x   1 owner    group               0 Nov 25  2002 bussys
		FileStruct f = new FileStruct();
		string processstr = Record.Trim();

		// Only the first character of Flags is used later, to detect directories.
		f.Flags = processstr.Substring(0, 9);

		// Skips the ten-character permission block and the character after it, then the link count
		// is cut off next.
		processstr = processstr.Substring(11).Trim();
		_cutSubstringFromStringWithTrim(ref processstr, ' ', 0); //skip one part

		f.Owner = _cutSubstringFromStringWithTrim(ref processstr, ' ', 0);
		f.Group = _cutSubstringFromStringWithTrim(ref processstr, ' ', 0);

		if(f.Flags[0] == 'd')
		{
			// For a directory the size field is read and discarded, and Size stays 0.
			_cutSubstringFromStringWithTrim(ref processstr, ' ', 0);
			f.Size = 0;
			f.Attributes = 0x10;
		}
		else
		{

			f.Size = long.Parse(_cutSubstringFromStringWithTrim(ref processstr, ' ', 0));
			f.Attributes = 0;
		}
		// Searching for a space from index 8 takes the date field, e.g. "Nov 25  2002" or
		// "Dec  3 19:48" (this year), as one piece; the rest is the name.
		f.CreateTime = DateTime.ParseExact(_cutSubstringFromStringWithTrim(ref processstr, ' ', 8),
			new string[] { "MMM d HH:mm", "MMM d yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces);
		f.Name = processstr;

		return f;
	}

	private static string _cutSubstringFromStringWithTrim(ref string s, char c, int startIndex)
	{
		// If c is absent, pos1 is -1 and Substring throws, which FTPlist's general catch reports
		// as a list error; the result excludes the separator and the remainder is trimmed.
		int pos1 = s.IndexOf(c, startIndex);
		string retString = s.Substring(0, pos1);
		s = s.Substring(pos1).Trim();
		return retString;
	}
}
