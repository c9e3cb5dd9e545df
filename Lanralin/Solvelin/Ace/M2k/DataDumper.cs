/*
 * Serializes a two-level table (row key, then field key, then value) to a binary stream and
 * rebuilds it from one. SaveToStream writes an Int32 row count. Then, for each row, it writes the
 * row key and an Int32 cell count, and for each cell the cell key followed by WriteObject's
 * one-character tag and value. ReadFromStream reads the same sequence back in the same order
 * through ReadObject. The file wrappers log any exception and return false, and a failed read
 * leaves Data null.
 */
using Lanralin;
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Globalization;

namespace Solvelin.Ace.M2k
{
	public class DataDumper
	{
		private Dictionary<string, Dictionary<string, object>> m_Data;

		/// <summary>
		/// Tags written before each value; WriteObject and ReadObject must use the same set, or
		/// files written earlier stop reading back.
		/// </summary>
		private const char null_type = 'Z';
		private const char datetime_type = 'T';
		private const char double_type = 'D';
		private const char int32_type = 'I';
		private const char string_type = 'S';
		private const char unknown_type = 'U';

		public DataDumper(Dictionary<string, Dictionary<string, object>> data)
		{
			m_Data = data;
		}

		public Dictionary<string, Dictionary<string, object>> Data
		{
			get { return m_Data; }
		}

		/// <summary>
		/// Creates or overwrites fname; an exception thrown part way through SaveToStream is logged
		/// and returned as false, and the stream is flushed and closed in either case.
		/// </summary>
		public bool SaveToFile(string fname)
		{
			Stream s = null;

			try
			{
				s = File.Create(fname);
				SaveToStream(s);
			}
			catch (Exception ex)
			{
				AceLogger.WriteException(ex);
				return false;
			}
			finally
			{
				if (s != null)
				{
					s.Flush();
					s.Close();
				}
			}
			return true;
		}

		public void SaveToStream(Stream s)
		{
			var bw = new BinaryWriter(s, Encoding.UTF8);

			int count = m_Data.Keys.Count;
			bw.Write(count);
			foreach (string itemid in m_Data.Keys)
			{
				bw.Write(itemid);// symbol
				Dictionary<string, object> cellobjects = m_Data[itemid];
				bw.Write(cellobjects.Keys.Count);
				foreach (string fid in cellobjects.Keys)
				{
					bw.Write(fid); // field symbol
					object v = cellobjects[fid];
					WriteObject(bw, v);
				}
			}
		}

		/// <summary>
		/// A missing file, truncated data, unknown tag or duplicate key all end here: the exception
		/// is logged, Data becomes null and false is returned.
		/// </summary>
		public bool ReadFromFile(string fname)
		{
			Stream s = null;
			try
			{
				s = File.OpenRead(fname);
			    ReadFromStream(s);
            }
			catch (Exception ex)
			{
				AceLogger.WriteException(ex);
				m_Data = null;
				return false;
			}
			finally
			{
				if (s != null)
				{
					s.Close();
				}
			}
			return true;
		}

		public void ReadFromStream(Stream s)
		{
			m_Data = new Dictionary<string, Dictionary<string, object>>();
			var br = new BinaryReader(s, Encoding.UTF8);
			int rowscount = br.ReadInt32();
			for (int r = 0; r < rowscount; ++r)
			{
				string itemid = br.ReadString();
				// An empty row or field key is treated as a corrupt stream and aborts the read;
				// through ReadFromFile this leaves Data null.
				if (string.IsNullOrEmpty(itemid))
				{
					throw new AceException("Invalid dump format");
				}
				var cellobjects = new Dictionary<string, object>();
				int cellscount = br.ReadInt32();
				for (int f = 0; f < cellscount; ++f)
				{
					string fid = br.ReadString();
					if (string.IsNullOrEmpty(fid))
					{
						throw new AceException("Invalid dictionary in dump file");
					}
					object v = ReadObject(br);
					cellobjects.Add(fid, v);
				}
				m_Data.Add(itemid, cellobjects);
			}
		}

		/// <summary>
		/// Checks go by runtime type, so only DateTime, double, int and string get their own tags;
		/// a long 5, for example, is written as 'U', then "System.Int64", then "5".
		/// </summary>
		private void WriteObject(BinaryWriter bw, object o)
		{
			if (o == null)
			{
				bw.Write(null_type);
				return;
			}

			// DateTime is stored as round-trip text and parsed back with DateTime.Parse, which also
			// reads older files written in the current culture's format under that same culture.
			if (o is DateTime)
			{
				bw.Write(datetime_type);
				bw.Write(((DateTime)o).ToString("o", CultureInfo.InvariantCulture));
				return;
			}

			if (o is double)
			{
				bw.Write(double_type);
				bw.Write((double)o);
				return;
			}

			if (o is int)
			{
				bw.Write(int32_type);
				bw.Write((int)o);
				return;
			}

			if (o is string)
			{
				bw.Write(string_type);
				bw.Write((string)o);
				return;
			}

			bw.Write(unknown_type);
			bw.Write(o.GetType().ToString());
			bw.Write(o.ToString());
		}

		/// <summary>
		/// Reads a tag and then exactly the value that tag implies; any other tag throws, since the
		/// remaining bytes cannot be located.
		/// </summary>
		private object ReadObject(BinaryReader br)
		{
			char type = br.ReadChar();
			switch (type)
			{
				case null_type:
					return null;

				case double_type:
					return br.ReadDouble();

				case datetime_type:
					string s = br.ReadString();
					// RoundtripKind keeps the Kind carried by the "o" text, so a UTC value written
					// with a trailing Z comes back as UTC.
					return DateTime.Parse(s, CultureInfo.CurrentCulture, DateTimeStyles.RoundtripKind);

				case int32_type:
					return br.ReadInt32();

				case string_type:
					return br.ReadString();

				case unknown_type:
					string ts = br.ReadString(); // type
					// If the stored type name does not resolve, t is null and Convert.ChangeType
					// throws, failing the whole read.
					Type t = Type.GetType(ts);
					string sv = br.ReadString();
					Logger.WriteInfo("ReadObject unknown type {0} value = {1}", ts, sv);
					return Convert.ChangeType(sv, t);

				default:
					throw new AceException("Type not defined: " + type);
			}
		}
	}
}
