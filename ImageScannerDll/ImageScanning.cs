/*
 * Matches image files to stock records in a SQL Server database and stores resized JPEG copies in
 * dbo.STCKPICT. runAsync runs one of two modes. In the first it walks configured folders, turns
 * each file name into a lookup key and a picture slot, and tries that key against a chain of
 * record lookups in ReadDesignAsync. In the second it reads the file path already stored on each
 * dbo.STCKHEAD row. Both modes end in LoadImageAsync, which applies force, hash, date and size
 * rules per slot to decide whether CreateImageAsync rebuilds the picture or SetHashValueAsync only
 * fills in its hash. Settings live in a static parameters object read by every instance and by the
 * static hashing helpers, and file hashes can be cached in each file's shell Comment property.
 */
using System;
using System.IO;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Linq;
using System.Security.Cryptography;
using CardManager.CMConfiguration;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;
using Microsoft.WindowsAPICodePack.Shell;
using NLog;

namespace ImageScannerDll
{
    internal class ImageScanning
    {
        /// <summary>
        /// JPEG codec found once in the constructor and reused by every CreateImageAsync call
        /// together with myEncoderParameters, whose single entry is the quality setting.
        /// </summary>
        private readonly ImageCodecInfo ImgEncoder;
        private readonly EncoderParameters myEncoderParameters;
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly string _DSN;
        /// <summary>
        /// Characters that may start a two-character picture-number suffix on a file name;
        /// startWithPictureNumber checks a suffix's first character against this set.
        /// </summary>
        private readonly char[] _PictureNumberA;
        /// <summary>
        /// Base folder for stored file names that hold no backslash; it falls back to an empty
        /// string, and Path.Combine with an empty first part returns the name unchanged.
        /// </summary>
        private readonly string _ImagePath;
        /// <summary>
        /// Running count of candidate image files over the whole folder scan, including every root
        /// folder; used only for the progress message every 1000 files.
        /// </summary>
        private int filecount = 0;
        /// <summary>
        /// Static, so each constructor call replaces the settings seen by every instance and by the
        /// static HashFileAsync, which may also switch EnableStoredHash off on this object.
        /// </summary>
        private static isparameters isparams;
        /// <summary>
        /// Command timeout in seconds applied to every SQL command in this class, which is 30
        /// minutes.
        /// </summary>
        const int TIMEOUT = 1800;

