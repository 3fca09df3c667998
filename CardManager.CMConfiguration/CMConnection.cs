/*
 * Loads a company's SQL connection fields and image path. It tries the XML settings first and the
 * current user's registry second, and each source is switched on by its own flag. LoadConnection
 * fills private fields that BuilddotNet turns into an SqlClient connection string, so it must run
 * first; otherwise every part of that string is empty. InitAppSettings is static and redirects
 * every instance that opens settings afterwards.
 */
using System;
using System.Data.SqlClient;
using System.Xml;
using CardManager.AppSetting;
using Exponential.Shared.Utility;
using Microsoft.Win32;

namespace CardManager.CMConfiguration
{
    /// <summary>
    /// Reads a company's database connection and image path from the XML settings
    /// (Connection ID="SQL" with Server, Database, User and an encrypted Password; Setting
    /// ID="ImagePath"), with the registry key HKCU\Software\CardManager\&lt;company&gt; as fallback.
    /// </summary>
    public class CMConnection
    {
        private const string ConnectionName = "SQL";
        private const string RegistryPath = @"Software\CardManager\";
        /// <summary>
        /// Null until InitAppSettings runs, which makes OpenSettings fall back to AppSettings'
        /// parameterless constructor.
        /// </summary>
        private static string appDataFile;

        public bool UpdateAppSettingsFromRegistry { get; set; }
        public bool AllowAppSettings { get; set; }
        public bool AllowRegistry { get; set; }
        public string ImagePath { get; private set; }

        private string server = "", database = "", user = "", password = "";

        /// <summary>
        /// Later connections read this settings file instead of the default one.
        /// </summary>
        public static void InitAppSettings(string appDataFile)
        {
            CMConnection.appDataFile = appDataFile;
        }

        private static AppSettings OpenSettings()
        {
            return appDataFile == null ? new AppSettings() : new AppSettings(appDataFile);
        }

        /// <summary>
        /// Returns true when either source supplied the fields. With a flag off and the other
        /// source empty, or no node and no key, it returns false and keeps the fields from any
        /// earlier call.
        /// </summary>
        public bool LoadConnection(string companyLetter)
        {
            AppSettings settings = AllowAppSettings ? OpenSettings() : null;
            XmlNode node = settings?.GetConnection(companyLetter, ConnectionName);
            if (node?.Attributes != null)
            {
                server = node.Attributes["Server"]?.Value ?? "";
                database = node.Attributes["Database"]?.Value ?? "";
                user = node.Attributes["User"]?.Value ?? "";
                password = Crypto.StringDecrypt(node.Attributes["Password"]?.Value ?? "");
                return true;
            }
            if (!AllowRegistry) return false;
            using RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath + companyLetter);
            if (key == null) return false;
            server = (string)key.GetValue("Server", "");
            database = (string)key.GetValue("Database", "");
            user = (string)key.GetValue("User", "");
            // The still-encrypted value is kept so the copy written to settings below has the same
            // encrypted form that the XML branch decrypts.
            string storedPassword = (string)key.GetValue("Password", "");
            password = Crypto.StringDecrypt(storedPassword);
            if (UpdateAppSettingsFromRegistry)
            {
                // Settings are opened here even when AllowAppSettings is off, so the registry
                // values are still copied into the file.
                settings ??= OpenSettings();
                XmlNode conNode = settings.NewConnection(ConnectionName);
                settings.AddAttribute(conNode, "Server", server);
                settings.AddAttribute(conNode, "Database", database);
                settings.AddAttribute(conNode, "User", user);
                settings.AddAttribute(conNode, "Password", storedPassword);
                settings.SetConnection(companyLetter, conNode);
                settings.SaveSettings();
            }
            return true;
        }

        public string BuilddotNet()
        {
            return new SqlConnectionStringBuilder { DataSource = server, InitialCatalog = database, UserID = user, Password = password }.ConnectionString;
        }

        public void LoadImagesPath(string companyLetter)
        {
            ImagePath = AllowAppSettings ? OpenSettings().GetValue(companyLetter, "ImagePath") : null;
            // The registry is read only when settings gave no path; a missing key leaves ImagePath
            // null.
            if (ImagePath != null || !AllowRegistry) return;
            using RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath + companyLetter);
            ImagePath = (string)key?.GetValue("ImagePath");
        }
    }
}
