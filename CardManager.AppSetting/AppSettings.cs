using System;
using System.IO;
using System.Xml;

namespace CardManager.AppSetting
{
    /// <summary>
    /// Keeps per-company settings and connection elements in one in-memory XML document, which is
    /// written back to disk only through SaveSettings and only when something has been marked
    /// changed.
    /// </summary>
    public class AppSettings
    {
        /// <summary>
        /// Gates only the Trace calls; Error logging in the catch blocks happens whatever this flag
        /// holds.
        /// </summary>
        public static bool EnableLogging = false;

        private readonly string appDataFile;

        private readonly XmlDocument xmlDoc = new XmlDocument();

        /// <summary>
        /// Dirty flag set by LoadSettings when no file exists, by SaveValue and by SetConnection,
        /// and cleared only after a successful write in SaveSettings.
        /// </summary>
        private bool blnChanged;

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public AppSettings()
        {
            // Settings go under a CardManager subfolder of the machine-wide application data
            // folder, which is created first if it is missing.
            string CMFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            {
                CMFolder = Path.Combine(CMFolder, "CardManager");
                if (!Directory.Exists(CMFolder))
                {
                    if (EnableLogging) logger.Trace("Creating appFolder " + CMFolder);
                    Directory.CreateDirectory(CMFolder);
                }
                appDataFile = Path.Combine(CMFolder, "CMSettings.xml");
                if (EnableLogging) logger.Trace("Using file " + appDataFile + " for app settings");
                LoadSettings();
            }
        }

        /// <summary>
        /// The given path is used as is, and no folder is created for it.
        /// </summary>
        public AppSettings(String AppDataFile)
        {
            appDataFile = AppDataFile;
            if (EnableLogging) logger.Trace("Using file " + appDataFile + " for app settings");

            LoadSettings();
        }

        public string GetDataFilePath => appDataFile;

        public bool LoadSettings()
        {
            try
            {
                // When the file is missing, an empty Settings root is loaded and the document is
                // marked changed, so the first SaveSettings call writes the file even if no value
                // was set.
                if (File.Exists(appDataFile))
                    xmlDoc.Load(appDataFile);
                else
                {
                    xmlDoc.LoadXml("<Settings></Settings>");
                    blnChanged = true;
                }
                return true;
            }
            catch (Exception e)
            {
                logger.Error(e,"Unable to load settings from " + appDataFile);
                return false;
            }
        }

        /// <summary>
        /// Builds an XPath string literal that matches the value exactly. O'Neil has no double
        /// quote, so it becomes "O'Neil". The value a'b"c has both quote kinds, so it becomes
        /// concat('a',"'",'b"c'). A null value becomes the empty literal ''.
        /// </summary>
        private static string XPathLiteral(String value)
        {
            if (value == null)
                return "''";
            if (!value.Contains("'"))
                return "'" + value + "'";
            if (!value.Contains("\""))
                return "\"" + value + "\"";
            return "concat('" + value.Replace("'", "',\"'\",'") + "')";
        }

        private XmlNode FindCompanyNode(String Company)
        {
            try
            {
                // The document's first child is treated as the Settings root, and new company
                // elements are appended to it.
                XmlNode docNode = xmlDoc.FirstChild;
                if (docNode == null)
                    return null;

                // A root with no children cannot hold the company, so the search is skipped and a
                // new element is created at once.
                if (docNode.HasChildNodes)
                {
                    // The leading // searches the whole document, not just the root's direct
                    // children.
                    var xpath = "//CMCompany[@Company=" + XPathLiteral(Company) + "]";
                    XmlNode companyNode = xmlDoc.SelectSingleNode(xpath);
                    if (companyNode != null)
                    {
                        if (EnableLogging) logger.Trace("Find Company Node Existing Company=" + Company);
                        return companyNode;
                    }
                }
                // When no company element is found, one is created and appended. Lookups such as
                // GetValue and GetConnection therefore add an empty company element as a side
                // effect, without setting blnChanged.
                XmlElement newCompanyNode = xmlDoc.CreateElement("CMCompany");
                XmlAttribute NodeCompany = xmlDoc.CreateAttribute("Company");
                NodeCompany.Value = Company;
                newCompanyNode.Attributes?.Append(NodeCompany);
                docNode.AppendChild(newCompanyNode);
                if (EnableLogging) logger.Trace("Find Company Node New Company=" + Company);
                return newCompanyNode;
            }
            catch (Exception e)
            {
                logger.Error(e, "Find Company Node Failed Company="+Company);
                return null;
            }
        }

