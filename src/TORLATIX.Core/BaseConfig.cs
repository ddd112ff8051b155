using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace TORLATIX.Core
{
    /// <summary>
    /// How a value is written. In this plain form every control replaces the key's value.
    /// </summary>
    public enum ConfigControl
    {
        DeleteAndSetMulti,
        FactoryReset,
    }

    /// <summary>
    /// One config file: sections of keys, each key holding one value or a list of values, kept as
    /// text in an XML file. A missing file reads as empty; Save writes it. The parent config of
    /// the program is not read here.
    /// </summary>
    public class BaseConfig
    {
        private readonly XElement m_root;

        public BaseConfig(BaseConfig parent, string fileName, string folder)
        {
            FilePath = Path.Combine(folder ?? "", fileName);
            m_root = File.Exists(FilePath) ? XDocument.Load(FilePath).Root : new XElement("Config");
        }

        public string FilePath { get; }

        public static bool IsList(object value)
        {
            return value is object[];
        }

        public static object[] Expand(object value)
        {
            return value as object[] ?? new[] { value };
        }

        /// <summary>
        /// One entry a key that matches the pattern, in file order: a text, or a list of texts. A
        /// pattern ending in '*' matches every key that starts with the rest. With no match the
        /// default is the one entry, or there is none when the default is null.
        /// </summary>
        public object[] Get(string section, string keyPattern, object defaultValue)
        {
            object[] found = Keys(section, keyPattern).Select(Read).ToArray();
            if (found.Length == 0 && defaultValue != null)
                return new[] { defaultValue };
            return found;
        }

        public void Set(string section, string key, ConfigControl control, params object[] values)
        {
            XElement sectionElement = m_root.Elements("Section").FirstOrDefault(s => (string)s.Attribute("name") == section);
            if (sectionElement == null)
                m_root.Add(sectionElement = new XElement("Section", new XAttribute("name", section)));
            Keys(section, key).Remove();
            sectionElement.Add(new XElement("Key", new XAttribute("name", key), new XAttribute("list", values.Length != 1),
                values.Select(v => new XElement("Value", Convert.ToString(v)))));
        }

        public void DeleteAllKeys(string section, string keyPattern)
        {
            Keys(section, keyPattern).Remove();
        }

        public void SetConnection(string name, ConfigControl control, object[] values)
        {
            Set("Connections", name, control, values);
        }

        public void SetLogin(string name, ConfigControl control, object[] values)
        {
            Set("Login", name, control, values);
        }

        public void SetSetting(string name, ConfigControl control, object[] values)
        {
            Set("Settings", name, control, values);
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
            new XDocument(m_root).Save(FilePath);
        }

        private IEnumerable<XElement> Keys(string section, string keyPattern)
        {
            bool prefix = keyPattern.EndsWith("*");
            string start = prefix ? keyPattern.Substring(0, keyPattern.Length - 1) : keyPattern;
            return m_root.Elements("Section").Where(s => (string)s.Attribute("name") == section).Elements("Key")
                .Where(k => prefix ? ((string)k.Attribute("name")).StartsWith(start) : (string)k.Attribute("name") == start)
                .ToList();
        }

        private static object Read(XElement key)
        {
            object[] values = key.Elements("Value").Select(v => (object)v.Value).ToArray();
            return (bool)key.Attribute("list") ? values : values.FirstOrDefault();
        }
    }
}
