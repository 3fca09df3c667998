/*
 * Scans one or more folder trees for image files whose name, minus its extension, matches an
 * ARTWORK row, and refreshes that row's stored image when the file is newer. Each root comes from
 * the '|'-separated ScanFolder setting and is walked depth-first, with dot-named marker files able
 * to skip a whole tree or just one folder's files. For each match, the file is scaled down,
 * re-encoded as JPEG at the configured quality and written back with its path and write time.
 * Every level catches and logs its own errors, so one bad file or folder does not stop the scan of
 * the rest.
 */
#region Imports

using System;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CardManager.CMConfiguration;
using NLog;

#endregion

namespace ImageScannerDll
{
    internal class ArtworkScanner
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly isparameters _isparams;
        /// <summary>
        /// The codec and its one quality parameter are built once in the constructor and reused for
        /// every image saved in CreateImageAsync.
        /// </summary>
        private readonly ImageCodecInfo ImgEncoder;
        private readonly EncoderParameters myEncoderParameters;
        private readonly string _DSN;
        private readonly string _ImagePath;


        /// <summary>
        /// Counts accepted image files across the whole run, over every root and subfolder, and is
        /// never reset.
        /// </summary>
        private int filecount;

        /// <summary>
        /// Command timeout in seconds, applied to both the lookup and the update.
        /// </summary>
        private const int TIMEOUT = 1800;

