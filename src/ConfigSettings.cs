/*
 * Reads and writes a bot's XML settings file, which holds a local path, a publication-day count
 * and a list of feed URLs under RSSFeeds. Every public method loads the whole file again through
 * loadConfigDocument, which reads from the static ConfigFilePath, so that path must be set before
 * any call. The write methods change the in-memory document and save it back to the same path.
 * ReadFeeds wraps the text of each feed element in a SettingsInfo. The path is the only state kept
 * between calls.
 */
using System;
using System.IO;
using System.Xml;
using System.Windows.Forms;

namespace PodBot
{
    #region ConfigSettings

    public abstract class ConfigSettings
    {

        #region class variable and property ConfigFilePath

        // Config file path unless overridden by caller
        static string m_sConfigFilePath = "";

        // Property: ConfigFilePath
        public static string ConfigFilePath
        {
            get { return m_sConfigFilePath; }
            // Not checked or normalized; the next load or save uses whatever is stored here.
            set { m_sConfigFilePath = value; }
        }
        #endregion

        #region Public Read/WriteSettings methods
        /// <summary>
        /// Fills only the ref arguments whose elements exist, so callers pass defaults in; a
        /// missing element leaves the caller's value unchanged.
        /// </summary>
        public static void ReadSettings(ref string localpath, ref int pubdays)
        {
            XmlElement xelSetting;
            XmlDocument xdoc = loadConfigDocument();

            if (xdoc == null)
            {
                return;
            }

            xelSetting = (XmlElement)xdoc.SelectSingleNode("/RSSBot/LocalPath");
            if (xelSetting != null)
            {			// found it so return it
                localpath = xelSetting.InnerText;
            }

            xelSetting = (XmlElement)xdoc.SelectSingleNode("/RSSBot/PubDays");
            if (xelSetting != null)
            {			// found it so return it
                // An empty PubDays element yields -1: <PubDays>7</PubDays> gives 7, <PubDays/>
                // gives -1, and non-numeric text makes Int32.Parse throw FormatException.
                pubdays = -1;
                string days = xelSetting.InnerText;
                if (days.Length > 0)
                {
                    pubdays = Int32.Parse(days);
                }
            }
        }

        public static SettingsInfo[] ReadFeeds()
        {
            XmlDocument xdoc = loadConfigDocument();

            if (xdoc == null)
            {
                return null;
            }

            // Matches every child element of any RSSFeeds element, whatever its name, so the array
            // length equals the number of those children and the order follows the document.
            string xQuery = "//RSSFeeds/*";
            XmlNodeList nodeList = xdoc.SelectNodes(xQuery);
            SettingsInfo[] info = new SettingsInfo[nodeList.Count];

            int i = 0;
            SettingsInfo infoitem;
            foreach (XmlNode node in nodeList)
            {
                infoitem = new SettingsInfo(node.InnerText);
                info[i] = infoitem;
                i++;
            }
            return info;
        }


        /// <summary>
        /// Only overwrites elements already present; it creates neither LocalPath nor PubDays, and
        /// it saves the whole document back to ConfigFilePath even when nothing matched.
        /// </summary>
        public static void WriteSettings(string localpath, int pubdays)
        {
            // load config document for current assembly
            XmlDocument xdoc = loadConfigDocument();
            XmlElement xelSetting;

            if (xdoc == null)
            {
                return;
            }

            xelSetting = (XmlElement)xdoc.SelectSingleNode("/RSSBot/LocalPath");
            if (xelSetting != null)
            {			// found it so set it
                xelSetting.InnerText = localpath;
            }

            xelSetting = (XmlElement)xdoc.SelectSingleNode("/RSSBot/PubDays");
            if (xelSetting != null)
            {			// found it so set it
                xelSetting.InnerText = pubdays.ToString();
            }

            xdoc.Save(getConfigFilePath());
        }


        // Method: WriteSetting - persists an individual feed url
        public static void WriteSetting(string key, string feedurl)
        {
            // load config document for current assembly
            XmlDocument xdoc = loadConfigDocument();

            // retrieve RSSFeeds node
            XmlNode node = xdoc.SelectSingleNode("//RSSFeeds");

            if (node == null)
                throw new InvalidOperationException("appSettings section not found in config file.");

            try
            {
                // select the 'add' element that contains the key
                XmlElement elem = (XmlElement)node.SelectSingleNode(string.Format("//add[@key='{0}']", key));

                // The XPath starts with //, so it searches the whole document, not only RSSFeeds.
                // A match gets a FeedUrl attribute. Otherwise a FeedUrl child element with the URL
                // as its text is appended to the first RSSFeeds node, which is the form ReadFeeds
                // and RemoveSetting read.
                if (elem != null)
                {
                    // if it exists, set its FeedUrl attribute to the url
                    elem.SetAttribute("FeedUrl", feedurl);
                }
                else
                {
                    // otherwise create a new element and its value
                    elem = xdoc.CreateElement("FeedUrl");
                    elem.InnerText = feedurl;
                    node.AppendChild(elem);
                }
                // save it
                xdoc.Save(getConfigFilePath());
            }
            catch
            {
                // Rethrows with the original stack trace, so errors from the query or the save
                // reach the caller unchanged.
                throw;
            }
        }

        public static void RemoveSetting(string UrlToDelete)
        {
            // load config document for current assembly
            XmlDocument xdoc = loadConfigDocument();

            if (xdoc == null)
            {
                return;
            }

            // retrieve FeedUrl node
            XmlNode node = xdoc.SelectSingleNode("//RSSFeeds");
            try
            {
                if (node == null)
                    throw new InvalidOperationException("RSSFeeds section not found in config file.");

                // select the 'FeedUrl' element that contains the key
                XmlNode elemNext = node.SelectSingleNode("FeedUrl");

                // Walks the siblings starting at the first FeedUrl child and compares each node's
                // text case-sensitively. Only the first match is removed, and the file is saved
                // only in that case, so a URL that is not there is ignored without error.
                while(elemNext != null)
                {
                    if (string.Compare(elemNext.InnerText, UrlToDelete) == 0)
                    {
                        elemNext.RemoveAll();
                        node.RemoveChild(elemNext);
                        // save it
                        xdoc.Save(getConfigFilePath());
                        break;
                    }
                    else
                    {
                        elemNext = elemNext.NextSibling;
                    }
                }
            }
            catch(System.NullReferenceException exc)
            {
                // A null reference during the walk is reported as the feed not existing, and the
                // original exception is kept as the inner exception.
                throw new Exception(string.Format("The feed {0} does not exist.", UrlToDelete), exc);
            }
        }

        
        #endregion

        #region private Utility methods (2 ea.)

        // Read config file; return as XmlDocument
        static XmlDocument loadConfigDocument()
        {
            XmlDocument doc = null;

            try
            {
                doc = new XmlDocument();
                // A null resolver stops XmlDocument from fetching external resources such as DTDs
                // or entities while loading.
                doc.XmlResolver = null;
                try
                {
                    doc.Load(getConfigFilePath());
                }
                catch (System.Exception ex)
                {
                    // Load errors are shown to the user and swallowed, and the empty document is
                    // still returned, so readers then find no nodes and keep their defaults or
                    // return an empty array.
                    MessageBox.Show(ex.Message);
                }

                return doc;
            }
            catch (FileNotFoundException e)
            {
                throw new Exception("No configuration file found.", e);
            }
        }


        // gets path of config file

        static string getConfigFilePath()
        {
            // loadConfigDocument and every save use this one path.
            return m_sConfigFilePath;
        }
        #endregion
    }
    #endregion
}
