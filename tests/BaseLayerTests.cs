using System;
using System.Diagnostics;
using System.IO;
using Lanralin;
using Solvelin.CSL;
using Xunit;

namespace Tests
{
    static class TempDir
    {
        public static string Make()
        {
            string dir = Path.Combine(Path.GetTempPath(), "acetest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public class LoggerTests
    {
        [Fact]
        public void FileGetsOnlyTheLevelsOfFileVerbosity()
        {
            string dir = TempDir.Make();
            Logger.FileVerbosity = SourceLevels.Warning;
            Logger.Init(Logger.RenameType.EveryDay, dir, "app", false);
            try
            {
                Logger.WriteInfo("info line");
                Logger.WriteWarning("warning {0}", 7);
                Logger.WriteError("error with {braces}");
            }
            finally
            {
                Logger.CloseLogFile();
                Logger.FileVerbosity = SourceLevels.Information;
            }
            Assert.Equal(Path.Combine(dir, "app_" + DateTime.Now.ToString("yyyyMMdd") + ".log"), Logger.LogFileName);
            string text = File.ReadAllText(Logger.LogFileName);
            Assert.DoesNotContain("info line", text);
            Assert.Contains("[W] warning 7", text);
            Assert.Contains("[E] error with {braces}", text);
        }

        [Fact]
        public void BeforeFileNameMovesTheEarlierRunsFileAside()
        {
            string dir = TempDir.Make();
            string log = Path.Combine(dir, "out.log");
            File.WriteAllText(log, "earlier run\n");
            Logger.Init(Logger.RenameType.BeforeFileName, dir, "out", false);
            try
            {
                Logger.WriteInfo("this run");
            }
            finally
            {
                Logger.CloseLogFile();
            }
            Assert.Equal(log, Logger.LogFileName);
            Assert.DoesNotContain("earlier run", File.ReadAllText(log));
            Assert.Equal(2, Directory.GetFiles(dir, "out*.log").Length);
        }
    }

    public class DateTimeParserTests
    {
        [Theory]
        [InlineData("31/12/2023", 2023, 12, 31, 0, 0)]
        [InlineData("5.3.24", 2024, 3, 5, 0, 0)]
        [InlineData("31-12-2023 14:05:00", 2023, 12, 31, 14, 5)]
        [InlineData("14:05 31.12.23", 2023, 12, 31, 14, 5)]
        public void ParsesTheListedFormats(string s, int y, int mo, int d, int h, int mi)
        {
            DateTime dt;
            Assert.True(DateTimeParser.TryParseExact(s, out dt));
            Assert.Equal(new DateTime(y, mo, d, h, mi, 0), dt);
        }

        [Fact]
        public void TwoDigitYearsFallIn1970To2069()
        {
            Assert.Equal(2069, DateTimeParser.ToDateTime("05/03/69").Year);
            Assert.Equal(1970, DateTimeParser.ToDateTime("05/03/70").Year);
        }

        [Fact]
        public void ToDateTimeGivesMinValueForWhatItCannotRead()
        {
            Assert.Equal(DateTime.MinValue, DateTimeParser.ToDateTime("2023-31-12"));
            Assert.Equal(DateTime.MinValue, DateTimeParser.ToDateTime(5));
            Assert.Equal(new DateTime(2000, 1, 1), DateTimeParser.ToDateTime(new DateTime(2000, 1, 1).ToOADate()));
        }
    }

    public class TbcBufWriterTests
    {
        // The layout TbufFile (036) reads: 126-byte records, the first int the record index xor 0xCEACBEEF.
        [Fact]
        public void WritesRecordsOfTheTBufJournalLayout()
        {
            string file = Path.Combine(TempDir.Make(), "tbuf.dat");
            TbcBufWriter.InitFile(DateTime.Now.AddHours(2), file, true);
            try
            {
                var rec = new TbcRec { secCode = 70200001, TransKind = TbcTransKind.CBT_TVSE_DATA };
                for (int i = 0; i < 23; i++)
                    rec.Values.Add(new System.Collections.Generic.KeyValuePair<BrValKind, int>(BrValKind.BVK_LRATE, BrUtil.dtosv(i)));
                TbcBufWriter.SendBrec(rec);
            }
            finally
            {
                TbcBufWriter.EndFile();
            }
            byte[] b = File.ReadAllBytes(file);
            Assert.Equal(2 * 126, b.Length);
            Assert.Equal(1 ^ unchecked((int)0xCEACBEEF), BitConverter.ToInt32(b, 126));
            Assert.Equal(70200001, BitConverter.ToInt32(b, 126 + 8));
            Assert.Equal((short)TbcTransKind.CBT_TVSE_DATA, BitConverter.ToInt16(b, 126 + 12));
            Assert.Equal(1, BitConverter.ToInt16(b, 126 + 14));
            Assert.Equal((byte)BrValKind.BVK_LRATE, b[126 + 16]);
            Assert.Equal(22.0, BrUtil.svtod(BitConverter.ToInt32(b, 126 + 17)));
        }
    }
}
