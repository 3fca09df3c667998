/*
 * Drives each run mode of the program end to end. Every test seeds its own company's tables and
 * image folder through Company, runs the entry point with switches, and then reads back STCKPICT,
 * STCKHEAD or ARTWORK rows or the written files. Expected sizes follow from the 1600 by 1200 test
 * images: the size switch fixes the height, and the 4:3 ratio gives the width.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using NLog;
using NLog.Config;
using NLog.Targets;
using Xunit;

namespace ImageScannerDll.Tests
{
    /// <summary>One test a mode: scan, load, extract and artwork, each run through Program.Main.</summary>
    [Collection("database")]
    public class JobTests
    {
        private readonly Company company;

        public JobTests(StandIn server)
        {
            company = new Company(server);
        }

        [Fact]
        public void Scan_StoresThumbnailAndLargeCopyAndRecordsTheFile()
        {
            company.Item(1, "A100");
            string file = company.Image("a100.png");

            company.Run("/S:" + company.Images, "/TW:100", "/LW:300");

            var pictures = company.Pictures(1);
            Assert.Equal(new short[] { 0, 10 }, pictures.Keys.OrderBy(k => k));
            // /TW:100 makes the thumbnail 100 high, so 1600*100/1200 = 133.3 gives 133x100;
            // /LW:300 makes the large copy in slot 10 400x300.
            Assert.Equal(new Size(133, 100), Company.SizeOf(pictures[0][0]));
            Assert.Equal(new Size(400, 300), Company.SizeOf(pictures[10][0]));
            // A 5 ms tolerance covers the stored datetime, which keeps time in 1/300-second steps.
            Assert.Equal(File.GetLastWriteTime(file), (DateTime)pictures[0][1], TimeSpan.FromMilliseconds(5));
            Assert.Equal(MD5.Create().ComputeHash(File.ReadAllBytes(file)), pictures[10][2]);
            Assert.Equal(file, company.Rows("SELECT IMAGFILE FROM dbo.STCKHEAD WHERE UID = 1")[0][0]);
        }

        [Fact]
        public void Load_RefreshesEachItemFromItsImageFileUnderTheImagePath()
        {
            // This IMAGFILE is relative, so /L resolves it against the company's ImagePath, which
            // is its image folder.
            company.Exec("INSERT INTO dbo.STCKHEAD (UID, Season, Design, IMAGFILE) VALUES (2, 'S1', 'B200', 'pictures-b.png')");
            company.Image("pictures-b.png");

            company.Run("/L", "/TW:100");

            var pictures = company.Pictures(2);
            Assert.Equal(new Size(133, 100), Company.SizeOf(pictures[0][0]));
            // With no /LW, the large copy comes out 1024 high: 1600*1024/1200 = 1365.3 gives 1365.
            Assert.Equal(new Size(1365, 1024), Company.SizeOf(pictures[10][0]));
            Assert.Equal("pictures-b.png", company.Rows("SELECT IMAGFILE FROM dbo.STCKHEAD WHERE UID = 2")[0][0]);
        }

        [Fact]
        public void Extract_WritesDesignFilesCarryingTheStoredDate()
        {
            company.Item(1, "A100");
            var date = new DateTime(2020, 5, 6, 7, 8, 9);
            // Slots 0 and 2 get thumbnail text (t) and slots 10 and 12 get large-copy text (L), so
            // each file's content shows which slot was written.
            foreach (var (id, bytes) in new[] { (0, "t0"), (10, "L0"), (2, "t2"), (12, "L2") })
                company.Exec("INSERT INTO dbo.STCKPICT (uid, PictureID, Picture, FileDate) VALUES (1, @p0, @p1, @p2)", (short)id, System.Text.Encoding.ASCII.GetBytes(bytes), date);
            string plain = StandIn.NewFolder(), all = StandIn.NewFolder(), numbered = StandIn.NewFolder();

            company.Run("/X:" + plain);
            company.Run("/XA:" + all);
            company.Run("/X:" + numbered, "/FORCENUMBER:Y");

            string Read(string folder, string name) => File.ReadAllText(Path.Combine(folder, name));
            // Plain /X writes only the large copies: picture 0 is unnumbered and picture 2 gets
            // #2.
            Assert.Equal(new[] { "A100#2.jpg", "A100.jpg" }, Directory.GetFiles(plain).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal("L0", Read(plain, "A100.jpg"));
            Assert.Equal("L2", Read(plain, "A100#2.jpg"));
            Assert.Equal(date, File.GetLastWriteTime(Path.Combine(plain, "A100#2.jpg")));
            // Under /XA the thumbnail text also appears, in files with L before the extension.
            Assert.Equal("t0", Read(all, "A100L.jpg"));
            Assert.Equal("L0", Read(all, "A100.jpg"));
            Assert.Equal("t2", Read(all, "A100#2L.jpg"));
            // /FORCENUMBER:Y numbers every file one above its stored id, so 0 and 2 become #1 and
            // #3.
            Assert.Equal(new[] { "A100#1.jpg", "A100#3.jpg" }, Directory.GetFiles(numbered).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void Artwork_StoresAResizedJpegWithTheFileDateAndName()
        {
            company.Exec("INSERT INTO dbo.ARTWORK (UID, ARTWORK) VALUES (7, 'ART7')");
            // The file sits in a subfolder, so the search must recurse; OTHER.png matches no
            // ARTWORK row.
            string file = company.Image("sub/ART7.png");
            company.Image("OTHER.png");

            company.Run("/ARTWORK:" + company.Images, "/LW:300");

            var row = company.Rows("SELECT IMAGE, FILEDATE, FILENAME FROM dbo.ARTWORK WHERE UID = 7").Single();
            Assert.Equal(new Size(400, 300), Company.SizeOf(row[0]));
            Assert.Equal(File.GetLastWriteTime(file), (DateTime)row[1], TimeSpan.FromMilliseconds(5));
            Assert.Equal(file, row[2]);
        }

        [Fact]
        public void Artwork_SkipsUnchangedFilesAndUpdatesNewerOnes()
        {
            company.Exec("INSERT INTO dbo.ARTWORK (UID, ARTWORK) VALUES (7, 'ART7')");
            string file = company.Image("ART7.png");
            company.Run("/ARTWORK:" + company.Images);
            // Overwriting FILENAME shows whether a later run rewrites the row, since the path
            // itself would not change.
            company.Exec("UPDATE dbo.ARTWORK SET FILENAME = 'kept'");

            company.Run("/ARTWORK:" + company.Images);
            Assert.Equal("kept", company.Rows("SELECT FILENAME FROM dbo.ARTWORK")[0][0]);

            // Two hours later makes the file newer than the stored FILEDATE, so the row is
            // rewritten.
            File.SetLastWriteTime(file, File.GetLastWriteTime(file).AddHours(2));
            company.Run("/ARTWORK:" + company.Images);
            Assert.Equal(file, company.Rows("SELECT FILENAME FROM dbo.ARTWORK")[0][0]);
        }

        [Fact]
        public void CmWeb_SetsTheConsoleLevelAndLogsProgressEveryThousandFiles()
        {
            var memory = new MemoryTarget { Layout = "${message}" };
            // The rule catches messages at every level; finally removes it because the NLog
            // configuration is shared by the whole process.
            var rule = new LoggingRule("*", LogLevel.Trace, memory);
            try
            {
                new isparameters().Parse(new[] { "/CMWEB:debug" });
                Assert.Equal("Debug", LogManager.Configuration.Variables["consoleloglevel"].Render(LogEventInfo.CreateNullEvent()));
                Assert.True(LogManager.GetLogger("probe").IsDebugEnabled);

                new isparameters().Parse(new[] { "/CMWEB" });
                Assert.False(LogManager.GetLogger("probe").IsInfoEnabled);
                Assert.True(LogManager.GetLogger("probe").IsWarnEnabled);

                // Exactly 1000 files should produce a single progress message.
                for (int i = 0; i < 1000; i++) File.WriteAllText(Path.Combine(company.Images, $"f{i}.jpg"), "x");
                LogManager.Configuration.LoggingRules.Add(rule);
                company.Run("/S:" + company.Images, "/CMWEB", "/BARCODE:X");
                Assert.Single(memory.Logs, "Processed 1000 Files");
            }
            finally
            {
                LogManager.Configuration.LoggingRules.Remove(rule);
                // Restores the Info console level so later tests log as before.
                LogManager.Configuration.Variables["consoleloglevel"] = "Info";
                LogManager.ReconfigExistingLoggers();
            }
        }
    }
}
