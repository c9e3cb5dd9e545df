using System;
using System.Collections.Generic;

namespace Solvelin.CSL
{
    /// <summary>
    /// One security's update for the TBuf journal: its values are written in records of at most
    /// TbcUtil.MAX_BURSA_REC_VALS values each.
    /// </summary>
    public class TbcRec
    {
        /// <summary>
        /// The time conversion of the records written (TbcBufWriter.InitFile sets it).
        /// </summary>
        public static ConvertTime ms_CastTime = new ConvertTime();

        /// <summary>
        /// A record's bytes after its 4-byte counter: time, security, kind, value count and the
        /// room for the values (a byte and an int each).
        /// </summary>
        public static int SizeToWrite
        {
            get { return 4 + 4 + 2 + 2 + TbcUtil.MAX_BURSA_REC_VALS * 5; }
        }

        public int secCode;
        public DateTime TimeStamp = DateTime.Now;
        public TbcTransKind TransKind;
        /// <summary>
        /// The values, each as packed by BrUtil.dtosv.
        /// </summary>
        public readonly List<KeyValuePair<BrValKind, int>> Values = new List<KeyValuePair<BrValKind, int>>();

        /// <summary>
        /// Walks the values in chunks of one record each; a record without values still gives one
        /// empty chunk.
        /// </summary>
        public class BufEnumerator
        {
            readonly TbcRec m_Rec;
            int m_Next;
            bool m_Started;

            public BufEnumerator(TbcRec rec)
            {
                m_Rec = rec;
            }

            /// <summary>The chunk's values: the kind byte and the int of each.</summary>
            public byte[] Current { get; private set; }
            public int CurrentSize { get; private set; }

            public bool MoveNext()
            {
                if (m_Started && m_Next >= m_Rec.Values.Count)
                    return false;
                m_Started = true;
                CurrentSize = Math.Min(TbcUtil.MAX_BURSA_REC_VALS, m_Rec.Values.Count - m_Next);
                Current = new byte[CurrentSize * 5];
                for (int i = 0; i < CurrentSize; i++)
                {
                    KeyValuePair<BrValKind, int> v = m_Rec.Values[m_Next + i];
                    Current[i * 5] = (byte)v.Key;
                    BitConverter.GetBytes(v.Value).CopyTo(Current, i * 5 + 1);
                }
                m_Next += CurrentSize;
                return true;
            }
        }
    }

    /// <summary>
    /// The bytes of one TBuf journal record: counter, time_t, security, kind, value count and the
    /// values, little-endian, zero-padded to TbcRec.SizeToWrite + 4 bytes.
    /// </summary>
    public static class TbcRecTransmit
    {
        public static byte[] ToByteArray(int secCode, DateTime timeStamp, short transKind, int counter, byte[] values, int count)
        {
            byte[] rec = new byte[TbcRec.SizeToWrite + 4];
            BitConverter.GetBytes(counter).CopyTo(rec, 0);
            BitConverter.GetBytes(TbcRec.ms_CastTime.To_time_t(timeStamp)).CopyTo(rec, 4);
            BitConverter.GetBytes(secCode).CopyTo(rec, 8);
            BitConverter.GetBytes(transKind).CopyTo(rec, 12);
            BitConverter.GetBytes((short)count).CopyTo(rec, 14);
            Array.Copy(values, 0, rec, 16, count * 5);
            return rec;
        }
    }
}
