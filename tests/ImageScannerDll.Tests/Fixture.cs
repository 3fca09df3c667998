using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using CardManager.AppSetting;
using Exponential.Shared.Utility;
using Xunit;

// The program keeps its options in static fields, so runs must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ImageScannerDll.Tests
{
    /// <summary>Starts the SQL Server stand-in (stubs/SqlServer) on a free loopback port.</summary>
    public sealed class StandIn : IDisposable
    {
        private readonly Process process;
        public int Port { get; }
        public string DataFolder { get; } = NewFolder();

        public StandIn()
        {
            string dll = typeof(StandIn).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "SqlServerStandIn").Value;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {Port} \"{DataFolder}\"") { UseShellExecute = false, RedirectStandardOutput = true });
            process.StandardOutput.ReadLine(); // it prints one line once it listens
        }

        public void Dispose() => process.Kill();

        public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ist-" + Guid.NewGuid().ToString("N"))).FullName;
    }

    [CollectionDefinition("database")]
    public class DatabaseCollection : ICollectionFixture<StandIn>
    {
    }

    /// <summary>
    /// A company of its own for one test: a new database made from the shipped schema, a
    /// settings file pointing at it with an encrypted password, and an empty image folder.
    /// </summary>
    public class Company
    {
        public string Folder { get; } = StandIn.NewFolder();
        public string Images { get; }
        public string Settings { get; }
        private readonly string dsn;

        public Company(StandIn server)
        {
            Images = Directory.CreateDirectory(Path.Combine(Folder, "images")).FullName;
            Settings = Path.Combine(Folder, "settings.xml");
            string database = "db" + Guid.NewGuid().ToString("N");
            dsn = $"Data Source=127.0.0.1,{server.Port};Initial Catalog={database};User ID=sa;Password=pw";
            Exec(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sql", "schema.sql")));
            // The password is passed in plain text; WriteSettings encrypts it in the form
            // LoadConnection decrypts.
            WriteSettings(Settings, "A", $"127.0.0.1,{server.Port}", database, "pw", Images);
        }

        public static void WriteSettings(string file, string company, string server, string database, string password, string imagePath)
        {
            var settings = new AppSettings(file);
            var connection = settings.NewConnection("SQL");
            settings.AddAttribute(connection, "Server", server);
            settings.AddAttribute(connection, "Database", database);
            settings.AddAttribute(connection, "User", "sa");
            settings.AddAttribute(connection, "Password", Crypto.StringEncrypt(password));
            settings.SetConnection(company, connection);
            settings.SaveValue(company, "ImagePath", imagePath);
            settings.SaveSettings();
        }

        /// <summary>Runs the program's own entry point with this company's settings.</summary>
        public void Run(params string[] args)
        {
            // The settings file goes in as /A: ahead of the test's own switches. The null target
            // is needed because the entry point is static. Any exception from the program arrives
            // wrapped in TargetInvocationException.
            typeof(isparameters).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "/A:" + Settings }.Concat(args).ToArray() });
        }

        private SqlCommand Command(SqlConnection connection, string sql, object[] values)
        {
            var command = new SqlCommand(sql, connection);
            // Values bind to @p0, @p1 and so on in argument order, so SQL text must use those
            // names.
            for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i]);
            return command;
        }

        public void Exec(string sql, params object[] values)
        {
            using var connection = new SqlConnection(dsn);
            connection.Open();
            using var command = Command(connection, sql, values);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Reads only the first result set, with DBNull for NULL columns.
        /// </summary>
        public List<object[]> Rows(string sql, params object[] values)
        {
            using var connection = new SqlConnection(dsn);
            connection.Open();
            using var command = Command(connection, sql, values);
            using var reader = command.ExecuteReader();
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>Adds an item to STCKHEAD.</summary>
        public void Item(int uid, string design, string barcode = null)
        {
            Exec("INSERT INTO dbo.STCKHEAD (UID, Season, Design, BARCODE) VALUES (@p0, 'S1', @p1, @p2)", uid, design, (object)barcode ?? DBNull.Value);
        }

        /// <summary>Writes a PNG of the given size, under the image folder.</summary>
        public string Image(string name, int width = 1600, int height = 1200, Color? color = null)
        {
            string path = Path.Combine(Images, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var bitmap = new Bitmap(width, height);
            // Bitmap.Save without a format writes PNG for a new bitmap, whatever the extension.
            using (var graphics = Graphics.FromImage(bitmap)) graphics.Clear(color ?? Color.SteelBlue);
            bitmap.Save(path);
            return path;
        }

        /// <summary>STCKPICT rows of an item: picture id to (picture, file date, hash, picture date).</summary>
        public Dictionary<short, object[]> Pictures(int uid)
        {
            // The key is cast to short, so PictureID must come back as a 16-bit value; the other
            // four columns become the value array in query order.
            return Rows("SELECT PictureID, Picture, FileDate, HASH, PicDate FROM dbo.STCKPICT WHERE uid = @p0", uid)
                .ToDictionary(r => (short)r[0], r => r.Skip(1).ToArray());
        }

        public static Size SizeOf(object picture)
        {
            using var image = System.Drawing.Image.FromStream(new MemoryStream((byte[])picture));
            // Fails the calling test unless the stored bytes are a JPEG, whatever format the
            // source file had.
            Assert.Equal(System.Drawing.Imaging.ImageFormat.Jpeg, image.RawFormat);
            return image.Size;
        }
    }
}
