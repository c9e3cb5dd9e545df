/*
 * An Encoding for OEM Hebrew code page 862 that holds no mapping of its own and forwards each
 * count and conversion call to the system encoding for that code page.
 */
using System.Text;

namespace Lanralin
{
	/// <summary>The encoding of the daily .fld and .val files: the OEM Hebrew code page.</summary>
	public class HebEncoding : Encoding
	{
		/// <summary>
		/// Built with each instance; every override below reads it.
		/// </summary>
		readonly Encoding oem = GetEncoding(Hebrew.OemCodePage);

		/// <summary>
		/// Arguments pass unchanged, so range checks and exceptions come from the wrapped encoding.
		/// </summary>
		public override int GetByteCount(char[] chars, int index, int count) { return oem.GetByteCount(chars, index, count); }
		public override int GetBytes(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex) { return oem.GetBytes(chars, charIndex, charCount, bytes, byteIndex); }
		public override int GetCharCount(byte[] bytes, int index, int count) { return oem.GetCharCount(bytes, index, count); }
		public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex) { return oem.GetChars(bytes, byteIndex, byteCount, chars, charIndex); }
		public override int GetMaxByteCount(int charCount) { return oem.GetMaxByteCount(charCount); }
		public override int GetMaxCharCount(int byteCount) { return oem.GetMaxCharCount(byteCount); }
	}
}
