/*
 * Checks the scan's matching, skipping and hashing rules. Each test starts from item A100 (uid 1)
 * in a fresh company and scans the image folder with extra switches. A picture n is stored as
 * thumbnail slot n and large copy slot n+10, and tests read back the sorted slots. Tests also
 * overwrite stored bytes or hashes beforehand, so a later scan shows whether it rebuilt them.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.WindowsAPICodePack.Shell;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;
using Xunit;

namespace ImageScannerDll.Tests
{
    /// <summary>The rules the folder scan rests on: matching, skipping and hashing.</summary>
    [Collection("database")]
    public class ScanRuleTests
    {
        private readonly Company company;

        public ScanRuleTests(StandIn server)
        {
            company = new Company(server);
            company.Item(1, "A100");
        }

        private void Scan(params string[] args) => company.Run(new[] { "/S:" + company.Images }.Concat(args).ToArray());

        private short[] Slots(int uid) => company.Pictures(uid).Keys.OrderBy(k => k).ToArray();

        [Fact]
        public void PictureNumberSuffix_PicksTheSlot_AndForceNumberCountsFromOne()
        {
            // A #2 suffix stores the file in slots 2 and 12; with /FORCENUMBER:Y an unsuffixed
            // file goes to 1 and 11 instead of 0 and 10.
            company.Image("A100#2.png");
            Scan();
            Assert.Equal(new short[] { 2, 12 }, Slots(1));

            company.Exec("DELETE FROM dbo.STCKPICT");
            company.Image("A100.png");
            Scan("/FORCENUMBER:Y");
            Assert.Equal(new short[] { 1, 11 }, Slots(1));
        }

        [Fact]
        public void UnchangedFile_IsSkippedByDate_AndAMissingHashIsBackFilled()
        {
            string file = company.Image("A100.png");
            Scan();
            // The one-byte pictures and NULL hashes show whether later scans rebuild pictures or
            // write hashes.
            company.Exec("UPDATE dbo.STCKPICT SET Picture = @p0, HASH = NULL", new byte[] { 1 });

            // With /NH and an unchanged file date, neither the pictures nor the hash change.
            Scan("/NH");
            Assert.All(company.Pictures(1).Values, p => Assert.Equal(new byte[] { 1 }, p[0]));
            Assert.All(company.Pictures(1).Values, p => Assert.IsType<DBNull>(p[2]));

            // Without /NH, the unchanged file keeps its pictures but gets its missing MD5 filled
            // in.
            Scan();
            Assert.All(company.Pictures(1).Values, p => Assert.Equal(new byte[] { 1 }, p[0]));
            Assert.All(company.Pictures(1).Values, p => Assert.Equal(MD5.Create().ComputeHash(File.ReadAllBytes(file)), p[2]));

            File.SetLastWriteTime(file, File.GetLastWriteTime(file).AddHours(2));
            Scan();
            Assert.All(company.Pictures(1).Values, p => Assert.NotEqual(new byte[] { 1 }, p[0]));
        }

        [Fact]
        public void HashCheck_RebuildsOnlyPicturesWhoseHashDiffers()
        {
            string file = company.Image("A100.png");
            Scan("/H");
            // Only slot 10's hash is made wrong, so /H must compare hashes per slot: slot 0 keeps
            // its byte and slot 10 is rebuilt.
            company.Exec("UPDATE dbo.STCKPICT SET Picture = @p0", new byte[] { 1 });
            company.Exec("UPDATE dbo.STCKPICT SET HASH = @p0 WHERE PictureID = 10", new byte[] { 2 });

            Scan("/H");

            var pictures = company.Pictures(1);
            Assert.Equal(new byte[] { 1 }, pictures[0][0]);
            // Slot 10 is rebuilt at the default large height of 1024, giving 1365x1024.
            Assert.Equal(new Size(1365, 1024), Company.SizeOf(pictures[10][0]));
            Assert.Equal(MD5.Create().ComputeHash(File.ReadAllBytes(file)), pictures[10][2]);
        }

        [Fact]
        public void HashCheckSH1_StoresSha1Hashes()
        {
            string file = company.Image("A100.png");
            Scan("/H:SH1");
            var expected = SHA1.Create().ComputeHash(File.ReadAllBytes(file));
            Assert.Equal(new short[] { 0, 10 }, Slots(1));
            Assert.All(company.Pictures(1).Values, p => Assert.Equal(expected, p[2]));
        }

        [Fact]
        public void Upsize_RebuildsStoredPicturesSmallerThanNowRequired()
        {
            company.Image("A100.png");
            Scan("/TW:50", "/LW:100");

            // Raising the sizes alone keeps the stored pictures, so the large copy stays 133x100
            // from /LW:100.
            Scan("/TW:100", "/LW:300");
            Assert.Equal(new Size(133, 100), Company.SizeOf(company.Pictures(1)[10][0]));

            // /UPSIZE rebuilds both slots because each is now smaller than required: 133x100 and
            // 400x300.
            Scan("/TW:100", "/LW:300", "/UPSIZE");
            Assert.Equal(new Size(133, 100), Company.SizeOf(company.Pictures(1)[0][0]));
            Assert.Equal(new Size(400, 300), Company.SizeOf(company.Pictures(1)[10][0]));
        }

        [Fact]
        public void MarkerFiles_SkipAFolderTreeOrOnlyAFoldersOwnFiles()
        {
            company.Item(2, "B200");
            company.Item(3, "C300");
            company.Item(4, "D400");
            company.Image("tree/sub/A100.png");
            // .noimagefolderscan skips the whole tree, so A100 under tree/sub gets nothing.
            File.WriteAllText(Path.Combine(company.Images, "tree", ".noimagefolderscan"), "");
            company.Image("files/B200.png");
            company.Image("files/sub/C300.png");
            // .noimagefilescan skips only that folder's own files: B200 is skipped, but C300 in
            // files/sub is stored.
            File.WriteAllText(Path.Combine(company.Images, "files", ".noimagefilescan"), "");
            company.Image("D400.png");

            Scan();

            Assert.Empty(Slots(1));
            Assert.Empty(Slots(2));
            Assert.Equal(new short[] { 0, 10 }, Slots(3));
            Assert.Equal(new short[] { 0, 10 }, Slots(4));
        }

        [Fact]
        public void ExclusiveOption_StopsTheSearchWhenItFindsNothing()
        {
            company.Image("A100.png");
            // No item has barcode X, and the search stops there instead of going on to the design
            // name.
            Scan("/BARCODE:X");
            Assert.Empty(Slots(1));

            Scan();
            Assert.Equal(new short[] { 0, 10 }, Slots(1));
        }

        [Fact]
        public void ParticipantPrefix_WithUpExclusive_MatchesThePrefixedItem()
        {
            company.Item(2, "P1_A100");
            company.Exec("UPDATE dbo.STCKHEAD SET OWNER = 2 WHERE UID = 2");
            company.Image("A100.png");

            // A100.png goes to the item designed P1_A100, not to A100 itself.
            Scan("/PA:P1", "/UP:X");

            Assert.Empty(Slots(1));
            Assert.Equal(new short[] { 0, 10 }, Slots(2));
        }

        [Fact]
        public void CustomerPY_MatchesAnMPNameToItsLDesignExactly()
        {
            // /CUID:PY matches MP12345.png to design LMP12345 and to nothing looser.
            company.Item(2, "LMP12345");
            company.Image("MP12345.png");
            Scan("/CUID:PY");
            Assert.Equal(new short[] { 0, 10 }, Slots(2));
        }

        [Fact]
        public void Barcode_SharedByTwoItemsMatchesNeither()
        {
            // Barcode 5000001 belongs to two items, so its file is stored for neither; the unique
            // 5000002 goes to D400.
            company.Item(2, "B200", "5000001");
            company.Item(3, "C300", "5000001");
            company.Item(4, "D400", "5000002");
            company.Image("5000001.png");
            company.Image("5000002.png");

            Scan();

            Assert.Empty(Slots(2));
            Assert.Empty(Slots(3));
            Assert.Equal(new short[] { 0, 10 }, Slots(4));
        }

        [Fact]
        public void StoredHash_IsKeptInTheFileCommentAndReadBack()
        {
            string file = company.Image("A100.png");
            byte[] md5 = MD5.Create().ComputeHash(File.ReadAllBytes(file));

            // /FSH writes HASH= followed by the file's Base64 MD5 into the shell Comment property.
            Scan("/FSH");
            using (var shell = ShellObject.FromParsingName(file))
                Assert.Equal("HASH=" + Convert.ToBase64String(md5), shell.Properties.GetProperty<string>(SystemProperties.System.Comment).Value);

            // A different hash in the comment shows that /FSH with /H stores the comment's value
            // rather than recomputing it.
            byte[] stored = { 9, 8, 7 };
            using (var shell = ShellObject.FromParsingName(file))
            {
                var writer = shell.Properties.GetPropertyWriter();
                writer.WriteProperty(SystemProperties.System.Comment, "HASH=" + Convert.ToBase64String(stored));
                writer.Close();
            }
            Scan("/FSH", "/H");
            Assert.All(company.Pictures(1).Values, p => Assert.Equal(stored, p[2]));
        }
    }
}
