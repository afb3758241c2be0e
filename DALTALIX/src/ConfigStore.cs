/*
 * Holds the process-wide configuration store, a single instance that forwards every read, write,
 * registry-override and XML call to one private ConfigList. Values are addressed by an owner name,
 * such as the owner constants defined here, and a tag within that owner. Read loads the list from
 * an EncStore and sets the default event producer and whether the store may be created, so it
 * comes before lookups that expect stored values. Callers reach the store only through Instance.
 */
using DALTALIX.Base;
using DALTALIX.Event;
using DALTALIX.Policies;
using DALTALIX.Log;
using DALTALIX.Name;
using DALTALIX.Primitives.DataType;
using DALTALIX.Primitives.Endian;
using DALTALIX.Primitives.XmlRoutines;
using DALTALIX.Primitives;
using System.Xml;
using DALTALIX.Store;







namespace DALTALIX
{
    public sealed class ConfigStore
    {
        /// <summary>
        /// Owner names that group related items; each lookup pairs one of these with a tag.
        /// </summary>
        public const string ZESM_OWNER = "ZESM";
        /// <summary>
        /// File name and format version of the stored configuration document.
        /// </summary>
        public const string CONFIG_STORE_DOC = "ConfigStore.xml";
        public const long CONFIG_DOC_VERSION = 1;
        public const string FEATURE_OWNER = "Feature";
        public const string SUPPORT_OWNER = "Support";
        public const string DEBUG_OWNER = "Debug"; //debug
        public const string LOG_OWNER = "Log";  //logging
        public const string DIAG_OWNER = "Diagnostics"; //diagnostics
        public const string TEST_OWNER = "Test"; //testing
        public const string REPORT_OWNER = "Reports";
        public const string PARAMETERS_OWNER = "Parameters";
        public const string FDE_OWNER = "FDE";
        public const string SERVICE_OWNER = "Service";
        public const string ZID_OWNER = "ZID";
        /// <summary>
        /// Registry key under HKEY_LOCAL_MACHINE for parameter overrides, computed once when the
        /// type is first used.
        /// </summary>
        public static string ParameterKeyPath = RegHelper.GetRegKeyPath(@"HKEY_LOCAL_MACHINE\SOFTWARE\Novell-DALTALIX", "Parameters");

        /// <summary>
        /// Element names used when the configuration is written to or read from XML.
        /// </summary>
        public const string XML_VALUE_LIST = "ValueList";
        public const string XML_VALUE = "Value";

        public const string XML_CONFIG_ITEM = "ConfigItem";
        public const string XML_CONFIG_LIST = "ConfigList";
        public const string XML_CONFIG_OWNER = "ConfigOwner";

        /// <summary>
        /// Every public member delegates here; the store keeps no other state.
        /// </summary>
        private ConfigList m_configList;

        /// <summary>
        /// Private, so the store is created only through Singleton&lt;ConfigStore&gt;.
        /// </summary>
        private ConfigStore()
        {
            m_configList = new ConfigList();
        }

        public static ConfigStore Instance
        {
            get { return Singleton<ConfigStore>.Instance; }
        }

        public IEventProducer DefaultProducer
        {
            // Read overwrites this value with its defaultProducer argument, so a different
            // producer set before Read does not survive it.
            set { m_configList.Producer = value; }
            get { return m_configList.Producer; }
        }

        /// <summary>
        /// Clear an item.
        /// </summary>
        /// <param name="producer"></param>
        /// <param name="owner"></param>
        /// <param name="tag"></param>
        /// <returns></returns>
        public int ClearItem(IEventProducer producer, string owner, string tag, bool clearReg)
        {
            return m_configList.ClearItem(producer, owner, tag, clearReg);
        }

        /// <summary>
        /// Clear all registry items for owner.
        /// </summary>
        /// <param name="owner"></param>
        public void ClearRegOwner(IEventProducer producer, string owner)
        {
            m_configList.ClearRegOwner(producer, owner);
        }



        /// <summary>
        /// Reset the reg item of owner/tag
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="tag"></param>
        /// <returns></returns>
        public void RegistryRefresh(IEventProducer producer, string owner, string tag)
        {
            m_configList.RegistryRefresh(producer, owner, tag);
        }

