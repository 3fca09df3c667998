/*
 * Tests for the card-manager configuration layer. They cover company connection details read from
 * an XML settings file or, when that file is absent, from per-company registry keys under the
 * current user. They also check how AppSettings replaces and saves entries, and which argument
 * sets isparameters.Parse rejects. Tests that call Parse or InitAppSettings choose the settings
 * file before connecting, so the order of calls inside each test matters.
 */
using System.Data.SqlClient;
using System.IO;
using CardManager.AppSetting;
using CardManager.CMConfiguration;
using Exponential.Shared.Utility;
using Microsoft.Win32;
using Xunit;

namespace ImageScannerDll.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Turns on both the settings file and the registry as sources, loads the company and
        /// parses the built string so tests can assert each field separately; updateFromRegistry
        /// makes the load copy registry values into the settings file.
        /// </summary>
        private static SqlConnectionStringBuilder Connect(string company, bool updateFromRegistry = false)
        {
            var connection = new CMConnection { UpdateAppSettingsFromRegistry = updateFromRegistry, AllowAppSettings = true, AllowRegistry = true };
            connection.LoadConnection(company);
            return new SqlConnectionStringBuilder(connection.BuilddotNet());
        }

        [Fact]
        public void CompanyConnection_IsReadFromTheSettingsFileNamedByA()
        {
            string file = Path.Combine(StandIn.NewFolder(), "settings.xml");
            Company.WriteSettings(file, "B", "dbhost,1433", "CM_B", "s3cret", "/srv/images");

            // The /A argument names the file that the later Connect and LoadImagesPath read, so
            // Parse has to run first and succeed.
            Assert.True(new isparameters().Parse(new[] { "/A:" + file, "/D:b" }));

            var dsn = Connect("B");
            Assert.Equal("dbhost,1433", dsn.DataSource);
            Assert.Equal("CM_B", dsn.InitialCatalog);
            Assert.Equal("sa", dsn.UserID);
            Assert.Equal("s3cret", dsn.Password);
            var images = new CMConnection { AllowAppSettings = true, AllowRegistry = true };
            images.LoadImagesPath("B");
            Assert.Equal("/srv/images", images.ImagePath);
        }

        [Fact]
        public void CompanyConnection_FallsBackToTheRegistryAndCanCopyItIntoTheSettings()
        {
            string file = Path.Combine(StandIn.NewFolder(), "settings.xml");
            // The file is named but not yet written, so the company's details have to come from
            // the registry key below.
            CMConnection.InitAppSettings(file);
            // The registry holds the password encrypted; the plain text asserted later shows that
            // Connect decrypts it.
            string encrypted = Crypto.StringEncrypt("regpass");
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\CardManager\R"))
            {
                key.SetValue("Server", "regserver");
                key.SetValue("Database", "CM_R");
                key.SetValue("User", "reguser");
                key.SetValue("Password", encrypted);
                key.SetValue("ImagePath", "/reg/images");
            }

            var dsn = Connect("R");
            Assert.Equal("regserver", dsn.DataSource);
            Assert.Equal("regpass", dsn.Password);
            // A plain registry load must not create the settings file.
            Assert.False(File.Exists(file));

            Connect("R", updateFromRegistry: true);
            var saved = new AppSettings(file).GetConnection("R", "SQL");
            Assert.Equal("CM_R", saved.Attributes["Database"].Value);
            // The copied password stays in its encrypted form.
            Assert.Equal(encrypted, saved.Attributes["Password"].Value);

            var images = new CMConnection { AllowAppSettings = true, AllowRegistry = true };
            images.LoadImagesPath("R");
            Assert.Equal("/reg/images", images.ImagePath);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\CardManager\R");
        }

        [Fact]
        public void AppSettings_AddsReplacesAndSavesValuesAndConnections()
        {
            string file = Path.Combine(StandIn.NewFolder(), "settings.xml");
            // A key holding both an apostrophe and double quotes checks that saving and lookup
            // cope with either quote character.
            const string quoted = "it's \"quoted\"";
            var settings = new AppSettings(file);
            settings.SaveValue("A", quoted, "first");
            // Saving the same key again replaces the value, so the reload returns "second".
            settings.SaveValue("A", quoted, "second");
            foreach (string server in new[] { "one", "two" })
            {
                var node = settings.NewConnection("SQL");
                settings.AddAttribute(node, "Server", server);
                // Setting a second SQL connection for the same company replaces the first, which
                // leaves "two" as the Server and a single Connection node.
                settings.SetConnection("A", node);
            }
            Assert.True(settings.SaveSettings());

            var reloaded = new AppSettings(file);
            Assert.Equal("second", reloaded.GetValue("A", quoted));
            Assert.Equal("two", reloaded.GetConnection("A", "SQL").Attributes["Server"].Value);
            Assert.Single(reloaded.GetConnection("A", "SQL").ParentNode.SelectNodes("Connection"));
            // A key that was never saved reads back as null.
            Assert.Null(reloaded.GetValue("A", "missing"));
        }

        /// <summary>
        /// Each row is an argument set Parse must refuse, including an /A path that does not exist
        /// and a /? request.
        /// </summary>
        [Theory]
        [InlineData("/PA:x", "/US:X")]
        [InlineData("/UA:Y")]
        [InlineData("/S:in", "/X:out")]
        [InlineData("/A:/no/such/settings.xml", "/S:in")]
        [InlineData("/?", "/S:in")]
        public void Parse_RefusesAndNothingRuns(params string[] args)
        {
            Assert.False(new isparameters().Parse(args));
        }
    }
}
