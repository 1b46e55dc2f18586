/*
 * Reads and writes the user's settings as one XML document, holding Section elements with a name
 * attribute that contain Setting elements with a name attribute and the value as text. Every get
 * or set reloads the whole file under a single process-wide lock, and every set writes the whole
 * document back, so nothing is cached in memory between calls. A missing or unreadable file
 * becomes an empty UserSettings root, so reads then return null and the next set starts a new
 * file. Two helpers turn any XmlSerializer-compatible type into an XML string and back.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace PrileFen
{
    // The user's settings, by section and key, kept in an XML file in the user's application data folder.
    public static class UserSettingsUtil
    {
        private static readonly object s_lock = new object();

        private static string SettingsPath
        {
            get
            {
                // The file is IXRERA\UserSettings.xml under the roaming application data folder of
                // the current user.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IXRERA", "UserSettings.xml");
            }
        }

        private static XDocument Load()
        {
            try
            {
                if (File.Exists(SettingsPath))
                    return XDocument.Load(SettingsPath);
            }
            catch (Exception e)
            {
                // A read error is logged and not thrown, and the empty document below is returned,
                // so a following SetUserSetting saves a file holding only that one setting.
                PLogUtil.PDatedLog("Unable to read user settings: " + e.Message);
            }
            return new XDocument(new XElement("UserSettings"));
        }

        private static XElement Find(XDocument doc, string section, string key)
        {
            // If several sections or settings share a name, the first matching setting in document
            // order wins.
            return doc.Root.Elements("Section").Where(s => (string)s.Attribute("name") == section)
                      .Elements("Setting").FirstOrDefault(s => (string)s.Attribute("name") == key);
        }

        // The stored value, or null.
        public static string GetUserSetting(string section, string key)
        {
            lock (s_lock)
            {
                XElement setting = Find(Load(), section, key);
                return setting == null ? null : setting.Value;
            }
        }

        public static void SetUserSetting(string section, string key, object value)
        {
            lock (s_lock)
            {
                XDocument doc = Load();
                XElement setting = Find(doc, section, key);
                if (setting == null)
                {
                    XElement sectionElement = doc.Root.Elements("Section").FirstOrDefault(s => (string)s.Attribute("name") == section);
                    if (sectionElement == null)
                        doc.Root.Add(sectionElement = new XElement("Section", new XAttribute("name", section)));
                    sectionElement.Add(setting = new XElement("Setting", new XAttribute("name", key)));
                }
                // A null value is stored as an empty string, so a later GetUserSetting returns ""
                // rather than null.
                setting.Value = value == null ? "" : value.ToString();
                // Creates the IXRERA folder on the first save; an existing folder is left as it
                // is.
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
                doc.Save(SettingsPath);
            }
        }

        public static string SerializeToXmlString<T>(T value)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, value);
                return writer.ToString();
            }
        }

        public static T DeserializeFromXmlString<T>(string xml)
        {
            using (var reader = new StringReader(xml))
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }
    }
}
