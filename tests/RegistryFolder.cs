using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Security.Tests
{
    /// <summary>
    /// A temp folder of a program run under mono, holding the registry the run is given
    /// (MONO_REGISTRY_PATH = Dir/reg), whose files this class writes and reads directly.
    /// </summary>
    public abstract class RegistryFolder
    {
        public readonly string Dir;

        protected RegistryFolder(string prefix)
        {
            Dir = Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Dir, "reg"));
        }

        private string KeyDir(string key)
        {
            return Path.Combine(Dir, "reg", "LocalMachine", key.ToLowerInvariant().Replace('\\', '/'));
        }

        /// <summary>Creates HKLM\key with the given string values (name, data, name, data ...).</summary>
        public void Key(string key, params string[] values)
        {
            Directory.CreateDirectory(KeyDir(key));
            var xml = new XElement("values");
            for (int i = 0; i < values.Length; i += 2)
            {
                xml.Add(new XElement("value", new XAttribute("name", values[i]), new XAttribute("type", "string"), values[i + 1]));
            }
            if (values.Length > 0)
            {
                xml.Save(Path.Combine(KeyDir(key), "values.xml"));
            }
        }

        public bool HasKey(string key)
        {
            return Directory.Exists(KeyDir(key));
        }

        /// <summary>The string data of HKLM\key's value, null when absent.</summary>
        public string Value(string key, string name)
        {
            string file = Path.Combine(KeyDir(key), "values.xml");
            try
            {
                return File.Exists(file) ? XDocument.Load(file).Root.Elements("value")
                    .Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).FirstOrDefault() : null;
            }
            catch (System.Xml.XmlException)
            {
                return null;    // being written
            }
        }
    }
}
