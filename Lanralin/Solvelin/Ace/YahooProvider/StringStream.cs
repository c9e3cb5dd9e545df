/*
 * Exposes a string as a read-only, seekable Stream so stream-based code can consume it. Each
 * character is one stream position: Length counts characters, ReadByte returns the character code,
 * and Read narrows each code to a byte. Seek clamps the position into the string, while the
 * Position setter stores any value unchecked. Writing and resizing throw AceException.
 */
using System;
using System.IO;
using Lanralin;

namespace Solvelin.Ace.YahooProvider
{
    /// <summary>
    /// Utility stream that captures uses a string internally, so you can use stream functions to bave access
    /// to a string, too.
    /// </summary>
    public class StringStream : Stream
    {
        /// <summary>
        /// Source string; its characters are the stream's contents.
        /// </summary>
        private string m_s;
        /// <summary>
        /// Index of the next character to read, starting at 0.
        /// </summary>
        private int m_Position;

        public StringStream(string s)
        {
            m_s = s;
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override bool CanSeek
        {
            get { return true; }
        }

        public override long Length
        {
            get { return m_s.Length; }
        }

        public override long Position
        {
            get
            {
                return m_Position;
            }
            set
            {
                m_Position = (int)value;
            }
        }

        public override void Flush()
        {
        }

        public override int ReadByte()
        {
            // Past the last character, reports end of stream with -1, as Stream readers expect.
            if (m_Position > Length - 1)
            {
                return -1;
            }

            // Returns the full character code, not narrowed to a byte here, then advances.
            return m_s[m_Position++];
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            switch (origin)
            {
                case SeekOrigin.Begin:
                    // Keeps the result between 0 and the last index, so Seek never lands past the
                    // end; e.g. length 5, Seek(10, Begin) gives 4, and an empty string gives 0.
                    m_Position = (int)Math.Min(Math.Max(offset, 0), Math.Max(Length - 1, 0));
                    return m_Position;

                case SeekOrigin.End:
                    // The offset counts from the last character, so Seek(0, End) lands on index
                    // Length-1 rather than after it.
                    m_Position = (int)Math.Min(Math.Max(Length - 1 + offset, 0), Math.Max(Length - 1, 0));
                    return m_Position;

                case SeekOrigin.Current:
                    m_Position = (int)Math.Min(Math.Max(Position + offset, 0), Math.Max(Length - 1, 0));
                    return m_Position;

                default:
                    throw new AceException("Unexpected value for parameter origin");
            }
        }

        /// <summary>
        /// Copies characters from the current position into buffer from offset until count bytes
        /// are written or the string runs out, returning how many were copied (0 at end).
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int nbRead = 0;
            while (m_Position < m_s.Length)
            {
                // The byte cast keeps only the low 8 bits, so characters above 255 lose their high
                // byte.
                buffer[offset + nbRead++] = (byte)ReadByte();

                if (nbRead == count)
                {
                    return count;
                }
            }
            return nbRead;
        }

        public override void SetLength(long value) 
        {
            throw new AceException("Cannot set the length of a string stream");
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new AceException("This class does not support writing");
        }
    }
}