        public bool SaveValue(String Company, String SetName, String Value)
        {
            try
            {
                XmlNode companyNode = FindCompanyNode(Company);
                if (companyNode == null)
                    return false;
                if (companyNode.HasChildNodes)
                {
                    // The relative path matches only direct Setting children of this company whose
                    // ID attribute equals SetName.
                    XmlNode setNode = companyNode.SelectSingleNode("Setting[@ID=" + XPathLiteral(SetName) + "]");
                    if (setNode != null)
                    {
                        // If the matched Setting has no Value attribute, the indexer yields null
                        // and the assignment throws; the catch then returns false.
                        if (setNode.Attributes != null) setNode.Attributes["Value"].Value = Value;
                        blnChanged = true;
                        if (EnableLogging) logger.Trace("Save Value Existing Company=" + Company + " SetName=" + SetName + " nodevalue=" + Value);
                        return true;
                    }
                }
                XmlElement settingNode = xmlDoc.CreateElement("Setting");
                XmlAttribute NodeID = xmlDoc.CreateAttribute("ID");
                NodeID.Value = SetName;
                settingNode.Attributes?.Append(NodeID);
                XmlAttribute NodeValue = xmlDoc.CreateAttribute("Value");
                NodeValue.Value = Value;
                settingNode.Attributes?.Append(NodeValue);
                companyNode.AppendChild(settingNode);
                if (EnableLogging) logger.Trace("Save Value New Company=" + Company + " SetName=" + SetName + " nodevalue=" + Value);
                blnChanged = true;
                return true;
            }
            catch (Exception e)
            {
                logger.Error(e, "Save Value Failed Company=" + Company + " SetName=" + SetName + " nodevalue=" + Value);
                return false;
            }
        }

        /// <summary>
        /// Returns a detached element owned by this document, so it can later be appended under a
        /// company node. Callers add attributes with AddAttribute and then store the element with
        /// SetConnection.
        /// </summary>
        public XmlNode NewConnection(String ConnectionName)
        {
            XmlElement conNode = xmlDoc.CreateElement("Connection");
            XmlAttribute NodeConnectionName = xmlDoc.CreateAttribute("ID");
            NodeConnectionName.Value = ConnectionName;
            conNode.Attributes?.Append(NodeConnectionName);
            return conNode;
        }

        public void AddAttribute(XmlNode conNode, String attName, String attValue)
        {
            if (conNode == null)
                return;
            // When the node already has an attribute with this name, appending the new one
            // replaces it.
            XmlAttribute NodeResource = xmlDoc.CreateAttribute(attName);
            NodeResource.Value = attValue;
            conNode.Attributes?.Append(NodeResource);
        }

        public XmlNode GetConnection(String Company,String ConnectionName)
        {
            try
            {
                XmlNode companyNode = FindCompanyNode(Company);
                if (companyNode == null)
                    return null;
                if (!companyNode.HasChildNodes)
                    return null;
                // Returns null when no Connection child has the requested ID.
                return companyNode.SelectSingleNode("Connection[@ID=" + XPathLiteral(ConnectionName) + "]");
            }
            catch (Exception e)
            {
                logger.Error(e, "Get Connection Failed Company=" + Company + " ConnectionName=" + ConnectionName);
                return null;
            }
        }

        public void SetConnection(String Company, XmlNode conNode)
        {
            // Unlike the other public methods, this one catches no exceptions.
            XmlNode companyNode = FindCompanyNode(Company);
            // An element without an attribute collection gets the empty string as its ID for the
            // lookup below.
            String ConnectionName = conNode.Attributes?["ID"].Value ?? "";
            if (companyNode.HasChildNodes)
            {
                XmlNode exNode = GetConnection(Company,ConnectionName);
                if (exNode != null) {
                    // An identical existing connection is left in place, but the document is still
                    // marked changed.
                    if (exNode.OuterXml == conNode.OuterXml)
                    {
                        blnChanged = true;
                        return;
                    }

                    // A differing connection is removed and the new one appended, so the replaced
                    // connection moves to the end of the company's children.
                    companyNode.RemoveChild(exNode);
                    companyNode.AppendChild(conNode);
                    blnChanged = true;
                    return;
                }
            }
            companyNode.AppendChild(conNode);
            blnChanged = true;
        }

        /// <summary>
        /// Returns null when the company has no children or no Setting with this ID exists.
        /// </summary>
        public String GetValue(String Company, String SetName) {
            XmlNode companyNode = FindCompanyNode(Company);
            if (!companyNode.HasChildNodes) return null;

            XmlNode setNode = companyNode.SelectSingleNode("Setting[@ID=" + XPathLiteral(SetName) + "]");
            String nodevalue = setNode?.Attributes?["Value"].Value;
            if (EnableLogging) logger.Trace("Get Value Company=" + Company + " SetName=" + SetName + " nodevalue=" + nodevalue);
            return nodevalue;
        }

        public bool SaveSettings()
        {
            try
            {
                // Skips the disk write when nothing changed and still reports success.
                if (!blnChanged)
                    return true;
                xmlDoc.Save(appDataFile);
                // The flag is cleared only after Save succeeds, so a failed write is attempted
                // again on the next call.
                blnChanged = false;
                return true;
            }
            catch(Exception e)
            {
                logger.Error(e,"Unable to save settings to " + appDataFile);
                return false;
            }
        }
    }
}