        public ArtworkScanner(isparameters isparams)
        {
            _isparams = isparams;
            var cmConnection = new CMConnection
            {
                UpdateAppSettingsFromRegistry = false,
                AllowAppSettings = true,
                AllowRegistry = true
            };
            cmConnection.LoadConnection(isparams.CompanyLetter);
            // Connection string for the company picked by CompanyLetter, used to open a new
            // connection for every lookup and update.
            _DSN = cmConnection.BuilddotNet();
            _ImagePath = isparams.ScanFolder;
            //Initialize the image decoders for saving image 
            ImgEncoder = GetEncoder(ImageFormat.Jpeg);
            myEncoderParameters = new EncoderParameters(1);
            myEncoderParameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)isparams.Quality);
        }

        private static ImageCodecInfo GetEncoder(ImageFormat format)
        {
            // Returns the first codec whose format GUID matches, or null when none does.
            return ImageCodecInfo.GetImageDecoders()
                .FirstOrDefault(codec => codec.FormatID == format.Guid);
        }

        public async Task runAsync()
        {
            logger.Info("Artwork Scan Folders");
            try
            {
                //Main function to initialize the folder scanning process.

                var ArtworkFolders = _isparams.ScanFolder.Split('|');
                foreach (var a in ArtworkFolders)
                {
                    logger.Info("Artwork Scan Folder " + a);
                    var d = new DirectoryInfo(a);
                    await ProcessFolderAsync(d);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Scan Folder for Images Error");
            }
        }

        private async Task ProcessFolderAsync(DirectoryInfo d)
        {
            try
            {
                // Only dot-named files are listed here, because the two marker files are checked
                // before any real work.
                var files = d.GetFiles(".*");
                if (files.Any(file => file.Name == ".noimagefolderscan"))
                {
                    logger.Warn("Skip Folder Tree - " + d.FullName);
                    return;
                }

                var subfolders = d.GetDirectories();
                // Subfolders are handled before this folder's own files, so .noimagefilescan skips
                // only this folder's images and still lets the scan descend into its subfolders.
                foreach (var subfolder in subfolders) await ProcessFolderAsync(subfolder);

                if (files.Any(file => file.Name == ".noimagefilescan"))
                {
                    logger.Warn("Skip Folder Files - " + d.FullName);
                    return;
                }

                logger.Warn("Processing Folder - " + d.FullName);
                var fi = d.GetFiles();

                foreach (var f in fi)
                {
                    //Skip Invisible and zero length files
                    if (((f.Attributes & FileAttributes.Hidden) != 0) || (f.Length == 0)) continue;
                    //The main process of resizing and renameing the style.
                    if (f.Extension.ToLower() != ".jpg" &&
                        f.Extension.ToLower() != ".jpeg" &&
                        f.Extension.ToLower() != ".jfif" &&
                        f.Extension.ToLower() != ".png" &&
                        f.Extension.ToLower() != ".tif" &&
                        f.Extension.ToLower() != ".bmp" &&
                        f.Extension.ToLower() != ".gif") continue;
                    filecount++;

                    // With cmwebintegrated set, progress is logged at 1000, 2000 and so on,
                    // counted over the whole run.
                    if (_isparams.cmwebintegrated && filecount % 1000 == 0)
                        logger.Warn(
                            $"Processed {filecount} Files");
                    var name = f.Name;
                    // Strips the extension to get the lookup key, so "AB123.JPG" becomes "AB123".
                    name = name.Substring(0, name.Length - f.Extension.Length);
                    logger.Info("Checking File - " + name);
                    await ReadArtworkAsync(name, f.FullName);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Process Folder Error");
            }
        }

        private async Task<bool> ReadArtworkAsync(string prefix, string strPictureName)
        {
            try
            {
                // Opens a fresh connection for every image file.
                using (var con = new SqlConnection(_DSN))
                {
                    await con.OpenAsync();
                    var uid = 0;
                    var FileDate = DateTime.Now;
                    var sql =
                        @"SELECT UID, [FILEDATE] FROM dbo.ARTWORK WHERE ARTWORK = @Artwork";
                    using (var comm = new SqlCommand(sql, con))
                    {
                        comm.CommandTimeout = TIMEOUT;
                        comm.Parameters.AddWithValue("@Artwork", prefix);
                        using (var dr = await comm.ExecuteReaderAsync())
                        {
                            // Only the first matching row is used. When no row matches, the file
                            // is left alone.
                            if (dr.Read())
                            {
                                FileDate = dr.GetDateTime(1);
                                uid = dr.GetInt32(0);
                                logger.Trace(string.Format("Found Design {0} {1}", prefix, FileDate));
                                await LoadImageAsync(prefix, uid, strPictureName, FileDate);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Read Artwork Error");
            }

            // Returns false on every path, whether or not an image was loaded.
            return false;
        }

        private async Task LoadImageAsync(string Artwork, int uid, string strPictureName, DateTime filedate)
        {
            try
            {
                var FI = new FileInfo(strPictureName);
                // Checked again because the file can go away between the folder listing and this
                // call.
                if (!FI.Exists) //Ignore when file is missing.
                {
                    logger.Info(string.Format("LoadImage {0} {1} File Missing", Artwork, uid));
                    return;
                }

                logger.Trace(string.Format("LoadImage {0} {1}", Artwork, uid));
                var modDate = FI.LastWriteTime;


                var LX = _isparams.LargeWidth;


                // Forced mode rewrites every matched image, whatever its dates are.
                if (_isparams.forceupdate)
                {
                    logger.Warn(string.Format("Updating Image {0} {1} Force update", Artwork, uid));
                    await CreateImageAsync(strPictureName, LX, uid, modDate);
                    return;
                }

                // Updates when the file is more than 3605 seconds newer than the stored FILEDATE,
                // or when the stored date is before 1990. For example, a file written two hours
                // after the stored date gives 7200 > 3605, so it is updated. A file older than the
                // stored date gives a negative span and is skipped.
                var ts = modDate.Subtract(filedate);
                if (ts.TotalSeconds > 3605 || (filedate.Year < 1990))
                {
                    logger.Warn(string.Format("Updating Image {0} {1} {2} {3} {4}", Artwork, uid, filedate, modDate,
                        ts.TotalSeconds));
                    await CreateImageAsync(strPictureName, LX, uid, modDate);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error Loading Images");
            }
        }

        private async Task CreateImageAsync(string strPictureName, int LX, int uid, DateTime modDate)
        {
            byte[] destBytes = null;
            try
            {
                // If the file cannot be loaded or encoded, the error is logged and the method
                // returns before the database is touched.
                using (var image = Image.FromFile(strPictureName))
                {
                    int width, height;

                    // Caps the shorter side at LX and keeps the aspect ratio. Square images take
                    // the else branch. With LX = 800, a 3000x4000 portrait becomes 800x1066 and a
                    // 4000x3000 landscape becomes 1066x800. Images already within LX keep their
                    // size.
                    if (image.Width < image.Height)
                    {
                        var orgWidth = image.Width;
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
                        var orgHeight = image.Height;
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

                    using (var memoryStream = new MemoryStream())
                    {
                        using (var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb))
                        {
                            using (var graphics = Graphics.FromImage(bitmap))
                            {
                                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                using var fillBrush = new SolidBrush(Color.White);

                                // The white fill comes first, so transparent areas of PNG or GIF
                                // sources come out white in the JPEG.
                                graphics.FillRectangle(fillBrush, 0, 0,
                                    bitmap.Width,
                                    bitmap.Height);
                                graphics.DrawImage(image, 0, 0, bitmap.Width, bitmap.Height);
                                bitmap.Save(memoryStream, ImgEncoder, myEncoderParameters);
                            }
                        }

                        // destBytes is set only after the bitmap has been fully saved, so the
                        // update below runs only with a complete image.
                        destBytes = memoryStream.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error Loading Images");
                return;
            }

            try
            {
                // FILEDATE is set to the file's write time, so the next scan sees a zero span and
                // skips the file until it changes again.
                using (var con = new SqlConnection(_DSN))
                {
                    await con.OpenAsync();
                    using (var comm =
                           new SqlCommand(
                               @"UPDATE dbo.ARTWORK set [IMAGE] = @Picture, [FILEDATE] = @ImageDate, [FILENAME] = @Filename where UID = @uid",
                               con))
                    {
                        comm.CommandTimeout = TIMEOUT;
                        comm.Parameters.AddWithValue("@uid", uid);
                        comm.Parameters.AddWithValue("@Picture", destBytes);
                        comm.Parameters.AddWithValue("@Filename", strPictureName);
                        comm.Parameters.AddWithValue("@ImageDate", modDate);

                        await comm.ExecuteNonQueryAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error Loading Images Update");
            }
        }
    }
}
