/*
 * Holds one configuration entry, identified by owner and tag, with three separate value layers: a
 * baseline, a new value and a registry override. Each layer is a list of strings plus a flag
 * saying whether it is set. The single-value, numeric and boolean accessors all read or replace
 * the first entry of that layer's list. Op and RegOp record a pending operation for the value and
 * registry layers, and Compare orders items by owner, then tag.
 */
using System;
using System.Collections.Generic;
using DALTALIX.Base;

namespace DALTALIX
{
    /// <summary>
    /// Container of 1 config item/value
    /// </summary>
    class ConfigItem : IComparer<ConfigItem>
    {
        /// <summary>
        /// Backing field for RegItemSet, whose setter has side effects the other flags lack.
        /// </summary>
        private bool m_regItemSet;
        private List<string> m_baseList = new List<string>();
        private List<string> m_list = new List<string>();
        private List<string> m_reglist = new List<string>();

        public ConfigItem(string owner, string tag)
        {
            Owner = owner;
            Tag = tag;
            // A new item has no value in any layer and no pending operation.
            Op = ConfigOperation.none;
            RegOp = ConfigOperation.none;
            ItemSet = false;
            RegItemSet = false;
            BaseItemSet = false;
        }

        public string Owner { get; private set; }
        public string Tag { get; private set; }

        public ConfigOperation Op { set; get; }
        public ConfigOperation RegOp { set; get; }
        public void ResetItem() { ItemSet = false; m_list = new List<string>(); }

        //baseline
        public bool BaseItemSet { get; private set; }
        public string BaseItem
        {
            set 
            {
                // Any assignment replaces the whole list; null or empty leaves the layer unset and
                // empty.
                m_baseList = new List<string>();
                if (string.IsNullOrEmpty(value))
                {
                    BaseItemSet = false;
                }
                else
                {
                    BaseItemSet = true;
                    m_baseList.Add(value);
                }
            }
            get { return (BaseItemSet == false) ? string.Empty : m_baseList[0]; }
        }
        public List<string> BaseItemList
        {
            set
            {
                // A non-empty list is kept by reference, so later changes to the caller's list
                // show up here; null or empty unsets the layer.
                if (value != null && value.Count > 0)
                {
                    BaseItemSet = true;
                    m_baseList = value;
                    return;
                }
                BaseItemSet = false;
                m_baseList = new List<string>();
            }
            get
            {
                return m_baseList;
            }
        }
        public long BaseValue
        {
            // Stores the number as text, so 42 becomes "42", replacing any earlier entries.
            set { if (m_baseList.Count > 0) { m_baseList = new List<string>(); } BaseItemSet = true; m_baseList.Add(string.Format("{0}", value)); }
            // Returns 0 when the layer is unset or the first entry is not a valid long, since
            // TryParse leaves val at 0 on failure.
            get { long val = 0; if (BaseItemSet && long.TryParse(m_baseList[0], out val)) { } return val; }
        }

        public bool BaseBoolValue
        {
            set 
            { 
                if (m_baseList.Count > 0) 
                { 
                    m_baseList = new List<string>(); 
                } 

                BaseItemSet = true; 
                m_baseList.Add(value ? "1" : "0"); 
                
            }
            get 
            { 
                // Any first entry other than exactly 0 reads as true, including text such as
                // false.
                return ( BaseItemSet && string.Compare(m_baseList[0],"0")!= 0); 
            }
        }

        //new
        public bool ItemSet { set; get; }
        public string Item
        {
            set
            {
                m_list = new List<string>();
                if (string.IsNullOrEmpty(value))
                {
                    ItemSet = false;
                }
                else
                {
                    ItemSet = true;
                    m_list.Add(value);
                }
            }
            get { return (ItemSet == false) ? string.Empty : m_list[0]; }
        }
        public List<string> ItemList
        {
            set
            {
                if (value != null && value.Count > 0)
                {
                    ItemSet = true;
                    m_list = value;
                    return;
                }
                ItemSet = false;
                m_list = new List<string>();
            }
            get
            {
                return m_list;
            }
        }
        public long Value
        {
            set { if (m_list.Count > 0) { m_list = new List<string>(); } ItemSet = true; m_list.Add(string.Format("{0}", value)); }
            // Unlike BaseValue, Convert.ToInt64 throws FormatException when the first entry is not
            // numeric.
            get { return (ItemSet) ? Convert.ToInt64(m_list[0]) : 0; }
        }

        public bool BoolValue
        {
            set { if (m_list.Count > 0) { m_list = new List<string>(); } ItemSet = true; m_list.Add(value ? "1" : "0"); }
            // Same rule as BaseBoolValue: only an entry of exactly 0 is false.
            get { return (ItemSet && (string.Compare(m_list[0], "0") != 0)); }
        }

        //registry
        public void ResetRegItem() { RegItemSet = false; m_reglist = new List<string>(); }
        public bool RegItemSet
        {
            // Only a change of state does anything: clearing drops the registry list, while
            // setting true keeps whatever it holds.
            set 
            {
                // Resetting the item?
                if (m_regItemSet != value )
                {
                    if (!value && m_reglist.Count > 0)
                    {
                        m_reglist = new List<string>();
                    }
                    m_regItemSet = value;
                }
            }
            get
            {
                return m_regItemSet;
            }
        }
        public string RegItem
        {
            set
            {
                m_reglist = new List<string>();
                if (string.IsNullOrEmpty(value))
                {
                    RegItemSet = false;
                }
                else
                {
                    RegItemSet = true;
                    m_reglist.Add(value);
                }
            }
            get { return (RegItemSet == false) ? string.Empty : m_reglist[0]; }
        }
        public List<string> RegItemList
        {
            set
            {
                if (value != null && value.Count > 0)
                {
                    RegItemSet = true;
                    m_reglist = value;
                    return;
                }
                RegItemSet = false;
                m_reglist = new List<string>();
            }
            get
            {
                return m_reglist;
            }
        }
        public long RegValue
        {
            set { if (m_reglist.Count > 0) { m_reglist = new List<string>(); } RegItemSet = true; m_reglist.Add(string.Format("{0}", value)); }
            // Throws like Value when the first entry is not numeric.
            get { return (RegItemSet) ? Convert.ToInt64(m_reglist[0]) : 0; }
        }
        public bool RegBoolValue
        {
            set { if (m_reglist.Count > 0) { m_reglist = new List<string>(); } RegItemSet = true; m_reglist.Add(value ? "1" : "0"); }
            get
            {
                // Registry text is read more loosely than the other layers: true, t, yes or y in
                // any case, or any non-zero integer, is true. Y and 2 are true, while no, 0 or
                // non-numeric text is false.
                if (RegItemSet)
                {
                    int val;
                    if (string.Compare(m_reglist[0], "true", true) == 0 ||
                        string.Compare(m_reglist[0], "t", true) == 0 ||
                        string.Compare(m_reglist[0], "yes", true) == 0 ||
                        string.Compare(m_reglist[0], "y", true) == 0 ||
                        (int.TryParse(m_reglist[0],out val) && (val != 0)))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public int Compare(ConfigItem x, ConfigItem y)
        {
            // Owner is compared case-sensitively and tag case-insensitively, both with the current
            // culture: owners Log and log differ, while tags Level and level are equal.
            int ret = string.Compare(x.Owner, y.Owner);
            return (ret == 0) ? string.Compare(x.Tag, y.Tag, true) : ret;
        }
    }  
}
