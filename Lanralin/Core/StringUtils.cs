/*
 * Encoding helpers. GetFileEncoding guesses a file's encoding from a byte-order mark in its first
 * bytes. Convert re-encodes a string and returns its bytes as a readable list of numbers.
 */
using System;
using System.Text;
using Lanralin.Utils;
using System.IO;

namespace Lanralin.Core
{
	public static class StringUtils
	{
		static string Convert(string str, Encoding from, Encoding to)
		{
			Byte[] input = from.GetBytes(str);
			Byte[] converted = Encoding.Convert(from, to, input);
			StringBuilder builder = new StringBuilder();
			// Each byte is written in decimal followed by " : ", so "A" converted from UTF-16 to
			// UTF-8 gives "65 : ".
			foreach (Byte b in converted)
				builder.Append(b).Append(" : ");

			return builder.ToString();
		}
		public static String UnicodeToUtf8(this String s)
		{
			return Convert(s, Encoding.Unicode, Encoding.UTF8);
		}

		public static Encoding GetFileEncoding(string srcFile)
		{
			Encoding srcEncoding = Encoding.Default;
			// In a file shorter than five bytes the unread entries stay zero, so no mark matches.
			byte[] iBytes = new byte[5];
			FileStream sr = new FileStream(srcFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			sr.Read(iBytes, 0, 5);
			sr.Close();
			if (iBytes[0] == 0xEF && iBytes[1] == 0xBB && iBytes[2] == 0xBF)
				srcEncoding = Encoding.UTF8;
			else if (iBytes[0] == 0xFF && iBytes[1] == 0xFE)
				srcEncoding = Encoding.Unicode;
			else if (iBytes[0] == 0x00 && iBytes[1] == 0x00 && iBytes[2] == 0xFF && iBytes[3] == 0xFE)
				srcEncoding = Encoding.UTF32;
			else if (iBytes[0] == 0x2B && iBytes[1] == 0x2F && iBytes[2] == 0x76)
				srcEncoding = Encoding.UTF7;
			// Without a recognised mark, Encoding.Default is returned.
			return srcEncoding;
		}
	}
}
