/*
 * Holds localized strings read from XML and returns the one for the current locale. Each key is a
 * slash-joined path of group ids, the string id and the language. loadFromXml fills the store,
 * setLocale picks ru_RU or en_US, and getString looks a string up by its path without the language
 * part.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace TalvoTec
{
    class TextDictionary
    {
        /// <summary>
        /// Walks child nodes recursively. Each group adds its id to the prefix, and each string
        /// stores one entry per str child: prefix "a/", group "b", string "c" with lang "en_US"
        /// gives key "a/b/c/en_US". XML comments are skipped, any other element name throws, and a
        /// repeated key makes Dictionary.Add throw.
        /// </summary>
        private void loadFromNode(XmlNode node, string prefix)
        {
            foreach (XmlNode child in node.ChildNodes)
                switch (child.Name)
                {
                    case "string":
                        foreach (XmlNode strNode in child.ChildNodes)
                        {
                            if (strNode.Name == "str")
                            {
                                string id = prefix + child.Attributes["id"].Value + "/" + strNode.Attributes["lang"].Value;
                                _strings.Add(id, strNode.InnerText);
                            }
                        }
                        break;
                    case "group":
                        loadFromNode(child, prefix + child.Attributes["id"].Value + "/");
                        break;
                    case "#comment":
                        continue;
                    default:
                        throw new XmlException("Unexpected Key: " + child.Name);
                }
        }

        Dictionary<string, string> _strings;
        string _locale;

        /// <summary>
        /// The locale stays en_US until setLocale is called.
        /// </summary>
        public TextDictionary()
        {
            _strings = new Dictionary<string, string>();
            _locale = "en_US";
        }

        /// <summary>
        /// Appends the locale to id. English text goes through the host's translation, and a
        /// missing key throws instead of returning null.
        /// </summary>
        public string getString(string id)
        {
            string fullId = id + "/" + _locale;
            if (_strings.ContainsKey(fullId))
            {
                var str = _strings[fullId];
                if (_locale == "en_US")
                {
                    return Tools.RtBindingTranslate(str);
                }
                else
                {
                    return str;
                }
            }
            else
            {
                throw new Exception("Invalid string id: " + fullId);
            }
        }

        public void loadFromXml(Stream filestream)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(filestream);
            // LastChild is used as the root so a leading XML declaration is skipped; the root's id
            // begins every key.
            XmlNode topnode = doc.LastChild;
            loadFromNode(topnode, topnode.Attributes["id"].Value + "/");
        }

        public void loadFromXml(string filename)
        {
            using (var fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                loadFromXml(fileStream);
            }
        }

        public void setLocale(int localeId)
        {
            //25 - Russian, 1049 - Russian RU
            if (localeId == 25 || localeId == 1049)
            {
                _locale = "ru_RU";
            }
            else
            {
                _locale = "en_US";
            }
        }
    }
}
