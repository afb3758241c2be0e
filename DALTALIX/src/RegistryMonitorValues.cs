/*
 * Holds one process-wide set of registry-derived settings behind the Instance property: service
 * and driver start states, the override and service-required flags, three store paths and a lazily
 * loaded list of environment macros. Callers fill in the public setters. AddXml then writes
 * everything under a MonitorValues element, with the macros in one child list and the scalar
 * values as Name/Value Item elements in another. The static m_monitor lock guards only the first
 * load of the macro list. RegistryCBItem bundles a routine name with verify, value and init
 * delegates for one registry value.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Microsoft.Win32;

using DALTALIX.Interfaces;

namespace DALTALIX
{
    /// <summary>
    /// Class for storing and reporting values read from registry.
    /// </summary>
    public sealed class RegistryMonitorValues
    {
        #region Static variables

        /// <summary>
        /// Object used as monitor for thread synchronisation.
        /// </summary>
        private static object m_monitor = new object();

        #endregion

        #region Registry values

        /// <summary>
        /// Name of value for installation directory.
        /// </summary>
        public const string InstallDirValue = "InstallDir";

        /// <summary>
        /// Value indicating whether certain ZE policy restrictions can be overridden by a configuration file in storepath.
        /// </summary>
        public const string ExternalOverrideValue = "ExternalOverride";

        /// <summary>
        /// Registry key for main store.
        /// </summary>
        public const string StoreKeyName = @"{4bb8218c-aebf-4113-882f-b10ae15c8218}";

        /// <summary>
        /// Registry key for external applications.
        /// </summary>
        public const string AppDataKeyName = "AppData";

        #endregion

        #region Properties

        /// <summary>
        /// Singleton object.
        /// </summary>
        public static RegistryMonitorValues Instance
        {
            get
            {
                // Construction is left to Singleton<RegistryMonitorValues>, and the private
                // constructor keeps code outside this class from creating a second copy with
                // separate state.
                return Singleton<RegistryMonitorValues>.Instance;
            }
        }

        /// <summary>
        /// Hide default constructor
        /// </summary>
        private RegistryMonitorValues()
        {
            // Every start state and OverrideEnforced begin at -1, and ServiceRequired begins at
            // false; these are the values AddXml reports for anything no caller has set yet.
            DALTALIXServiceStartState = -1;
            OverrideEnforced = -1;
            ServiceRequired = false;
            DACDriverStartState = -1;
            FSFDDriverStartState = -1;
            FWDriverStartState = -1;
            TDIDriverStartState = -1;
            SESDriverStartState = -1;
            // The paths start as empty strings rather than null, so AddXml always passes a string
            // for a path nobody has set.
            SecureStorePath=string.Empty;
            CommonStorePath=string.Empty;
            AppDataPath=string.Empty; 
        }

        /// <summary> 
        /// Override value for enforcement of key policies.
        /// </summary>
        public int OverrideEnforced { get; set; }

        /// <summary> 
        /// Does the device being protected need the DALTALIX Service to run.
        /// </summary>
        public bool ServiceRequired { get; set; }

        /// <summary>
        /// Start state of the DAC driver.
        /// </summary>
        public int DACDriverStartState { get; set; }

        /// <summary>
        /// Start state of the FSFD driver.
        /// </summary>
        public int FSFDDriverStartState { get; set; }

        /// <summary>
        /// Start state of the FW driver.
        /// </summary>
        public int FWDriverStartState { get; set; }

        /// <summary>
        /// Start state of the TDI driver.
        /// </summary>
        public int TDIDriverStartState { get; set; }

        /// <summary>
        /// Start state of the SES driver.
        /// </summary>
        public int SESDriverStartState { get; set; }

        /// <summary>
        /// Start state of the DALTALIX service.
        /// </summary>
        public int DALTALIXServiceStartState { get; set; }

        /// <summary>
        /// Gets the current secure store path
        /// </summary>
        public string SecureStorePath { get; set; }

        /// <summary>
        /// Gets the current public store path
        /// </summary>
        public string CommonStorePath { get; set; }

        /// <summary>
        /// Gets the default appdata path
        /// </summary>
        public string AppDataPath { get; set; }

        /// <summary>
        /// Gets the list of defined macros.
        /// </summary>
        public List<EnvironmentMacro> MarcoList
        {
            get
            {
                // The lock is static, so concurrent first reads trigger only one load, and later
                // reads still take the lock but just return the cached list. If the load yields
                // null, the next read tries again. The list handed back is the same shared object
                // for every caller and is not itself locked.
                lock (m_monitor)
                {
                    if (null == m_macroList)
                    {
                        LoadMacroList();
                    }
                    return m_macroList;
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Load macro list from store.
        /// </summary>
        private void LoadMacroList()
        {
            // The result replaces the field as a whole, so a caller must hold m_monitor, as
            // MarcoList does, to keep the null check and this assignment paired.
            m_macroList = EnvironmentMacro.LoadMacroList(true);
        }

        /// <summary>
        /// Convert to xml.
        /// </summary>
        /// <param name="parent">Parent xml node.</param>
        /// <param name="name">Item name attribute.</param>
        /// <param name="value">Item value attribute.</param>
        /// <returns>Returns item as xml node.</returns>
        private XmlNode AddItem(XmlNode parent, string name, string value)
        {
            // Each AddItem overload writes the same shape, an Item element with Name and Value
            // attributes; only the helper used to format Value differs by type.
            XmlNode xItem = XmlHelper.AddElement("Item", String.Empty, parent, null);
            XmlHelper.AddAttribute<string>("Name", name, xItem);
            XmlHelper.AddAttribute<string>("Value", value, xItem);
            return xItem;
        }

        /// <summary>
        /// Convert to xml.
        /// </summary>
        /// <param name="parent">Parent xml node.</param>
        /// <param name="name">Item name attribute.</param>
        /// <param name="value">Item value attribute.</param>
        /// <returns>Returns item as xml node.</returns>
        private XmlNode AddItem(XmlNode parent, string name, int value)
        {
            XmlNode xItem = XmlHelper.AddElement("Item", String.Empty, parent, null);
            XmlHelper.AddAttribute<string>("Name", name, xItem);
            // The int goes through AddAttributeAsInt, so an unset start state is written as the
            // number -1.
            XmlHelper.AddAttributeAsInt("Value", value, xItem);
            return xItem;
        }

        /// <summary>
        /// Convert to xml.
        /// </summary>
        /// <param name="parent">Parent xml node.</param>
        /// <param name="name">Item name attribute.</param>
        /// <param name="value">Item value attribute.</param>
        /// <returns>Returns item as xml node.</returns>
        private XmlNode AddItem(XmlNode parent, string name, bool value)
        {
            XmlNode xItem = XmlHelper.AddElement("Item", String.Empty, parent, null);
            XmlHelper.AddAttribute<string>("Name", name, xItem);
            // The bool goes through AddAttributeAsBool, so ServiceRequired appears as a boolean
            // value rather than as a string the caller formatted.
            XmlHelper.AddAttributeAsBool("Value", value, xItem);
            return xItem;
        }

        /// <summary>
        /// Convert to xml.
        /// </summary>
        /// <param name="parent">Parent xml node.</param>
        /// <returns>Returns assignment as xml node.</returns>
        public XmlNode AddXml(XmlNode parent)
        {
            // The returned element is the root of this object's section, and the caller decides
            // where it sits by passing the parent node.
            XmlNode xMonitorValues = XmlHelper.AddElement("MonitorValues", String.Empty, parent, null);
            
            XmlNode xMacroList = XmlHelper.AddElement("MarcoList", String.Empty, xMonitorValues, null);
            // The macros are read through Instance.MarcoList, which may load them from the store
            // on this first call, while the values below are read from this object.
            foreach (EnvironmentMacro macro in Instance.MarcoList)
            {
                XmlNode xMacro = XmlHelper.AddElement("Macro", String.Empty, xMacroList, null);
                XmlHelper.AddAttribute<string>("Name", macro.Macro, xMacro);
                XmlHelper.AddAttribute<string>("Value", macro.Replacement, xMacro);
            }

            // The variable is reused, so from here on it holds the ValueList element and no longer
            // the macro list.
            xMacroList = XmlHelper.AddElement("ValueList", String.Empty, xMonitorValues, null);
            AddItem(xMacroList, "OverrideEnforced", OverrideEnforced);
            AddItem(xMacroList, "ServiceRequired", ServiceRequired);

            AddItem(xMacroList, "DAC_Start", DACDriverStartState);
            AddItem(xMacroList, "FSFD_Start", FSFDDriverStartState);
            AddItem(xMacroList, "FW_Start", FWDriverStartState);
            // The TDI start state is reported under the name DaltalixNetAccess_Start, whereas the other
            // entries take names that follow their property.
            AddItem(xMacroList, "DaltalixNetAccess_Start", TDIDriverStartState);
            AddItem(xMacroList, "SES_Start", SESDriverStartState);
            AddItem(xMacroList, "DALTALIXService_Start", DALTALIXServiceStartState);
            // The three paths use the string overload and appear after the numeric and boolean
            // entries, in the fixed order written here.
            AddItem(xMacroList, "SecureStorePath", SecureStorePath);
            AddItem(xMacroList, "CommonStorePath", CommonStorePath);
            AddItem(xMacroList, "AppDataPath", AppDataPath);
            

            return xMonitorValues;
        }

        #endregion

        #region Member variables

        /// <summary>
        /// Macro list.
        /// </summary>
        private List<EnvironmentMacro> m_macroList;

        #endregion
    }

    /// <summary>
    /// Structure for mapping a key value.
    /// </summary>
    internal class RegistryCBItem
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="routineName">Name of routine for debug output.</param>
        /// <param name="verifyProc">Verify delegate.</param>
        /// <param name="valueProc">Value delegate.</param>
        /// <param name="initProc">Initialization delegate.</param>
        public RegistryCBItem(string routineName, VerifyDelegate verifyProc, ValueDelegate valueProc, ValueDelegate initProc)
        {
            // All four members are set only here, because their setters are private and nothing
            // else in the class writes them, so an item keeps the delegates it was built with. No
            // argument is checked, so null delegates are stored as given.
            Routine = routineName;
            Verify = verifyProc;
            Value = valueProc;
            InitProc = initProc;
        }

        /// <summary>
        /// Get name of routine.
        /// </summary>
        public string Routine { get; private set; }

        /// <summary>
        /// Get verify delegate.
        /// </summary>
        public VerifyDelegate Verify { get; private set; }

        /// <summary>
        /// Get value delegate.
        /// </summary>
        public ValueDelegate Value { get; private set; }

        /// <summary>
        /// Get initialization delegate.
        /// </summary>
        public ValueDelegate InitProc { get; private set; }
    }
}
