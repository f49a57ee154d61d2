using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Obsaza.Utility
{
	// Managed [section] key=value file, read with BOM detection and written back as UTF-16LE.
	// Every write goes to disk at once; a value of "" removes the key.
	public class IniFile
	{
		// callers open a new IniFile for each access, so the lock is shared by all instances
		private static readonly object fileLock = new object();
		private string path;

		public IniFile(string path)
		{
			this.path = path;
		}

		public string IniReadValue(string section, string key)
		{
			lock (fileLock)
			{
				List<string> lines = ReadLines();
				int start, end;
				FindSection(lines, section, out start, out end);
				int i = FindKey(lines, start, end, key);
				if (i < 0) { return ""; }
				return lines[i].Substring(lines[i].IndexOf('=') + 1);
			}
		}

		public void IniWriteValue(string section, string key, string value)
		{
			if (value == null) { value = ""; }
			lock (fileLock)
			{
				List<string> lines = ReadLines();
				int start, end;
				FindSection(lines, section, out start, out end);
				int i = FindKey(lines, start, end, key);
				if (i >= 0)
				{
					if (value == "") { lines.RemoveAt(i); }
					else { lines[i] = key + "=" + value; }
				}
				else
				{
					if (value == "") { return; }
					if (start < 0)
					{
						lines.Add("[" + section + "]");
						lines.Add(key + "=" + value);
					}
					else
					{
						// after the last non-empty line of the section
						int at = end;
						while (at > start + 1 && lines[at - 1].Trim() == "") { at--; }
						lines.Insert(at, key + "=" + value);
					}
				}
				WriteLines(lines);
			}
		}

		public List<string> IniGetKeys(string section)
		{
			List<string> keys = new List<string>();
			lock (fileLock)
			{
				List<string> lines = ReadLines();
				int start, end;
				FindSection(lines, section, out start, out end);
				if (start < 0) { return keys; }
				for (int i = start + 1; i < end; i++)
				{
					int eq = lines[i].IndexOf('=');
					if (eq > 0 && eq < lines[i].Length - 1)
					{
						keys.Add(lines[i].Substring(0, eq));
					}
				}
			}
			return keys;
		}

		public void Flush()
		{
			// every IniWriteValue is already on disk
		}

		private List<string> ReadLines()
		{
			List<string> lines = new List<string>();
			if (!File.Exists(path)) { return lines; }
			string text = File.ReadAllText(path); // detects the UTF-16LE / UTF-8 BOM
			foreach (string line in text.Split('\n'))
			{
				lines.Add(line.TrimEnd('\r'));
			}
			if (lines.Count > 0 && lines[lines.Count - 1] == "") { lines.RemoveAt(lines.Count - 1); }
			return lines;
		}

		private void WriteLines(List<string> lines)
		{
			string dir = Path.GetDirectoryName(path);
			if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) { Directory.CreateDirectory(dir); }
			StringBuilder sb = new StringBuilder();
			foreach (string line in lines)
			{
				sb.Append(line).Append("\r\n");
			}
			File.WriteAllText(path, sb.ToString(), Encoding.Unicode);
		}

		// start = index of the "[section]" line (-1 if missing), end = index of the next section header or Count
		private static void FindSection(List<string> lines, string section, out int start, out int end)
		{
			start = -1;
			end = lines.Count;
			for (int i = 0; i < lines.Count; i++)
			{
				string t = lines[i].Trim();
				if (t.StartsWith("[") && t.EndsWith("]"))
				{
					if (start >= 0) { end = i; return; }
					if (t.Substring(1, t.Length - 2) == section) { start = i; }
				}
			}
		}

		private static int FindKey(List<string> lines, int start, int end, string key)
		{
			if (start < 0) { return -1; }
			for (int i = start + 1; i < end; i++)
			{
				int eq = lines[i].IndexOf('=');
				if (eq > 0 && eq == key.Length && string.CompareOrdinal(lines[i], 0, key, 0, eq) == 0)
				{
					return i;
				}
			}
			return -1;
		}
	}
}
