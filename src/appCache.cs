/*
 * Records, per application name and CI version, whether an application is AllowedInTS, in
 * AppCache.xml in the application base directory. Each instance loads the file once in its
 * constructor and answers IsAppInCache and AppAllowedInTS from that in-memory copy. addValue
 * reloads the file under a lock shared by all instances, appends an app element and saves. Until
 * the first save the file need not exist, because an empty apps document is built in memory
 * instead.
 */
using System;
using System.IO;
using System.Xml;

namespace MiniWebService
{
    public class AppCache
    {
        private XmlDocument doc;
        private readonly String AppCacheXmlPath = AppDomain.CurrentDomain.BaseDirectory + "\\AppCache.xml";

        public AppCache(){
            doc = loadCache();
        }

        private XmlDocument loadCache()
        {
            XmlDocument xmlDoc;
            if (File.Exists(AppCacheXmlPath)) { 
                xmlDoc = new XmlDocument();
                xmlDoc.Load(AppCacheXmlPath);
            }else
            {
                xmlDoc = createNewCache();
            }
            return xmlDoc;
        }
        private void saveCache(XmlDocument xmlDoc)
        {
            xmlDoc.Save(AppCacheXmlPath);
        }
        private XmlDocument createNewCache()
        {
            XmlDocument xmlDoc = new XmlDocument();

            XmlNode docNode = xmlDoc.CreateXmlDeclaration("1.0", "Unicode", "yes");
            xmlDoc.AppendChild(docNode);

            XmlElement appsNode = xmlDoc.CreateElement("apps");
            xmlDoc.AppendChild(appsNode);

            return xmlDoc;
        }

        /// <summary>
        /// XPath 1.0 literals have no escape character, so a name containing an apostrophe is split
        /// and joined with concat. For example, a'b becomes concat('a', "'", 'b').
        /// </summary>
        private static String toXPathLiteral(String value)
        {
            if (!value.Contains("'"))
            {
                return "'" + value + "'";
            }
            return "concat('" + value.Replace("'", "', \"'\", '") + "')";
        }

        /// <summary>
        /// Static, so addValue calls from every instance are serialized against each other.
        /// </summary>
        private static Object Lock = new Object();
 
        public bool IsAppInCache(String ApplicationName, int CIVersion)
        {
            // CIVersion is compared as text, in the decimal form that addValue writes.
            if (doc.SelectSingleNode("//app[@ApplicationName=" + toXPathLiteral(ApplicationName) + " and @CIVersion='" + CIVersion + "']") != null)
            {
                return true;
            }
            return false;
        }

        public bool AppAllowedInTS(String ApplicationName, int CIVersion)
        {
            XmlNode node = doc.SelectSingleNode("//app[@ApplicationName=" + toXPathLiteral(ApplicationName) + " and @CIVersion='" + CIVersion + "']");
            bool AllowedInTS = false;
            try
            {
                // When no entry matches, node is null and reading its attributes throws. The empty
                // catch then leaves AllowedInTS false, as it also does for text that
                // Convert.ToBoolean cannot parse.
                AllowedInTS = Convert.ToBoolean(node.Attributes["AllowedInTS"].Value);
            }
            catch { };
            if (node != null & AllowedInTS)
            {
                return true;
            }
            return false;
        }

        public void addValue(String ApplicationName, int CIVersion, bool AllowedInTS)
        {
            lock (Lock)
            {
                // Reloading inside the lock picks up entries saved by other instances, so this
                // save keeps them. Existing entries are not checked, so lookups return the first
                // match in document order.
                doc = loadCache();
                XmlElement newNode = doc.CreateElement("app");

                XmlAttribute AppNameAttribute = doc.CreateAttribute("ApplicationName");
                AppNameAttribute.Value = ApplicationName;
                newNode.Attributes.Append(AppNameAttribute);

                XmlAttribute CIVersionAttribute = doc.CreateAttribute("CIVersion");
                CIVersionAttribute.Value = CIVersion.ToString();
                newNode.Attributes.Append(CIVersionAttribute);

                XmlAttribute TSAllowedAttribute = doc.CreateAttribute("AllowedInTS");
                TSAllowedAttribute.Value = AllowedInTS.ToString();
                newNode.Attributes.Append(TSAllowedAttribute);

                XmlElement appsNode = (XmlElement)doc.SelectSingleNode("/apps");
                appsNode.AppendChild(newNode);
                saveCache(doc);
            }
        }
    }
}
