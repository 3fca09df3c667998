/*
 * Exports every picture stored in STCKPICT for each STCKHEAD row to a JPEG file in ScanFolder,
 * named from the design and the picture number. Each file's write, access and creation times are
 * set to the picture's stored FileDate. Any exception ends the whole export and is logged as
 * fatal.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Threading.Tasks;
using CardManager.CMConfiguration;
using NLog;

namespace ImageScannerDll
{
    internal class ImageExtract
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly isparameters isparams;

        private const int TIMEOUT = 1800;
        private readonly string _DSN;

        public ImageExtract(isparameters _isparams)
        {
            isparams = _isparams;

            var cmConnection = new CMConnection
            {
                UpdateAppSettingsFromRegistry = false,
                AllowAppSettings = true,
                AllowRegistry = true
            };
            cmConnection.LoadConnection(isparams.CompanyLetter);
            cmConnection.LoadImagesPath(isparams.CompanyLetter);
            _DSN = cmConnection.BuilddotNet();
        }

        public async Task runAsync()
        {
            try
            {
                // Only the first character of PictureNumber is kept. An empty value makes
                // Substring throw, which ends the run through the catch below.
                isparams.PictureNumber = isparams.PictureNumber.Substring(0, 1);
                using (var con = new SqlConnection(_DSN))
                {
                    con.Open();
                    using (
                        var comm =
                            new SqlCommand(
                                @"SELECT s.Season, s.Design, s.UID, p.PictureID, p.Picture, p.FileDate FROM dbo.STCKHEAD s INNER JOIN dbo.STCKPICT p on s.UID = p.uid order by s.uid, p.pictureID",
                                con))
                    {
                        comm.CommandTimeout = TIMEOUT;
                        var dr = await comm.ExecuteReaderAsync();
                        while (dr.Read())
                        {
                            var Design = dr.GetString(1);
                            var pictureID = dr.GetInt16(3);
                            var FileDate = dr.GetDateTime(5);
                            // Retrieve the picture bytes from field 4.

                            var iSize = dr.GetBytes(4, 0L, null, 0, 0);
                            var destbuf = new byte[iSize];
                            dr.GetBytes(4, 0L, destbuf, 0,
                                (int)iSize);

                            var picturenumber = pictureID;
                            // IDs 10 to 19 map to the same numbers as 0 to 9, so both sets produce
                            // the same file names apart from the "L" suffix.
                            if (picturenumber >= 10) picturenumber -= 10;

                            // With PictureNumber "P" and picturenumber 2, the result is "P2", or
                            // "P3" under forcenumber. Picture 0 gives "" normally and "P1" under
                            // forcenumber.
                            var photoid = isparams.forcenumber
                                ? isparams.PictureNumber + Convert.ToString(picturenumber + 1)
                                : picturenumber > 0
                                    ? isparams.PictureNumber + Convert.ToString(picturenumber)
                                    : "";


                            // IDs under 10 get the "L" suffix when ExtractImagesAll is set. For
                            // example, design D1 with ID 2 becomes "D1P2L.jpg", while ID 12
                            // becomes "D1P2.jpg".
                            var PictureAdd = isparams.ExtractImagesAll && pictureID < 10 ? "L" : ""; // large image
                            // IDs of 20 or more, and negative ones, fall outside 0 to 9 and are
                            // not written.
                            if (picturenumber >= 0 && picturenumber <= 9)
                            {
                                var FileName = Design + photoid + PictureAdd + ".jpg";
                                logger.Trace("Image Extracting Run " + FileName);

                                FileName = Path.Combine(isparams.ScanFolder, FileName);

                                // File.Create overwrites any existing file with the same name.
                                using (var fs = new BinaryWriter(File.Create(FileName)))
                                {
                                    fs.Write(destbuf);
                                    fs.Flush();
                                    fs.Close();
                                }

                                // The times are set after writing, because writing the file resets
                                // them to the current time.
                                File.SetLastWriteTime(FileName, FileDate);
                                File.SetLastAccessTime(FileName, FileDate);
                                File.SetCreationTime(FileName, FileDate);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Fatal(ex, "Image Extract Run Error");
            }
        }
    }
}