        /// <summary>
        /// Reads all configuration the scan needs up front: connection string, image folder,
        /// picture-number characters and encoder. After construction only filecount changes on the
        /// instance.
        /// </summary>
        public ImageScanning(isparameters _isparams)
        {
            isparams = _isparams;
            _PictureNumberA = isparams.PictureNumber.ToCharArray();

            CMConnection cmConnection = new() { UpdateAppSettingsFromRegistry = false, AllowAppSettings = true, AllowRegistry = true };
            cmConnection.LoadConnection(isparams.CompanyLetter);
            _DSN = cmConnection.BuilddotNet();

            cmConnection.LoadImagesPath(isparams.CompanyLetter);
            _ImagePath = cmConnection.ImagePath ?? "";

            ImgEncoder = GetEncoder(ImageFormat.Jpeg);
            myEncoderParameters = new EncoderParameters(1);

            // The cast selects the long overload of EncoderParameter, which is the form in which
            // the JPEG encoder reads its quality value.
            myEncoderParameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)isparams.Quality);
        }

        public async Task runAsync()
        {
            try
            {
                // Exactly one mode runs per call. Any exception from either mode is logged here
                // and not rethrown, so the caller's task completes normally.
                if (isparams.ScanImages)
                {
                    await ScanImagesAsync();
                    return;
                }
                else
                {
                    await LoadImagesAsync();
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Image Scan Run Error");
            }
        }

        private async Task LoadImagesAsync()
        {
            try
            {
                logger.Info("LoadImages Starting");

                using SqlConnection con = new(_DSN);
                await con.OpenAsync();

                // Every stock header row is visited. IMAGFILE holds the path that CreateImageAsync
                // writes back for slot 0 during a folder scan.
                string sql = "SELECT Season, Design, UID, IMAGFILE FROM dbo.STCKHEAD";

                using SqlCommand Command = new(sql, con);
                Command.CommandTimeout = TIMEOUT;

                using SqlDataReader dr = await Command.ExecuteReaderAsync();

                while (dr.Read())
                {
                    string Season = dr.GetString(0);
                    string Design = dr.GetString(1);
                    int uid = dr.GetInt32(2);
                    string PicturePath = dr.GetString(3);
                    // A stored name with no backslash is taken as relative to the configured image
                    // folder, so "A1.jpg" becomes that folder joined with "A1.jpg". Any name
                    // containing a backslash is used as it is.
                    if (PicturePath.IndexOf("\\", StringComparison.Ordinal) < 0) PicturePath = Path.Combine(_ImagePath, PicturePath);
                    

                    // Starting at slot 0 means LoadImageAsync checks slots 0 and 10 for this
                    // record. The label "LoadImages" only marks the log lines.
                    await LoadImageAsync(Season, Design, uid, PicturePath, 0, "LoadImages");
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Error Loading Images");
            }
        }
        /// <summary>
        /// Brings the stored pictures of one record (uid) up to date from one file. It checks slot
        /// PictureNo and then PictureNo + 10, so a start of 3 covers slots 3 and 13. Slots below 10
        /// are limited to ThumbWidth and slots of 10 and up to LargeWidth. A missing file is logged
        /// and skipped. Errors are logged rather than thrown, so one bad file does not stop the
        /// caller's loop.
        /// </summary>
        private async Task LoadImageAsync(string strSeason, string strDesign, int uid, string strPictureName, int PictureNo, string foundtype)
        {
            try
            {
                FileInfo fi = new(strPictureName);
                if (!fi.Exists)
                {
                    logger.Info($"LoadImage {strSeason}/{strDesign} {uid} {PictureNo} {strPictureName} {foundtype} File Missing");
                    return;
                }

                logger.Trace($"LoadImage {strSeason}/{strDesign} {uid} {PictureNo} {strPictureName} {foundtype}");

                // The file's last write time is stored as FILEDATE and compared in the date rule.
                // imageDate, hash and dbimagesize are declared outside the slot loop, so a slot
                // with no row keeps the previous slot's values. That is harmless because every
                // rule sends a missing row straight to CreateImageAsync.
                DateTime modDate = fi.LastWriteTime;
                DateTime imageDate = new(1900, 1, 1);
                byte[]? hash = null;
                byte[]? fHash = null;
                (int width, int height) imagesize = (0, 0);
                (int width, int height) dbimagesize = (0, 0);

                // The source pixel size is needed only for the upsize rule. If it cannot be read
                // it is (0, 0), which makes every upsize condition false.
                if (isparams.UpsizeImage) imagesize = ReadImageSize(strPictureName);

                // The file hash is computed up front when hash comparison is on or hashes are to
                // be stored. Otherwise fHash stays null and CreateImageAsync hashes the file
                // itself when it writes.
                if (isparams.UseHashChecks || !isparams.NoHashBuild) fHash = await HashFileAsync(strPictureName, isparams.HashMethod);

                using (SqlConnection con = new(_DSN))
                {
                    await con.OpenAsync();

                    // PICTURE is added as the fifth column only when upsizing is on, which is why
                    // ordinal 4 is read only under the same flag.
                    string sql = "SELECT FILEDATE, PICDATE, HASH, PictureID " + (isparams.UpsizeImage ? ",PICTURE" : "") + " FROM dbo.STCKPICT where uid = @uid and PictureID = @PictureNo";

                    using SqlCommand Command = new(sql, con);
                    Command.CommandTimeout = TIMEOUT;

                    Command.Parameters.AddWithValue("@uid", uid);

                    // One command serves both slots of this record; only the @PictureNo value
                    // changes on each pass.
                    var pno = Command.Parameters.Add("@PictureNo", System.Data.SqlDbType.SmallInt);

                    while (PictureNo < 20)
                    {
                        pno.Value = PictureNo;
                        bool norecord = true;

                        // Example: with ThumbWidth 200 and LargeWidth 800, a start of 2 gives a
                        // limit of 200 for slot 2 and 800 for slot 12. CreateImageAsync applies
                        // this limit to the shorter side of the image.
                        int RequiredWidth = PictureNo < 10 ? isparams.ThumbWidth : isparams.LargeWidth;

                        // The reader is closed at the end of this block, before any write, and the
                        // write methods open their own connections.
                        using (SqlDataReader dr = await Command.ExecuteReaderAsync())
                        {
                            if (await dr.ReadAsync())
                            {
                                imageDate = dr.GetDateTime(0);
                                // A FILEDATE year before 1905 is treated as unset, and the row's
                                // PICDATE is compared instead.
                                if (imageDate.Year < 1905) imageDate = dr.GetDateTime(1);

                                if (dr.IsDBNull(2)) hash = null;
                                else
                                {
                                    // GetBytes with a null buffer returns the field length, which
                                    // sizes the array for the second call that copies the bytes.
                                    long size = dr.GetBytes(2, 0, null, 0, 0);
                                    hash = new byte[size];
                                    dr.GetBytes(2, 0, hash, 0, (int)size);
                                }

                                if (isparams.UpsizeImage)
                                {
                                    long picsize = dr.GetBytes(4, 0, null, 0, 0);
                                    byte[] image = new byte[picsize];
                                    dr.GetBytes(4, 0, image, 0, (int)picsize);

                                    // Decodes the stored JPEG only to learn its pixel size for the
                                    // upsize rule. A decode failure yields (0, 0).
                                    dbimagesize = ReadDBImageSize(image);
                                }

                                logger.Trace($"STCKPICT Found {strSeason}/{strDesign} {uid} {PictureNo} {imageDate} {(hash != null ? "HASH" : "")} {dr.GetValue(3)}");
                                norecord = false;
                            }
                            else
                            {
                                norecord = true;
                            }
                        }

                        // Three exclusive rules decide whether to rebuild. Force always rebuilds.
                        // With hash checks, a missing row, a missing stored hash or a differing
                        // hash rebuilds. Otherwise the date rule applies. Under both the hash and
                        // date rules, an unchanged picture can still be rebuilt by the upsize
                        // test.
                        if (isparams.forceupdate)
                        {
                            logger.Warn($"Updating Image {strSeason}/{strDesign} {uid} {PictureNo} {imageDate} {modDate} Force update");
                            await CreateImageAsync(strPictureName, RequiredWidth, PictureNo, uid, modDate, norecord, fHash);
                        }
                        else if (isparams.UseHashChecks)
                        {
                            // fHash is always computed when UseHashChecks is set. SequenceEqual
                            // compares byte by byte, so a stored hash of another algorithm or
                            // length never matches and leads to a rebuild.
                            if (norecord || hash == null || !fHash.SequenceEqual(hash))
                            {
                                logger.Warn($"Updating Image {strSeason}/{strDesign} {uid} {PictureNo} {imageDate} {modDate} HASH {foundtype}");
                                await CreateImageAsync(strPictureName, RequiredWidth, PictureNo, uid, modDate, norecord, fHash);
                            }
                            else
                            {
                                bool imageupdated = false;
                                if (isparams.UpsizeImage)
                                {
                                    // The shorter side of the file is compared, which is the side
                                    // CreateImageAsync limits. Example with RequiredWidth 400: a
                                    // file 1200 wide against a stored picture 200 wide passes 1200
                                    // > 200, 1200 > 400 and 200 < 400, so it is rebuilt at 400. A
                                    // stored width of 400 fails the last test, and nothing
                                    // changes.
                                    if (imagesize.width <= imagesize.height)
                                    {
                                        if (imagesize.width > dbimagesize.width && imagesize.width > RequiredWidth && dbimagesize.width < RequiredWidth)
                                        {
                                            imageupdated = true;
                                            logger.Warn($"Upsizing Image {strSeason}/{strDesign} {uid} {PictureNo} {imageDate} {modDate} HASH {foundtype}");
                                            await CreateImageAsync(strPictureName, RequiredWidth, PictureNo, uid, modDate, norecord, fHash);
                                        }
                                    }
                                    else
                                    {
                                        if (imagesize.height > dbimagesize.height && imagesize.height > RequiredWidth && dbimagesize.height < RequiredWidth)
                                        {
                                            imageupdated = true;
                                            logger.Warn($"Upsizing Image {strSeason}/{strDesign} {uid} {PictureNo} {imageDate} {modDate} HASH {foundtype}");
                                            await CreateImageAsync(strPictureName, RequiredWidth, PictureNo, uid, modDate, norecord, fHash);
                                        }
                                    }
                                }

                                if (!imageupdated) logger.Trace($"Hash Matched Image {strSeason}/{strDesign} {uid} {PictureNo} {imageDate} {modDate}\r\n{BitConverter.ToString(hash)}\r\n{BitConverter.ToString(fHash)}");
                            }
                        }
                        else
                        {
                            // Positive when the file was written after the stored date.
                            TimeSpan timediff = modDate.Subtract(imageDate);

                            // A rebuild needs the file to be more than 3605 seconds, just over an
                            // hour, newer than the stored date. A file written 3610 seconds later
                            // is rebuilt; one written 3600 seconds later, or at any earlier time,
                            // is not.
                            if (timediff.TotalSeconds > 3605.0 || norecord)
                            {
                                logger.Warn($"Updating Image {strSeason}/{strDesign} {uid} {PictureNo} {imageDate} {modDate} {timediff.TotalSeconds}");
                                await CreateImageAsync(strPictureName, RequiredWidth, PictureNo, uid, modDate, norecord, fHash);
                            }
                            else
                            {
                                bool imageupdated = false;
                                if (isparams.UpsizeImage)
                                {
                                    if (imagesize.width <= imagesize.height)
                                    {
                                        if (imagesize.width > dbimagesize.width && imagesize.width > RequiredWidth && dbimagesize.width < RequiredWidth)
                                        {
                                            imageupdated = true;
                                            logger.Warn($"Upsizing Image {strSeason}/{strDesign} {uid} {PictureNo} {imageDate} {modDate} HASH {foundtype}");
                                            await CreateImageAsync(strPictureName, RequiredWidth, PictureNo, uid, modDate, norecord, fHash);
                                        }
                                    }
                                    else
                                    {
                                        if (imagesize.height > dbimagesize.height && imagesize.height > RequiredWidth && dbimagesize.height < RequiredWidth)
                                        {
                                            imageupdated = true;
                                            logger.Warn($"Upsizing Image {strSeason}/{strDesign} {uid} {PictureNo} {imageDate} {modDate} HASH {foundtype}");
                                            await CreateImageAsync(strPictureName, RequiredWidth, PictureNo, uid, modDate, norecord, fHash);
                                        }
                                    }
                                }

                                if (!imageupdated)
                                {
                                    // A current picture with no stored hash gets only its hash
                                    // written, unless hash building is off. The row exists on this
                                    // path, so the UPDATE in SetHashValueAsync finds it.
                                    if (hash == null && !isparams.NoHashBuild)
                                    {
                                        logger.Trace($"Updating Image Hash Value {strSeason}/{strDesign} {uid} {PictureNo} {imageDate} {modDate}");
                                        await SetHashValueAsync(uid, PictureNo, fHash, strPictureName);
                                    }
                                    else logger.Trace($"Date Matched Image {strSeason}/{strDesign} {uid} {PictureNo} {imageDate} {modDate}");
                                }
                            }
                        }
                        // Moves from the thumbnail slot to its large counterpart. The next
                        // increment reaches 20 or more, so each call makes at most two passes.
                        PictureNo += 10;
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Error Loading Images");
            }
        }

        /// <summary>
        /// Writes only the hash of an existing STCKPICT row; with no matching row the UPDATE
        /// changes nothing. A null hash is first recomputed from the file.
        /// </summary>
        private async Task SetHashValueAsync(int uid, int pictureID, byte[]? newhash, string FileName)
        {
            if (newhash == null) newhash = await HashFileAsync(FileName, isparams.HashMethod);

            using SqlConnection con = new(_DSN);
            await con.OpenAsync();

            string sql = "UPDATE dbo.STCKPICT set Hash = @Hash where UID = @uid and PictureID = @PictureID";

            using SqlCommand Command = new(sql, con);
            Command.CommandTimeout = TIMEOUT;

            Command.Parameters.AddWithValue("@uid", uid);
            Command.Parameters.AddWithValue("@PictureID", pictureID);
            Command.Parameters.AddWithValue("@Hash", newhash);

            await Command.ExecuteNonQueryAsync();

        }

        /// <summary>
        /// Makes a JPEG of the file whose shorter side is at most LX, then writes it with the file
        /// date and hash to slot pictureID of uid. It inserts when norecord is set and updates
        /// otherwise. Encoding and writing sit in separate try blocks, so a file that cannot be
        /// decoded is logged and leaves the database untouched.
        /// </summary>
        private async Task CreateImageAsync(string strPictureName, int LX, int pictureID, int uid, DateTime modDate, bool norecord, byte[]? newhash)
        {
            byte[] ba;

            try
            {
                // The hash is settled before decoding, so the same value goes into the row
                // whichever statement runs.
                if (newhash == null) newhash = await HashFileAsync(strPictureName, isparams.HashMethod);

                using (Image image = Image.FromFile(strPictureName))
                {
                    int width, height;

                    // Scales the shorter side down to LX and the other side by the same ratio,
                    // never enlarging. Example with LX 400: 1200x1600 gives 400x533 (1600 ×
                    // 400/1200 = 533.3, truncated), 1600x1200 gives 533x400, and 300x500 stays
                    // 300x500. A square image takes the else branch with the same result.
                    if (image.Width < image.Height)
                    {
                        int orgWidth = image.Width;

                        if (orgWidth > LX)
                        {
                            width = LX;
                            height = (int)(image.Height * ((double)LX / orgWidth));
                        }
                        else
                        {
                            width = image.Width;
                            height = image.Height;
                        }
                    }
                    else
                    {
                        int orgHeight = image.Height;

                        if (orgHeight > LX)
                        {
                            height = LX;
                            width = (int)(image.Width * ((double)LX / orgHeight));
                        }
                        else
                        {
                            width = image.Width;
                            height = image.Height;
                        }
                    }

                    using MemoryStream ms = new();
                    using Bitmap bm = new(width, height, PixelFormat.Format32bppArgb);
                    using (var graph = Graphics.FromImage(bm))
                    {
                        graph.SmoothingMode = SmoothingMode.AntiAlias;
                        graph.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        using SolidBrush whiteBrush = new(Color.White);
                        // The white fill comes first so that transparent areas of PNG or GIF
                        // sources turn out white, since JPEG stores no transparency.
                        graph.FillRectangle(whiteBrush, 0, 0, bm.Width, bm.Height);
                        graph.DrawImage(image, 0, 0, bm.Width, bm.Height);
                        // Drawing is finished before this call, so the saved bytes hold the whole
                        // scaled image at the configured quality.
                        bm.Save(ms, ImgEncoder, myEncoderParameters);
                    }

                    ba = ms.ToArray();
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Error Loading Images");
                return;
            }

            try
            {
                using SqlConnection con = new(_DSN);
                await con.OpenAsync();

                // norecord comes from the caller's own lookup of this uid and slot, so the choice
                // of INSERT or UPDATE depends on that earlier read.
                if (norecord)
                {
                    string sql = "insert into dbo.STCKPICT(uid, PictureID, Picture, PicDate, FileDate, HASH) values (@uid, @PictureID, @Picture, @RefreshDate, @ImageDate, @Hash) ";

                    using SqlCommand Command = new(sql, con);
                    Command.CommandTimeout = TIMEOUT;

                    Command.Parameters.AddWithValue("@uid", uid);
                    Command.Parameters.AddWithValue("@PictureID", pictureID);
                    Command.Parameters.AddWithValue("@Picture", ba);
                    // PicDate records when the picture was stored and FileDate the source file's
                    // write time. LoadImageAsync compares FileDate, or PicDate when FileDate is
                    // unset.
                    Command.Parameters.AddWithValue("@RefreshDate", DateTime.Now);
                    Command.Parameters.AddWithValue("@ImageDate", modDate);
                    Command.Parameters.AddWithValue("@Hash", newhash);

                    await Command.ExecuteNonQueryAsync();
                }
                else
                {
                    string sql = "UPDATE dbo.STCKPICT set Picture = @Picture, PicDate = @RefreshDate, FileDate = @ImageDate, Hash = @Hash where UID = @uid and PictureID = @PictureID";

                    using SqlCommand Command = new(sql, con);
                    Command.CommandTimeout = TIMEOUT;

                    Command.Parameters.AddWithValue("@uid", uid);
                    Command.Parameters.AddWithValue("@PictureID", pictureID);
                    Command.Parameters.AddWithValue("@Picture", ba);
                    Command.Parameters.AddWithValue("@RefreshDate", DateTime.Now);
                    Command.Parameters.AddWithValue("@ImageDate", modDate);
                    Command.Parameters.AddWithValue("@Hash", newhash);

                    await Command.ExecuteNonQueryAsync();
                }

                // The file path is written back to the header only in folder-scan mode and only
                // for slot 0, so a later LoadImagesAsync run can reload from it. Paths of 256
                // characters or more are not written.
                if (pictureID == 0 && strPictureName.Length < 256 && isparams.ScanImages)
                {
                    string sql = "UPDATE dbo.STCKHEAD set IMAGFILE = @FileName where UID = @uid";

                    using SqlCommand Command = new(sql, con);
                    Command.CommandTimeout = TIMEOUT;

                    Command.Parameters.AddWithValue("@uid", uid);
                    Command.Parameters.AddWithValue("@FileName", strPictureName);

                    await Command.ExecuteNonQueryAsync();
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Error Loading Images Update");
            }
        }

        /// <summary>
        /// Reads a file's pixel size by decoding it. Any failure is logged and gives (0, 0).
        /// </summary>
        private (int width, int height) ReadImageSize(string strPictureName)
        {
            try
            {
                using Image image = Image.FromFile(strPictureName);
                return (width: image.Width, height: image.Height);

            }
            catch (Exception e)
            {
                logger.Error(e, "Error Loading Images");
                return (width: 0, height: 0);
            }
        }

        /// <summary>
        /// Does the same as ReadImageSize for picture bytes held in memory, such as a stored
        /// STCKPICT picture, and returns (0, 0) when they cannot be decoded.
        /// </summary>
        private (int width, int height) ReadDBImageSize(byte[] image)
        {
            try
            {
                using MemoryStream ms = new(image);
                using Image newImage = Image.FromStream(ms);
                return (width: newImage.Width, height: newImage.Height);
            }
            catch (Exception e)
            {
                logger.Error(e, "Error Loading Images");
                return (width: 0, height: 0);
            }
        }

        /// <summary>
        /// Returns the first codec whose format GUID matches the requested format, or null when
        /// none does.
        /// </summary>
        private static ImageCodecInfo GetEncoder(ImageFormat format)
        {
            return ImageCodecInfo.GetImageDecoders().FirstOrDefault(codec => codec.FormatID == format.Guid);
        }

        /// <summary>
        /// Maps a HashMethod value to a new algorithm instance on every call, so no state is
        /// carried from one hash to the next.
        /// </summary>
        private static HashAlgorithm GetHashAlgorithm(string HashAlgorithmName)
        {
            switch (HashAlgorithmName.ToUpperInvariant())
            {
                case "MD5":
                    return MD5.Create(); // MD5.
                case "SH1":
                case "SHA1":
                    return SHA1.Create(); // SHA-1.
                case "SHA256":
                    return SHA256.Create(); // SHA-2 256.
                case "SHA512":
                    return SHA512.Create(); // SHA-2 512.
                default:
                    // HashMethod must be MD5, SH1 (as /H and /HM give it) or SHA1, SHA256 or SHA512
                    // in any letter case. Any other value throws.
                    throw new ArgumentOutOfRangeException(nameof(HashAlgorithmName), $"Don't know how to create a '{HashAlgorithmName}' hash.");
            }
        }

        /// <summary>
        /// Hashes a whole byte array in one call with the algorithm named by HashMethod.
        /// </summary>
        private static byte[] Hash(byte[] Source, string HashAlgorithmName)
        {
            return GetHashAlgorithm(HashAlgorithmName).ComputeHash(Source);
        }

        /// <summary>
        /// With stored hashes enabled, a Comment property starting "HASH=" is decoded from Base64
        /// and returned without reading the file contents. Otherwise the whole file is read into
        /// memory and hashed with the named algorithm. When enabled, the result is written back as
        /// "HASH=" plus Base64 so later runs can reuse it. If that write fails, EnableStoredHash is
        /// switched off on the shared parameters, so later calls neither read nor write the
        /// property.
        /// </summary>
        private static async Task<byte[]> HashFileAsync(string FileName, string HashAlgorithmName)
        {
            if (isparams.EnableStoredHash)
            {
                string? fileHash = ReadFileHash(FileName);
                if (fileHash?.StartsWith("HASH=") == true)
                {
                    fileHash = fileHash.Substring(5);
                    // Text after "HASH=" that is not valid Base64 makes FromBase64String throw,
                    // and the caller's catch handles it. The returned bytes are whatever was
                    // stored, whichever HashMethod is set now.
                    return Convert.FromBase64String(fileHash);
                }
            }

            byte[] Source;

            using (var stream = File.Open(FileName, FileMode.Open, FileAccess.Read))
            {
                Source = new byte[stream.Length];
                await stream.ReadAsync(Source, 0, (int)stream.Length);
            }

            var hashbytes = Hash(Source, HashAlgorithmName);

            if (isparams.EnableStoredHash)
            {
                var hashString = Convert.ToBase64String(hashbytes);
                if (!UpdateFileHash(FileName, "HASH=" + hashString)) isparams.EnableStoredHash = false;
            }

            return hashbytes;
        }

        /// <summary>
        /// Returns the text before the first space, dash or underscore, or an empty string when the
        /// text holds none. "MP12345-B" gives "MP12345" and "AB_1" gives "AB". "MP12345" gives "",
        /// which ReadDesignAsync's five-character minimum then rejects.
        /// </summary>
        private static string splittobreak(string prefix)
        {
            for (int i = 0; i < prefix.Length; i++)
            {
                string pc = prefix.Substring(i, 1);
                if (pc == " " || pc == "-" || pc == "_") return prefix.Substring(0, i);
            }
            return "";
        }

        /// <summary>
        /// Tries to match a file-name key to stock records through a fixed chain of lookups and
        /// returns true at the first step that finds a record. Each optional step can be off, on or
        /// Exclusive; an Exclusive step that finds nothing ends the chain with false. All steps
        /// share one connection, and DirectDesignLookupAndLoadAsync loads matches as it finds them.
        /// Errors are logged and reported as no match.
        /// </summary>
        private async Task<bool> ReadDesignAsync(string prefix, string strPictureName, int PictureNo)
        {
            try
            {
                using SqlConnection con = new(_DSN);
                await con.OpenAsync();

                bool found;

                // First check with participant code pre-pended
                if (isparams.UseParticipant != YesNoEx.No && !string.IsNullOrEmpty(isparams.ParticipantCode))
                {
                    string sql = "select Season, Design, uid from dbo.STCKHEAD where OWNER > 1 and DESIGN = @LookupValue";
                    // The participant code and the key are joined with an underscore, so code P1
                    // and key 12345 look up design P1_12345. Only records with OWNER above 1
                    // qualify.
                    found = await DirectDesignLookupAndLoadAsync(sql, con, isparams.ParticipantCode + "_" + prefix, "Participant Prefix", strPictureName, PictureNo, true);
                    if (found) return true;
                    if (isparams.UseParticipant == YesNoEx.Exclusive) return false;
                }

                // then exact match attribute
                if (isparams.UseAttribute != YesNoEx.No && !string.IsNullOrEmpty(isparams.Attribute))
                {
                    // The attribute column name comes from settings and sits in brackets with any
                    // ] doubled, so it reads as one quoted identifier. The compared value is a
                    // parameter, and matches come newest design name first.
                    string sql = "select distinct Season, Design, uid from dbo.STOCKATTRIB where [" + isparams.Attribute.Replace("]", "]]") + "] = @LookupValue order by Design Desc";
                    found = await DirectDesignLookupAndLoadAsync(sql, con, prefix, "prefix", strPictureName, PictureNo, true);
                    if (found) return true;
                    if (isparams.UseAttribute == YesNoEx.Exclusive) return false;
                }

                // then book num
                if (isparams.UseBookNum != YesNoEx.No && int.TryParse(prefix, out int booknum))
                {
                    // Only keys that parse as an integer reach this step. "00123" becomes 123 and
                    // matches Book_Num 123 among records that are not withdrawn.
                    string sql = "select Season, Design, uid from dbo.STCKHEAD where Book_Num = Try_Cast(@LookupValue as int) and WITHDRAW = 0 order by Design Desc";
                    found = await DirectDesignLookupAndLoadAsync(sql, con, booknum.ToString(), "BookNum", strPictureName, PictureNo, true);
                    if (found) return true;
                    if (isparams.UseBookNum == YesNoEx.Exclusive) return false;
                }

                // then exact match source ref
                if (isparams.UseSourceRef != YesNoEx.No)
                {
                    string sql = "select Season, Design, uid from dbo.STCKHEAD where SourceRF = @LookupValue";
                    found = await DirectDesignLookupAndLoadAsync(sql, con, prefix, "SourceRF", strPictureName, PictureNo, true);
                    if (found) return true;
                    if (isparams.UseSourceRef == YesNoEx.Exclusive) return false;
                }

                // then exact match barcode1
                if (isparams.AllowBarCode != YesNoEx.No)
                {
                    string sql = "select Season, Design, uid from dbo.STCKHEAD where BARCODE = @LookupValue";
                    // Both barcode steps pass allowmultimatch false. A barcode shared by two or
                    // more records loads nothing and counts as no match.
                    found = await DirectDesignLookupAndLoadAsync(sql, con, prefix, "BarCode", strPictureName, PictureNo, false);
                    if (found) return true;
                    if (isparams.AllowBarCode == YesNoEx.Exclusive) return false;
                }

                // then exact match barcode2
                if (isparams.AllowBarCode2 != YesNoEx.No)
                {
                    string sql = "select Season, Design, uid from dbo.STCKHEAD where BARCODE2 = @LookupValue";
                    found = await DirectDesignLookupAndLoadAsync(sql, con, prefix, "BarCode2", strPictureName, PictureNo, false);
                    if (found) return true;
                    if (isparams.AllowBarCode2 == YesNoEx.Exclusive) return false;
                }

                // then prefix match
                if (isparams.AllowPrefixScanning && prefix.Length >= 5)
                {
                    // The key needs at least five characters and gets a trailing %, so ABCDE
                    // matches ABCDE, ABCDE1, ABCDE-X and so on, and every match is loaded. In
                    // LIKE, an underscore in the key also matches any single character. For
                    // customer code PY, keys starting MP are also tried with an L in front.
                    string sql = "select Season, Design, uid from dbo.STCKHEAD where Design like @LookupValue";
                    found = await DirectDesignLookupAndLoadAsync(sql, con, prefix + "%", "Prefix", strPictureName, PictureNo, true);
                    if (isparams.CustomerID == "PY" && prefix.StartsWith("MP")) found |= await DirectDesignLookupAndLoadAsync(sql, con, "L" + prefix + "%", "Prefix PY/MP", strPictureName, PictureNo, true);
                    if (found) return true;
                }

                // then exact match design
                {
                    string sql = "select Season, Design, uid from dbo.STCKHEAD where Design = @LookupValue";
                    found = await DirectDesignLookupAndLoadAsync(sql, con, prefix, "Design", strPictureName, PictureNo, true);

                    switch (isparams.CustomerID)
                    {
                        case "PY":
                            // Customer code PY also looks up an MP key with L in front. HMK also
                            // looks up a PV1 key without those three characters, so PV1ABC is
                            // tried as ABC. Either result is combined with the plain exact lookup.
                            if (prefix.StartsWith("MP")) found |= await DirectDesignLookupAndLoadAsync(sql, con, "L" + prefix, "Design  PY/L", strPictureName, PictureNo, true);
                            break;
                        case "HMK":
                            if (prefix.StartsWith("PV1")) found |= await DirectDesignLookupAndLoadAsync(sql, con, prefix.Substring(3), "Design HMK/PV1", strPictureName, PictureNo, true);
                            break;
                    }

                    if (found) return true;
                }

                // customer specific catches
                switch (isparams.CustomerID)
                {
                    case "PC":
                        {
                            string sql = "select Season, Design, uid from dbo.STCKHEAD where Design like @LookupValue";
                            // The pattern "__-" plus the key matches any two characters, a dash,
                            // then the key, so key 1234 matches AB-1234.
                            found = await DirectDesignLookupAndLoadAsync(sql, con, "__-" + prefix, "Design PC", strPictureName, PictureNo, true);
                            if (found) return true;
                        }
                        break;
                    case "PY":
                        {
                            // PY designs can end in various suffixes
                            // find the first break char and drop all after
                            string sql = "select Season, Design, uid from dbo.STCKHEAD where Design like @LookupValue";
                            // The key is cut at its first space, dash or underscore. The cut part
                            // must still have five or more characters and gets a trailing % when
                            // prefix scanning is on.
                            string dashSplit = splittobreak(prefix);
                            if (dashSplit.Length >= 5)
                            {
                                found = await DirectDesignLookupAndLoadAsync(sql, con, dashSplit + (isparams.AllowPrefixScanning ? "%" : ""), "Design PY/Prefix", strPictureName, PictureNo, true);
                                if (isparams.CustomerID == "PY" && dashSplit.StartsWith("MP")) found |= await DirectDesignLookupAndLoadAsync(sql, con, "L" + dashSplit + (isparams.AllowPrefixScanning ? "%" : ""), "Design PY/ L / MP", strPictureName, PictureNo, true);
                                if (found) return true;
                            }
                        }
                        break;
                }

                // map underscore to backslash
                if (isparams.AllowMapping && prefix.IndexOf("_", StringComparison.Ordinal) >= 0)
                {
                    string sql = "select Season, Design, uid from dbo.STCKHEAD where Design = @LookupValue";
                    // With mapping on, each underscore becomes a slash, so AB_12 is looked up as
                    // AB/12. The step below does the same for dashes, so AB-12 is tried as AB/12.
                    found = await DirectDesignLookupAndLoadAsync(sql, con, prefix.Replace("_", "/"), "Design Map _ to /", strPictureName, PictureNo, true);
                    if (found) return true;
                }

                // map dash to backslash
                if (isparams.AllowMapping && prefix.IndexOf("-", StringComparison.Ordinal) >= 0)
                {
                    string sql = "select Season, Design, uid from dbo.STCKHEAD where Design = @LookupValue";
                    found = await DirectDesignLookupAndLoadAsync(sql, con, prefix.Replace("-", "/"), "Design Map - to /", strPictureName, PictureNo, true);
                    if (found) return true;
                }

                return false;
            }
            catch (Exception e)
            {
                logger.Error(e, "Read Design Error");
            }

            return false;
        }

        private async Task<bool> DirectDesignLookupAndLoadAsync(string sql, SqlConnection con, string lookupvalue, string foundtype, string PictureName, int PictureNo, bool allowmultimatch)
        {
            bool found = false;
            string Season = "";
            string Design = "";
            int uid = 0;

            using (SqlCommand Command = new(sql, con))
            {
                Command.CommandTimeout = TIMEOUT;
                Command.Parameters.AddWithValue("@LookupValue", lookupvalue);

                using SqlDataReader dr = await Command.ExecuteReaderAsync();

                while (dr.Read())
                {
                    if (!allowmultimatch & found) return false; // duplicate match? - or only 1
                    found = true;
                    Season = dr.GetString(0);
                    Design = dr.GetString(1);
                    uid = dr.GetInt32(2);

                    // load as we find multiple (prefix / participant specific)
                    if (allowmultimatch)
                    {
                        logger.Trace("Found Design " + Season + "/" + Design + " " + foundtype);
                        // LoadImageAsync opens its own connections, so it can run while this
                        // reader still holds con.
                        await LoadImageAsync(Season, Design, uid, PictureName, PictureNo, foundtype);
                    }
                }

                // load only the 1 match we have found
                if (!allowmultimatch & found)
                {
                    logger.Trace("Found Design " + Season + "/" + Design + " " + foundtype);
                    await LoadImageAsync(Season, Design, uid, PictureName, PictureNo, foundtype);
                }
            }

            return found;
        }

        /// <summary>
        /// True when the text is non-empty and its first character is one of the configured
        /// picture-number characters.
        /// </summary>
        private bool startWithPictureNumber(string toCheck)
        {
            return !string.IsNullOrEmpty(toCheck) && _PictureNumberA.Any(c => c == toCheck[0]);
        }

        /// <summary>
        /// Walks a folder tree depth first, handling all subfolders before the folder's own files.
        /// Each image file's name, without extension, becomes a lookup key and picture slot for
        /// ReadDesignAsync. If that finds nothing, a customer-specific retry may follow. Each call
        /// has its own catch, so an error in a subfolder is logged and does not stop its parent.
        /// </summary>
        private async Task ProcessFolderAsync(DirectoryInfo d)
        {
            try
            {
                // The ".*" pattern picks up dot-named files, enough to find the two marker files.
                // .noimagefolderscan skips this folder and everything below it. .noimagefilescan
                // skips only this folder's own files, because subfolders have already been
                // processed by the time it is checked.
                var filenames = d.GetFiles(".*");
                if (filenames.Any(file => file.Name == ".noimagefolderscan"))
                {
                    logger.Warn("Skip Folder Tree - " + d.FullName);
                    return;
                }

                var directories = d.GetDirectories();

                foreach (var folder in directories)
                {
                    await ProcessFolderAsync(folder);
                }

                if (filenames.Any(file => file.Name == ".noimagefilescan"))
                {
                    logger.Warn("Skip Folder Files - " + d.FullName);
                    return;
                }

                logger.Warn("Processing Folder - " + d.FullName);

                var files = d.GetFiles();

                foreach (FileInfo ff in files)
                {
                    // Hidden and empty files are dropped first. Only the seven listed extensions,
                    // in any letter case, are counted and processed.
                    if ((ff.Attributes & FileAttributes.Hidden) != 0 || ff.Length == 0) continue;

                    if (ff.Extension.ToLower() != ".jpg"
                     && ff.Extension.ToLower() != ".jpeg"
                     && ff.Extension.ToLower() != ".jfif"
                     && ff.Extension.ToLower() != ".png"
                     && ff.Extension.ToLower() != ".tif"
                     && ff.Extension.ToLower() != ".bmp"
                     && ff.Extension.ToLower() != ".gif") continue;

                    filecount++;
                    // Progress is logged only when cmwebintegrated is set, once for every 1000
                    // candidate files.
                    if (isparams.cmwebintegrated && (filecount % 1000) == 0) logger.Warn($"Processed {filecount} Files");

                    string fname = ff.Name;
                    fname = fname.Substring(0, fname.Length - ff.Extension.Length);

                    logger.Info("Checking File - " + fname);

                    // For customer code PC a trailing _IMG is removed, then a single trailing
                    // underscore for any customer, so AB123_IMG and AB123_ both give AB123. A
                    // picture-number suffix found below replaces this key with a cut of the full
                    // name, losing this trimming.
                    string prefixname = fname;
                    if (prefixname.ToUpper().EndsWith("_IMG") && isparams.CustomerID == "PC") prefixname = prefixname.Substring(0, prefixname.Length - 4);
                    if (prefixname.ToUpper().EndsWith("_")) prefixname = prefixname.Substring(0, prefixname.Length - 1);

                    int pictureNo = 0;
                    string endname;
                    // With forcenumber, a file is skipped unless its name is longer than three
                    // characters and ends in a configured picture-number character followed by a
                    // digit from 1 to 9. That digit less one is the slot, so a suffix digit of 3
                    // gives slot 2, and the key is the name without those two characters.
                    if (isparams.forcenumber)
                    {
                        if (fname.Length <= 3) continue;

                        endname = fname.Substring(fname.Length - 2, 2);
                        if (!startWithPictureNumber(endname) || !int.TryParse(endname.Substring(endname.Length - 1, 1), out pictureNo) || pictureNo < 1 || pictureNo > 9) continue;
                        pictureNo--;
                        prefixname = fname.Substring(0, fname.Length - 2);
                    }
                    else
                    {
                        // Without forcenumber the same suffix is optional, and its digit from 0 to
                        // 9 is used unchanged as the slot. Names of three characters or fewer, or
                        // without the suffix, use slot 0 and the trimmed key.
                        if (fname.Length > 3)
                        {
                            endname = fname.Substring(fname.Length - 2, 2);
                            if (startWithPictureNumber(endname))
                            {
                                if (int.TryParse(endname.Substring(endname.Length - 1, 1), out pictureNo))
                                {
                                    if (pictureNo >= 0 && pictureNo <= 9) prefixname = fname.Substring(0, fname.Length - 2);
                                    else pictureNo = 0;
                                }
                                else pictureNo = 0;
                            }
                        }
                    }

                    // A retry happens only when the first lookup found nothing. Each listed
                    // customer code has its own rule, and other codes get no retry.
                    if (!await ReadDesignAsync(prefixname, ff.FullName, pictureNo))
                    {
                        switch (isparams.CustomerID)
                        {
                            case "PNG":
                                // The W goes in front of the key as already trimmed or cut above,
                                // not the raw file name.
                                prefixname = "W" + prefixname;

                                await ReadDesignAsync(prefixname, ff.FullName, pictureNo);

                                break;
                            case "DCG":
                                // For customer DCG, a name ending "-2" is retried as picture 1 on
                                // the name without the suffix. On a match, the file is renamed to
                                // use "#1", unless a file of that name already exists.
                                if (fname.Length <= 3) continue;

                                endname = fname.Substring(fname.Length - 2, 2);
                                if (endname != "-2") continue;
                                prefixname = fname.Substring(0, fname.Length - 2);
                                pictureNo = 1;
                                if (await ReadDesignAsync(prefixname, ff.FullName, pictureNo))
                                {
                                    if (ff.DirectoryName == null) continue;
                                    string newFileName = Path.Combine(ff.DirectoryName, prefixname + "#1" + ff.Extension);
                                    if (File.Exists(newFileName)) logger.Warn("Not renamed, file exists - " + newFileName);
                                    else File.Move(ff.FullName, newFileName);
                                }

                                break;
                            // A name ending in -3 is retried as slot 2 on the name without those
                            // two characters; any other ending gets no retry.
                            case "NQP":
                                if (fname.Length <= 3) continue;

                                endname = fname.Substring(fname.Length - 2, 2);
                                if (endname != "-3") continue;
                                prefixname = fname.Substring(0, fname.Length - 2);
                                pictureNo = 2;

                                await ReadDesignAsync(prefixname, ff.FullName, pictureNo);

                                break;
                            // The suffixes _1, _2 and _3 map to slots 0, 1 and 2 on the name
                            // without the suffix, so AB123_2 is looked up as AB123 for slot 1.
                            // Other names get no retry.
                            case "PAL":
                                if (fname.Length <= 3) continue;

                                endname = fname.Substring(fname.Length - 2, 2);
                                if (endname == "_1")
                                {
                                    prefixname = fname.Substring(0, fname.Length - 2);
                                    pictureNo = 0;

                                    await ReadDesignAsync(prefixname, ff.FullName, pictureNo);
                                }

                                if (endname == "_2")
                                {
                                    prefixname = fname.Substring(0, fname.Length - 2);
                                    pictureNo = 1;

                                    await ReadDesignAsync(prefixname, ff.FullName, pictureNo);
                                }

                                if (endname != "_3") continue;
                                prefixname = fname.Substring(0, fname.Length - 2);
                                pictureNo = 2;

                                await ReadDesignAsync(prefixname, ff.FullName, pictureNo);

                                break;
                            // Each rule is tried independently, so one file can run several
                            // retries, all into slot 0: a trailing _1 removed, all spaces removed,
                            // and a trailing _LR, -LR or _HR removed.
                            case "TPS":
                                if (fname.Length > 3 && fname.EndsWith("_1"))
                                {
                                    prefixname = fname.Substring(0, fname.Length - 2);
                                    pictureNo = 0;

                                    await ReadDesignAsync(prefixname, ff.FullName, pictureNo);
                                }
                                if (fname.Contains(" "))
                                {
                                    prefixname = fname.Replace(" ", "");
                                    pictureNo = 0;

                                    await ReadDesignAsync(prefixname, ff.FullName, pictureNo);
                                }
                                if (fname.EndsWith("_LR") || fname.EndsWith("-LR") || fname.EndsWith("_HR"))
                                {
                                    prefixname = fname.Substring(0, fname.Length - 3);
                                    pictureNo = 0;

                                    await ReadDesignAsync(prefixname, ff.FullName, pictureNo);
                                }
                                break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Process Folder Error");
            }
        }
        /// <summary>
        /// ScanFolder may list several root folders separated by |. Each is walked in the given
        /// order, and filecount keeps counting across them.
        /// </summary>
        private async Task ScanImagesAsync()
        {
            logger.Info("Scan Folders");

            try
            {
                var folders = isparams.ScanFolder.Split(new char[] { '|' });

                foreach (var folder in folders)
                {
                    logger.Info("Scan Folder " + folder);
                    var dirInfo = new DirectoryInfo(folder);
                    await ProcessFolderAsync(dirInfo);
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Scan Folder for Images Error");
            }

        }

        /// <summary>
        /// Stores the text in the file's shell Comment property, replacing any comment there; the
        /// old value is only logged. Returns false on any error, which makes HashFileAsync turn
        /// stored hashes off.
        /// </summary>
        private static bool UpdateFileHash(string filePath, string hash)
        {
            try
            {
                // Reference the file at <em>filePath</em>
                using ShellObject file = ShellObject.FromParsingName(filePath);
                ShellProperty<string> originalComment = file.Properties.GetProperty<string>(SystemProperties.System.Comment);
                logger.Trace("Current Comment: " + (originalComment.Value ?? "None"));

                using ShellPropertyWriter write = file.Properties.GetPropertyWriter();
                write.WriteProperty(SystemProperties.System.Comment, hash);
                write.Close();
                return true;
            }
            catch (Exception e)
            {
                logger.Error(e, "Error Updating File Hash");
                return false;
            }
        }
        /// <summary>
        /// Returns the file's shell Comment property, or null when it cannot be read. HashFileAsync
        /// treats null, or text not starting "HASH=", as no stored hash.
        /// </summary>
        private static string ReadFileHash(string filePath)
        {
            try
            {
                // Reference the file at <em>filePath</em>
                using ShellObject file = ShellObject.FromParsingName(filePath);
                ShellProperty<string> originalComment = file.Properties.GetProperty<string>(SystemProperties.System.Comment);
                logger.Trace("Comment: " + (originalComment.Value ?? "None"));
                return originalComment.Value;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