        /// <summary>
        /// Mark the reg item as deleted.
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="tag"></param>
        /// <returns></returns>
        public int RemoveRegItem(IEventProducer producer, string owner, string tag)
        {
            return m_configList.RemoveRegItem(producer, owner, tag);
        }

        /// <summary>
        /// Returns the boolean version of the configuration value of owner/tag,
        /// or default, if not set.
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="tag"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public bool ConfigBool(string owner, string tag, bool defaultValue)
        {
            return m_configList.ConfigBool(owner, tag, defaultValue);
        }

        /// <summary>
        /// Return the value of the specified owner and tag ( i.e. the first item )
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="tag"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public long ConfigValue(string owner, string tag, long defaultValue)
        {
            return m_configList.ConfigValue(owner, tag, defaultValue);
        }

        /// <summary>
        /// Return item of the specified owner and tag ( i.e. the first item )
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="tag"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public string Item(string owner, string tag, string defaultValue)
        {
            return m_configList.Item(owner, tag, defaultValue);
        }

        public bool ItemBool(string owner, string tag, bool defaultValue)
        {
            // Only the exact strings 1 and 0 are read as booleans; an unset, empty or other value
            // such as true returns defaultValue. Passing string.Empty as the inner default treats
            // unset and empty the same.
            string item = Item(owner, tag, string.Empty);
            if (!string.IsNullOrEmpty(item))
            {
                if (string.Compare(item, "1") == 0)
                {
                    return true;
                }
                if (string.Compare(item, "0") == 0)
                {
                    return false;
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// Return item list as a array of strings.
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="tag"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public string[] ItemArray(string owner, string tag, string[] defaultValue)
        {
            return m_configList.ItemArray(owner, tag, defaultValue);
        }

        /// <summary>
        /// Set item value.
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="tag"></param>
        /// <param name="item"></param>
        /// <returns></returns>
        public int SetItem(IEventProducer producer, string owner, string tag, string item)
        {
            // Stores a plain string value for owner/tag, separate from the registry overrides set
            // by SetRegItem.
            return m_configList.SetItem(producer, owner, tag, item);
        }

        /// <summary>
        /// Set the registry value of owner/tag, to be written at the next
        /// configuration save.
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="tag"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public int SetRegItem(IEventProducer producer, string owner, string tag, bool val)
        {
            // The bool, int, long and object overloads differ only in the type passed on. Overload
            // resolution picks one by the static type of val, so a value typed as object always
            // lands in the object overload.
            return m_configList.SetRegItem(producer, owner, tag, val);
        }

        public int SetRegItem(IEventProducer producer, string owner, string tag, int val)
        {
            return m_configList.SetRegItem(producer, owner, tag, val);
        }

        public int SetRegItem(IEventProducer producer, string owner, string tag, long val)
        {
            return m_configList.SetRegItem(producer, owner, tag, val);
        }
        public int SetRegItem(IEventProducer producer, string owner, string tag, object val)
        {
            return m_configList.SetRegItem(producer, owner, tag, val);
        }

        /// <summary>
        /// Set the value of owner/tag to specified value.
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="tag"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public int SetValue(IEventProducer producer, string owner, string tag, long ver)
        {
            // The parameter named ver is the number stored for owner/tag.
            return m_configList.SetValue(producer, owner, tag, ver);
        }


        /// <summary>
        /// Given an xml document with configuration info, update stored values.
        /// </summary>
        /// <param name="doc"></param>
        public void Update(IEventProducer producer, string xml)
        {
            // The xml string is passed through unparsed, and ConfigList applies it.
            m_configList.Update(producer, xml);
        }

        /// <summary>
        /// Return an Xml doucment of all or changed items.
        /// </summary>
        /// <param name="doc"></param>
        public void XmlDoc(bool fullDoc, out XmlDocument doc)
        {
            // The changed flag is discarded; callers get only the document, which holds every item
            // when fullDoc is true and only changed ones otherwise.
            bool haveChanged;
            m_configList.XmlDoc(fullDoc, out doc, out haveChanged);
        }

         
        public int Read(EncStore store, string description, IEventProducer defaultProducer, bool canCreateStore, int regLevel)
        {
            // Producer and CanStore are set before the read so it runs with them in place;
            // regLevel is passed through unchanged.
            m_configList.Producer = defaultProducer;
            m_configList.CanStore = canCreateStore;
            return m_configList.Read(store, description, regLevel);
        }
    }
}
