/*
 * Appends encoded records to one buffer file held in static state, and empties that file once a
 * day within a configurable reset window. InitFile must run first. It opens the file for
 * appending, places the first window today, or tomorrow if today's window has ended, and may reset
 * the file at once. SendBrec checks the window, then writes one byte record per chunk from the
 * record's buffer enumerator, each with a counter derived from the current file length. EndFile
 * closes the file so InitFile can open one again.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Solvelin.CSL
{
    using Lanralin;

    public sealed class
    TbcBufWriter
    {
        public static readonly int
        HOUR_ADDED = 5;


        /// <summary>
        /// Empties the buffer file once per day at the first check on or after the start of the
        /// reset window, then moves the window ahead to the next day still to come.
        /// </summary>
        public static void
        ChkBufFileReset()
        {
            DateTime minUp = ms_nextMinUpdateTime;
            DateTime maxUp = ms_nextMaxUpdateTime;

            // MinValue means InitFile has not yet set the window.
            if (minUp == DateTime.MinValue)
            {
                throw new NullReferenceException();
            }
            System.Diagnostics.Trace.Assert(ms_bufFS != null);

            DateTime Now = DateTime.Now;

            // Truncating to the hour means a window starting at 05:30 only fires from a check made
            // at 06:00 or later.
            DateTime Now2 = new DateTime(Now.Year, Now.Month, Now.Day, Now.Hour, 0, 0);

            if (minUp <= Now2)
            {

                /// 다음날 초기화 리셋 시간.
                ms_nextMinUpdateTime = minUp.AddDays(1);
                ms_nextMaxUpdateTime = maxUp.AddDays(1);
                // Skips whole days missed while no check ran, so the next window's end is not
                // behind the current hour.
                while (ms_nextMaxUpdateTime < Now2)
                {
                    ms_nextMinUpdateTime = ms_nextMinUpdateTime.AddDays(1);
                    ms_nextMaxUpdateTime = ms_nextMaxUpdateTime.AddDays(1);
                }
                Lanralin.Logger.WriteInfo("Reset dat file. reset houre = [{0},{1}], now it's {2}", ms_nextMinUpdateTime, ms_nextMaxUpdateTime, Now);

                // After truncation, writes land at offset 0, so SendCounter starts again from its
                // value for zero records.
                ms_bufFS.SetLength(0);
            }

        }///////////////////////////////////////////////////////////////////////////////


        private static DateTime ms_nextMinUpdateTime = DateTime.MinValue;
        private static DateTime ms_nextMaxUpdateTime = DateTime.MinValue;
        private static TbcRec ms_pendRec = new TbcRec();



        ///파일핸들.
        static FileStream ms_bufFS;

        public static void
        SendBrec(TbcRec brec)
        {
            // Records that are null or have secCode 0 are dropped without writing anything.
            if (brec == null)
            {
                return;
            }
            if (brec.secCode == 0)
            {
                /// sec code is not set!!
                return;
            }

            System.Diagnostics.Trace.Assert(ms_bufFS != null);
            // Checked before writing, so the first record after the window start goes into the
            // emptied file.
            ChkBufFileReset();

            TbcRec.BufEnumerator en = new TbcRec.BufEnumerator(brec);

            while (en.MoveNext())
            {
                // SendCounter is read again for each chunk, so each one carries the count as it
                // stands after the chunks before it.
                byte[] rec = TbcRecTransmit.ToByteArray(brec.secCode, brec.TimeStamp, (short)brec.TransKind,
                                                        SendCounter, en.Current, en.CurrentSize);

                Write(rec);
            }
        }////////////////////


        public static void
        FlushRecord()
        {
            SendBrec(ms_pendRec);
        }


        public static int
        SendCounter
        {
            get
            {
                // Every record is taken as TbcRec.SizeToWrite plus 4 bytes, so integer division
                // counts whole records and ignores a partial tail. The mask is a uint literal, so
                // the XOR is done in long and the cast keeps the low 32 bits.
                int reclen = TbcRec.SizeToWrite + 4;

                int reccnt = Convert.ToInt32(ms_bufFS.Length / reclen);

                return (int)(reccnt ^ 0xCEACBEEF);
            }
            
        }///////////////////////////////////////////////////////////////////////////////


        #region Internals
        private static void
        Write(byte[] message)
        {
            // Seeks to the end every time, so records are appended wherever the position was left;
            // flushing after each record makes it visible to other readers, which FileShare.Read
            // allows.
            ms_bufFS.Seek(0, SeekOrigin.End);
            ms_bufFS.Write(message, 0, message.Length);
            ms_bufFS.Flush();
        }
        #endregion


        /// <summary>
        /// 출력 파일을 초기화하고 오픈합니다.
        /// </summary>
        public static void
        InitFile(DateTime resetHour,
                 string fileName,
                 bool UseTimezoneDaylight,
                 int deltaHours = 0
        )
        {
            // The window lasts one hour from resetHour.
            InitFile(resetHour, resetHour.AddHours(1), fileName, UseTimezoneDaylight, deltaHours);
        }///////////////////////////////////////////////////////////////////////////////

        public static void
        InitFile(DateTime minResetHour,
                 DateTime maxResetHour,
                 string fileName,
                 bool UseTimezoneDaylight,
                 int deltaHours = 0
        )
        {
            if (String.IsNullOrEmpty(fileName))
            {
                throw new FileNotFoundException("DAT file name is empty!!!");
            }

            // These settings are applied even when the file is already open and the call then
            // returns early.
            TbcRec.ms_CastTime.UseTimezoneDaylight = UseTimezoneDaylight;
            TbcRec.ms_CastTime.DeltaHours = deltaHours;
            if (ms_bufFS != null)
            {
                Lanralin.Logger.WriteError("FBREC INIT (%s,%s) - ALREADY OPEN!", fileName, ms_bufFS.Name);
                return;
            }

            // OpenOrCreate keeps existing content, and other processes may only read the file.
            ms_bufFS = File.Open(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            ms_bufFS.Seek(0, SeekOrigin.End);

            DateTime Now = DateTime.Now;

            // Only the hour and minute are taken from the arguments; the date is today.
            ms_nextMinUpdateTime = new DateTime(Now.Year, Now.Month, Now.Day, minResetHour.Hour,
                  minResetHour.Minute, 0);

            ms_nextMaxUpdateTime = new DateTime(Now.Year, Now.Month, Now.Day, maxResetHour.Hour,
                  maxResetHour.Minute, 0);

            DateTime Now2 = new DateTime(Now.Year, Now.Month, Now.Day, Now.Hour, 0, 0);

            // With a 05:00–06:00 window, starting at 14:00 moves it to tomorrow without a reset,
            // while starting at 05:20 keeps it today and the check below empties the file at once.
            if (ms_nextMaxUpdateTime < Now2)
            {
                ms_nextMinUpdateTime = ms_nextMinUpdateTime.AddDays(1);
                ms_nextMaxUpdateTime = ms_nextMaxUpdateTime.AddDays(1);
            }

            ChkBufFileReset();
        }///////////////////////////////////////////////////////////////////////////////


        public static void
        EndFile()
        {
            if (ms_bufFS == null)
            {
                return;
            }
            ms_bufFS.Close();
            // Clearing the handle lets a later InitFile open the file again instead of logging
            // that it is already open.
            ms_bufFS = null;
        }

    }/// class
}///namespace
