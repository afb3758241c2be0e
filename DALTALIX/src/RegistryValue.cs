/*
 * Compares one watched registry value, loaded from configuration XML, with the live registry, and
 * rewrites or deletes it when Protect is set. The expected data comes from one of three places:
 * the rule text, the live registry captured once by Init or InitExpandXml, or, when Option is "2",
 * a routine in the static callback table that reads the shared RegistryMonitorValues instance.
 * Every mismatch goes through a LogRegError overload, which logs, advances the counters and calls
 * a ReportChange overload that posts XML events. Callers load first, then initialize, then call
 * Verify repeatedly; AddXml writes the rule data and counters back out.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DALTALIX;
using DALTALIX.Log;
using DALTALIX.Native.Win32;
using DALTALIX.Handler;
using System.IO;
using DALTALIX.Event;
using System.Xml;
using Microsoft.Win32;

namespace DALTALIX
{
    /// <summary>
    /// Clone goes through the copy constructor, so a clone carries the counters, timestamps and
    /// init flag along with the rule data.
    /// </summary>
    public class RegistryValue : ICloneable
    {
        /// <summary>
        /// Holds the key path after NormalizeName has run through the KBase setter; the copy
        /// constructor assigns this field directly, so a copied path is not normalized a second
        /// time.
        /// </summary>
        private string m_normBase = null;
        /// <summary>
        /// Backing field for VerifyCnt; its setter stamps VerifyTime whenever the count actually
        /// changes.
        /// </summary>
        private long m_verityCnt = 0;
        /// <summary>
        /// Backing field for ProtectCnt; its setter stamps ProtectTime on change, and the copy
        /// constructor writes this field directly so the copy keeps the source's ProtectTime.
        /// </summary>
        private long m_protectCnt = 0;
        /// <summary>
        /// Makes Init do its work at most once per instance; because the copy constructor copies
        /// it, an initialized clone never re-reads the registry.
        /// </summary>
        bool m_initComplete = false;
        /// <summary>
        /// Only the first backslash-separated segment is rewritten. HKEY_USERS and
        /// HKEY_CURRENT_CONFIG are matched only in their long forms, so any other root text is kept
        /// as given. Example: "HKCU\Software\X" splits into ["HKCU","Software","X"] and becomes
        /// "HKEY_CURRENT_USER\Software\X"; a bare "HKLM" becomes "HKEY_LOCAL_MACHINE\" with a
        /// trailing separator.
        /// </summary>
        public static string NormalizeName(string name)
        {
            // Accepts short-hand versions of the full registry name,
            // for instance HKCU\MyKey instead of HKEY_CURRENT_USER\MyKey.
            // This method normalizes the key for easier manipulation.
            string rootname;
            // Split always returns at least one element, so split[0] is safe even for null input,
            // which the null-coalescing turns into an empty string.
            string[] split = (name ?? "").Split('\\');
            switch (split[0])
            {
                case "HKEY_CLASSES_ROOT":
                case "HKCR":
                    rootname = "HKEY_CLASSES_ROOT";
                    break;
                case "HKEY_CURRENT_USER":
                case "HKCU":
                    rootname = "HKEY_CURRENT_USER";
                    break;
                case "HKEY_LOCAL_MACHINE":
                case "HKLM":
                    rootname = "HKEY_LOCAL_MACHINE";
                    break;
                case "HKEY_USERS":
                    rootname = "HKEY_USERS";
                    break;
                case "HKEY_CURRENT_CONFIG":
                    rootname = "HKEY_CURRENT_CONFIG";
                    break;
                default:
                    rootname = split[0];
                    break;
            }
            // Re-joins every segment after the root. When there is only the root segment the join
            // is empty, which leaves the single trailing backslash.
            string newName = rootname + @"\" + string.Join(@"\", split, 1, split.Length - 1);
            return newName;
        }

        /// <summary>
        /// Raw "value" attribute text from the rule, before escaping, expansion or initialization;
        /// Value falls back to it when InitValue is empty.
        /// </summary>
        private string m_value = string.Empty;
        /// <summary>
        /// XML-escaped copy of the rule value. InitExpandXml uses its length to know how many
        /// characters of the raw XML text to replace, so it must match the attribute text exactly
        /// as it appears in the document.
        /// </summary>
        private string m_origValue = string.Empty;

        /// <summary>
        /// MinValue for both timestamps means "never", and AddXml omits the date attributes for it.
        /// </summary>
        public RegistryValue()
        {
            VerifyTime = DateTime.MinValue;
            ProtectTime = DateTime.MinValue;
            InitValue = string.Empty;
            Context = 0;
        }

        /// <summary>
        /// Order matters here. Assigning VerifyCnt runs its setter, which may stamp VerifyTime with
        /// the current time, so VerifyTime must be copied afterwards for the source's timestamp to
        /// win.
        /// </summary>
        public RegistryValue(RegistryValue source)
        {
            Operation = source.Operation;
            Tag = source.Tag;
            RuleId = source.RuleId;
            RuleName = source.RuleName;
            Context = source.Context;
            Routine = source.Routine;
            m_normBase = source.m_normBase;
            Name = source.Name;
            Type = source.Type;
            m_value = source.m_value;
            DefaultValue = source.DefaultValue;
            Option = source.Option;
            Parm = source.Parm;
            Flags = source.Flags;
            Protect = source.Protect;
            m_protectCnt = source.m_protectCnt;
            ProtectTime = source.ProtectTime;
            // The setter stamps VerifyTime if the count differs from zero; the next assignment
            // overwrites that stamp with the source's time.
            VerifyCnt = source.VerifyCnt;
            VerifyTime = source.VerifyTime;
            NotifyCnt = source.NotifyCnt;
            m_initComplete = source.m_initComplete;
            InitValue = source.InitValue;
            m_origValue = source.m_origValue;
        }

        public object Clone()
        {
            // Returns a new instance built by the copy constructor, so counters and state are
            // copied rather than shared.
            return new RegistryValue(this);
        }

        public RuleOperation Operation { get; set; }
        public int Tag { get; set; }
        public string RuleName { get; set; }
        public string RuleId { get; set; }
        public int Context { get; set; }
        public string Routine { get; set; }
        /// <summary>
        /// Key Base
        /// </summary>
        public string KBase { get { return m_normBase; } set { m_normBase = NormalizeName(value); } }
        /// <summary>
        /// Only the loaders and the copy constructor set this. An empty Name makes Remove delete
        /// the whole key instead of a single value.
        /// </summary>
        public string Name { get; private set; }
        public string Type { get; set; }
        /// <summary>
        /// Filled by Init. When non-empty it takes precedence over the raw rule text in Value, so a
        /// baseline read from the registry becomes the expected data.
        /// </summary>
        public string InitValue { get; set; }
        /// <summary>
        /// Expected data used by Verify and AddXml, resolved in this order: the callback's value
        /// delegate when Option is "2" and the routine is found, then InitValue if it is non-empty,
        /// then the raw rule text. An unknown routine raises FindCallback's assert on every read
        /// until Init or InitExpandXml switches Option to "1".
        /// </summary>
        public string Value
        {
            get
            {
                if (Option == "2")
                {
                    RegistryCBItem item = FindCallback(this);
                    if (item != null)
                    {
                        return item.Value(this);
                    }
                }
                if (string.IsNullOrEmpty(InitValue))
                {
                    return m_value;
                }
                return InitValue;
            }
        }
        // Original Value is the value read from the config file.
        public string OrigValue
        {
            get { return m_origValue; }
            // Escapes on assignment, so the getter always returns entity-encoded text, for example
            // "a&b" is stored as "a&amp;b".
            set { m_origValue = XmlEscape(value); }
        }
        public string DefaultValue { get; set; }
        public string Option { get; set; }
        public string Parm { get; set; }
        public int Flags { get; set; }
        public bool Protect { get; set; }
        public DateTime ProtectTime { get; set; }
        /// <summary>
        /// Verify increments this on every call, so VerifyTime records the last check. Assigning
        /// the same count leaves VerifyTime unchanged.
        /// </summary>
        public long VerifyCnt
        {
            get { return m_verityCnt; }
            set
            {
                if (m_verityCnt != value)
                {
                    VerifyTime = DateTime.Now;
                }
                m_verityCnt = value;
            }
        }
        /// <summary>
        /// Set only through the VerifyCnt setter and the copy constructor; MinValue means the value
        /// has never been verified.
        /// </summary>
        public DateTime VerifyTime { get; private set; }
        /// <summary>
        /// Counts every detected change, whether or not it was repaired; advanced by the
        /// LogRegError overloads and by the deletion path in Verify.
        /// </summary>
        public long NotifyCnt { get; set; }
        /// <summary>
        /// Counts repairs. The LogRegError overloads and Verify's deletion path advance it only
        /// when Protect is set.
        /// </summary>
        public long ProtectCnt
        {
            get { return m_protectCnt; }
            set
            {
                if (m_protectCnt != value)
                {
                    ProtectTime = DateTime.Now;
                }
                m_protectCnt = value;
            }
        }

        /// <summary>
        /// Reads the "Op" attribute through the RuleCommon.OpTagList mapping, with 2 as the
        /// fallback, then delegates to the overload that takes the operation.
        /// </summary>
        public virtual void LoadOperation(XmlReader reader, string kBase, int tag, string ruleId, string ruleName, int context)
        {
            RuleOperation op = (RuleOperation)XmlHelper.ReadAttributeAsTag(reader,
                RuleCommon.OpTagList, "Op", 2);
            LoadOperation(reader, kBase, tag, ruleId, ruleName, context, op);
        }
        /// <summary>
        /// Loads a RegValue element whose key base comes from the enclosing element rather than a
        /// "key" attribute. Protect falls back to true here, whereas ReadXml falls back to false,
        /// so watch-list entries are repaired unless the XML says otherwise.
        /// </summary>
        public virtual void LoadOperation(XmlReader reader, string kBase, int tag, string ruleId, string ruleName, int context, RuleOperation op)
        {
            Operation = op;
            Tag = tag;
            RuleName = ruleName;
            RuleId = ruleId;
            Context = context;
            // Goes through the KBase setter, so the supplied base is normalized, including a null
            // base from a RegKey element without a "base" attribute.
            KBase = kBase;
            Name = XmlHelper.ReadAttributeAsString(reader, "name", string.Empty);
            Type = XmlHelper.ReadAttributeAsString(reader, "type", string.Empty);
            m_value = XmlHelper.ReadAttributeAsString(reader, "value", string.Empty);
            // Must follow the read of m_value; the escaped copy is what InitExpandXml later
            // searches and replaces in the raw XML.
            OrigValue = m_value;
            DefaultValue = XmlHelper.ReadAttributeAsString(reader, "default", string.Empty);
            Option = XmlHelper.ReadAttributeAsString(reader, "option", string.Empty);
            Parm = XmlHelper.ReadAttributeAsString(reader, "parm", string.Empty);
            Flags = XmlHelper.ReadAttributeAsInt(reader, "flags", 0);
            Protect = XmlHelper.ReadAttributeAsBool(reader, "protect", true);
            Routine = XmlHelper.ReadAttributeAsString(reader, "routine", string.Empty);    
        }

        /// <summary>
        /// Reads one Rule element of the kind AddXml writes. The Tag and Context fallbacks match
        /// the values AddXml leaves out, so omitted attributes round-trip. The counters and dates
        /// AddXml writes are not read back, so a reloaded value starts from zero.
        /// </summary>
        public virtual void ReadXml(XmlReader reader)
        {
            Operation = (RuleOperation)XmlHelper.ReadAttributeAsTag(reader,
                RuleCommon.OpTagList, "Op", 2);
            Tag = XmlHelper.ReadAttributeAsInt(reader, "Tag", 512);
            RuleId = XmlHelper.ReadAttributeAsString(reader, "RuleID", "F281D6CFF923416D898A26283E071ECC");
            RuleName = XmlHelper.ReadAttributeAsString(reader, "RuleName", "Unknown Rule");
            Context = XmlHelper.ReadAttributeAsInt(reader, "Context", 0);
            // Read from the "key" attribute and normalized by the KBase setter, so short hive
            // names in saved XML are expanded on load.
            KBase = XmlHelper.ReadAttributeAsString(reader, "key", string.Empty);
            Name = XmlHelper.ReadAttributeAsString(reader, "name", string.Empty);
            Type = XmlHelper.ReadAttributeAsString(reader, "type", string.Empty);
            m_value = XmlHelper.ReadAttributeAsString(reader, "value", string.Empty);
            OrigValue = m_value;
            DefaultValue = XmlHelper.ReadAttributeAsString(reader, "default", string.Empty);
            Option = XmlHelper.ReadAttributeAsString(reader, "option", string.Empty);
            Parm = XmlHelper.ReadAttributeAsString(reader, "parm", string.Empty);
            Flags = XmlHelper.ReadAttributeAsInt(reader, "flags", 0);
            Protect = XmlHelper.ReadAttributeAsBool(reader, "protect", false);
            Routine = XmlHelper.ReadAttributeAsString(reader, "routine", string.Empty);
        }

        /// <summary>
        /// Writes the resolved Value property, not the raw rule text, so a callback or initialized
        /// value is saved as its current result.
        /// </summary>
        public XmlNode AddXml(XmlNode parentNode)
        {
            XmlNode regValueNode = XmlHelper.AddElement("Rule", 
                string.Empty, parentNode, null);
            XmlHelper.AddAttributeAsTag(RuleCommon.OpTagList, 
                "Op", (int)Operation, regValueNode);
            XmlHelper.AddAttribute("key", KBase, regValueNode);
            XmlHelper.AddAttribute("name", Name, regValueNode);
            XmlHelper.AddAttribute("type", Type, regValueNode);
            XmlHelper.AddAttribute("value", Value, regValueNode);
            XmlHelper.AddAttribute("default", DefaultValue, regValueNode);
            XmlHelper.AddAttribute("option", Option, regValueNode);
            XmlHelper.AddAttribute("parm", Parm, regValueNode);
            XmlHelper.AddAttributeAsInt("flags", Flags, regValueNode);
            XmlHelper.AddAttribute("routine", Routine, regValueNode);
            XmlHelper.AddAttributeAsBool("protect", Protect, regValueNode);
            XmlHelper.AddAttributeAsLong("verifyCount", VerifyCnt, regValueNode);
            // A MinValue timestamp means the value was never verified, so both date attributes are
            // left out.
            if (VerifyTime != DateTime.MinValue)
            {
                XmlHelper.AddAttributeAsDate("verifyDate", VerifyTime, regValueNode, false);
                XmlHelper.AddAttribute("verifyDate_display",
                                       VerifyTime.ToLocalTime().ToString(),
                                       regValueNode);
            }
            XmlHelper.AddAttributeAsLong("protectCount", ProtectCnt, regValueNode);
            // Same rule as VerifyTime: a MinValue timestamp means no repair was ever counted.
            if (ProtectTime != DateTime.MinValue)
            {
                XmlHelper.AddAttributeAsDate("protectDate", ProtectTime, regValueNode, false);
                XmlHelper.AddAttribute("protectDate_display",
                                       ProtectTime.ToLocalTime().ToString(),
                                       regValueNode);
            }
            XmlHelper.AddAttributeAsLong("notifyCount", NotifyCnt, regValueNode);
            // Tag and Context are written only when they differ from the fallbacks ReadXml
            // applies, which keeps the saved XML short without changing what is read back.
            if (Tag != 512)
            {
                XmlHelper.AddAttributeAsInt("Tag", Tag, regValueNode);
            }
            XmlHelper.AddAttribute("RuleID", RuleId, regValueNode);
            XmlHelper.AddAttribute("RuleName", RuleName, regValueNode);
            if (Context != 0)
            {
                XmlHelper.AddAttributeAsInt("Context", Context, regValueNode);
            }
            return regValueNode;
        }

        /// <summary>
        /// Splices the initialized value into the raw XML text in place of the rule's original
        /// value attribute text and returns the new text. The caller's start index is advanced by 7
        /// characters, and the value text must begin exactly there. The replaced span is
        /// OrigValue.Length long, so OrigValue must equal the escaped text as written. Unlike Init,
        /// this does not set InitValue or the init flag.
        /// </summary>
        public string InitExpandXml(string baseXml, ref int start)
        {
            string result;
            string retVal = baseXml;

            // The caller sees the advanced index through the ref parameter; nothing else moves it.
            start += 7;

            // Remember the start of the string to initialize.
            int valueStart = start;

            if (Option == "2")
            {
                RegistryCBItem item = FindCallback(this);
                if (item != null)
                {
                    // A callback's result is spliced in only when non-empty; an empty result
                    // leaves the XML text as it was.
                    result = item.InitProc(this);
                    if (!string.IsNullOrEmpty(result))
                    {
                        retVal = retVal.Remove(valueStart, OrigValue.Length);
                        retVal = retVal.Insert(valueStart, XmlEscape(result));
                    }
                    return retVal;
                }
                else
                {
                    // Downgrading to "1" makes later reads of Value, Init and Verify take the
                    // registry-reading path instead of looking up the missing routine again.
                    Option = "1";
                }
            }
            result = InitValueProc(this);
            // xml escape the intialized string before copying it into the xml string.
            string xmlEscapedResult = XmlEscape(result);
            // Text is replaced only when the escaped result differs. Example: OrigValue "a&amp;b"
            // and result "a&b" escape to the same text, so the XML is returned untouched.
            if (string.Compare(xmlEscapedResult, OrigValue) != 0)
            {
                retVal = retVal.Remove(valueStart, OrigValue.Length);
                retVal = retVal.Insert(valueStart, xmlEscapedResult);
            }
            return retVal;
        }

        /// <summary>
        /// Sets the flag before computing, so a failure in the callback or InitValueProc is not
        /// retried on a later call and InitValue keeps its previous content.
        /// </summary>
        public void Init()
        {
            if (!m_initComplete)
            {
                m_initComplete = true;
                if (Option == "2")
                {
                    RegistryCBItem item = FindCallback(this);
                    if (item != null)
                    {
                        // With a known routine the callback's init delegate alone decides
                        // InitValue, which for most table entries is InitValueProc reading the
                        // live registry.
                        InitValue = item.InitProc(this);
                        return;
                    }
                    else
                    {
                        Option = "1";
                    }
                }
                // Reached for every option other than "2" with a known routine; for options "1"
                // and "2" this captures the current registry data as the baseline.
                InitValue = InitValueProc(this);
            }
        }

        /// <summary>
        /// Reports broken when the registry value is absent, when the expected text failed to parse
        /// (valuePresent false) or when the numbers differ. The value read from the registry, or
        /// the 0 fallback if it is absent, goes to the log as the old value.
        /// </summary>
        private bool VerifyDWord(IEventProducer producer, bool valuePresent, int val, bool report)
        {
            bool broken = false;
            bool registryValueExists = false;
            int lr = 0;
            lr = RegHelper.GetRegistryInt(KBase, Name, 0, out registryValueExists);
            if (!registryValueExists || !valuePresent || lr != val)
            {
                if (Protect && valuePresent)
                {
                    RegHelper.SetRegistryInt(KBase, Name, val);
                }
                LogRegError(producer, lr, val, report);
                broken = true;
            }
            return broken;
        }

        /// <summary>
        /// Same three conditions as VerifyDWord, applied to a 64-bit value.
        /// </summary>
        private bool VerifyQWord(IEventProducer producer, bool valuePresent, long val, bool report)
        {
            bool broken = false;
            bool registryValueExists = false;
            long lr = 0;
            lr = RegHelper.GetRegistryLong(KBase, Name, 0, out registryValueExists);
            if (!registryValueExists || !valuePresent || lr != val)
            {
                if (Protect && valuePresent)
                {
                    RegHelper.SetRegistryLong(KBase, Name, val);
                }
                LogRegError(producer, lr, val, report);
                broken = true;
            }
            return broken;
        }

        /// <summary>
        /// An empty expected string is only logged and never counts as broken. An absent or empty
        /// registry string always counts as broken. With FLAG_IGNORE_CASE set, "C:\App" in the
        /// registry and "c:\app" expected compare equal.
        /// </summary>
        private bool VerifyString(IEventProducer producer, string val, bool report)
        {
            bool broken = false;
            if (!string.IsNullOrEmpty(val))
            {
                string vv = RegHelper.GetRegistryString(KBase, Name, string.Empty);
                if (val == null)
                {
                    Service.Log.Write(LogSeverity.Info, LogCat.Protection, "KBase {0}, Name {1}: Value is empty.",
                        KBase, Name);
                    val = string.Empty;
                }
                if (string.IsNullOrEmpty(vv))
                {
                    broken = true;
                }
                else if ((Flags & FLAG_IGNORE_CASE) != 0)
                {
                    if (string.Compare(vv, val, true) != 0)
                    {
                        broken = true;
                    }
                }
                else if (vv != val)
                {
                    broken = true;
                }
                // The write happens only under Protect, but the change is logged and counted
                // either way, so notify-only rules still report drift.
                if (broken)
                {
                    if (Protect)
                    {
                        RegHelper.SetRegistryString(KBase, Name, val);
                    }
                    LogRegError(producer, vv, val, report);
                }
            }
            else
            {
                Service.Log.Write(LogSeverity.Warning, LogCat.Protection,
                    "Registry Watcher: \"{0}\"/{1}/{2}, String - provided value is empty, option = {3}",
                    KBase, Name, Type, Option);
            }
            return broken;
        }

        /// <summary>
        /// Same comparison rules as VerifyString, using the expandable-string accessors. The stored
        /// text is compared as is, so an unexpanded %VAR% in the registry must match the rule text
        /// literally.
        /// </summary>
        private bool VerifyExpandString(IEventProducer producer, string val, bool report)
        {
            bool broken = false;
            if (!string.IsNullOrEmpty(val))
            {
                string vv = RegHelper.GetRegistryExpandString(KBase, Name, string.Empty);
                if (string.IsNullOrEmpty(vv))
                {
                    broken = true;
                }
                else if ((Flags & FLAG_IGNORE_CASE) != 0)
                {
                    if (string.Compare(vv, val, true) != 0)
                    {
                        broken = true;
                    }
                }
                else if (vv != val)
                {
                    broken = true;
                }
                if (broken)
                {
                    if (Protect)
                    {
                        RegHelper.SetRegistryExpandString(KBase, Name, val);
                    }
                    LogRegError(producer, vv, Value, report);
                    broken = true;
                }
            }
            else
            {
                Service.Log.Write(LogSeverity.Warning, LogCat.Protection,
                    "Registry Watcher: \"{0}\"/{1}/{2}, Expand String - provided value is empty, option = {3}",
                    KBase, Name, Type, Option);
            }
            return broken;
        }

        /// <summary>
        /// Bit 0 of Flags; it is tested with a mask, so other bits in Flags do not affect case
        /// handling.
        /// </summary>
        public static int FLAG_IGNORE_CASE = 1;

        /// <summary>
        /// Multi-string rule values are kept as one string with elements joined by this character,
        /// so "a;b;c" means three elements and no element can itself contain ';'.
        /// </summary>
        public static char SEP_REG_MULTI_SZ = ';';

        /// <summary>
        /// Splits the rule text into elements and delegates. An empty rule value is only logged and
        /// returns false.
        /// </summary>
        private bool VerifyMutliString(IEventProducer producer, string source, bool report)
        {
            bool broken = false;
          
            if (!string.IsNullOrEmpty(source))
            {
                string[] val = source.Split(SEP_REG_MULTI_SZ);
                broken = VerifyMutliString(producer, val, report);

            }
            else
            {
                Service.Log.Write(LogSeverity.Warning, LogCat.Protection,
                    "Registry Watcher: \"{0}\"/{1}/{2}, Multi-Valued String - provided value is empty, option = {3}",
                    KBase, Name, Type, Option);
            }

            return broken;
        }


        /// <summary>
        /// Parm "1" treats the rule elements as a required prefix: they must start the registry
        /// list in order and must not reappear after it. Any other Parm requires the list to equal
        /// the rule exactly, in count and order. Example for "1": rule [a,b] with registry [b,a,c]
        /// breaks at position 0 and is repaired to [a,b,c]; registry [a,b,a] breaks because "a"
        /// reappears and is repaired to [a,b].
        /// </summary>
        private bool VerifyMutliString(IEventProducer producer, string[] val, bool report)
        {
            bool broken = false;
            string[] hv = RegHelper.GetRegistryMultiString(KBase, Name, null);
            string[] repValue = null;

            int position = 0;
            string iValue = string.Empty;
            string sValue = string.Empty;

            if (Parm == "1")
            {
                // A missing registry list, or one shorter than the rule, is broken with position 0
                // and empty old and new element text.
                if (hv == null || val.Length > hv.Length)
                {
                    // Reset the value.
                    broken = true;
                }
                else
                {
                    for (int i = 0; i < val.Length; i++)
                    {
                        if (string.Compare(val[i], hv[i], (Flags & FLAG_IGNORE_CASE) != 0) != 0)
                        {
                            broken = true;
                            position = i;
                            iValue = hv[i];
                            sValue = val[i];
                            break;
                        }
                    }
                    if (!broken)
                    {
                        // Scans every registry element past the prefix for a copy of any rule
                        // element; such a copy breaks the list even when the prefix itself
                        // matched.
                        for (int i = val.Length; i < hv.Length; i++)
                        {
                            for (int j = 0; j < val.Length; j++)
                            {
                                if ((Flags & FLAG_IGNORE_CASE) != 0)
                                {
                                    if (string.Compare(val[j], hv[i], true) == 0)
                                    {
                                        broken = true;
                                    }
                                }
                                else if (val[j] == hv[i])
                                {
                                    broken = true;
                                }
                                if (broken)
                                {
                                    broken = true;
                                    position = i;
                                    iValue = hv[i];
                                    break;
                                }
                            }
                        }
                    }
                }
                if (broken)
                {
                    // The repaired list is built as the rule elements first, followed by each
                    // registry element that is not a rule element, kept in registry order.
                    List<string> l = new List<string>();

                    foreach (string s in val)
                    {
                        l.Add(s);
                    }

                    if (hv != null)
                    {
                        foreach (string s1 in hv)
                        {
                            bool exists = false;
                            foreach (string s2 in val)
                            {
                                // Matching follows the ignore-case flag. Registry elements not in
                                // the rule are appended once per occurrence, so repeated extras
                                // stay repeated.
                                if (string.Compare(s2, s1, (Flags & FLAG_IGNORE_CASE) != 0) == 0)
                                {
                                    exists = true;
                                    break;
                                }
                            }
                            if (!exists)
                            {
                                l.Add(s1);
                            }
                        }
                    }

                    repValue = new string[l.Count];
                    l.CopyTo(repValue);
                }
            }
            else
            {
                // Exact mode: a missing list or a different length is repaired by writing the rule
                // elements as the whole list.
                if (hv == null)
                {
                    broken = true;
                    repValue = val;
                }
                else if (val.Length != hv.Length)
                {
                    broken = true;
                    repValue = val;
                }
                else
                {
                    // Stops at the first differing index and records it with both element texts
                    // for the log.
                    for (int i = 0; i < val.Length; i++)
                    {
                        if ((Flags & FLAG_IGNORE_CASE) != 0)
                        {
                            if (string.Compare(val[i], hv[i], true) != 0)
                            {
                                broken = true;
                            }
                        }
                        else if (val[i] != hv[i])
                        {
                            broken = true;
                        }
                        if (broken)
                        {
                            if (hv.Length > i)
                            {
                                iValue = hv[i];
                            }
                            if (val.Length > i)
                            {
                                sValue = val[i];
                            }
                            broken = true;
                            repValue = val;
                            position = i;
                            break;
                        }
                    }
                }
            }
            // Every broken path above sets repValue, so a detected change is always logged; the
            // registry is written only under Protect.
            if (broken && repValue != null)
            {
                if (Protect)
                {
                    RegHelper.SetRegistryMultiString(KBase, Name, repValue);
                }
                LogRegError(producer, hv, repValue, position, iValue, sValue, report);
            }
            return broken;
        }

        /// <summary>
        /// Turns the rule's hex text into bytes and compares them with the registry. Any character
        /// that is not a hex digit is skipped, so "0a 1B ff" gives the bytes 0x0a, 0x1b and 0xff. A
        /// rule with no hex digits produces no bytes, and the compare loop then never runs, so
        /// nothing is reported.
        /// </summary>
        private bool VerifyBinary(IEventProducer producer, string val, bool report)
        {
            bool broken = false;
            if (!string.IsNullOrEmpty(val))
            {
                byte[] hv = RegHelper.GetRegistryBytes(KBase, Name, null);
                char[] p1 = new char[val.Length];

                using (StringReader reader = new StringReader(val))
                {
                    reader.Read(p1, 0, val.Length);
                }

                byte[] p4 = new byte[p1.Length];

                int pos = 0;

                // duplicate characters into a new array, all lower case of course,
                // skip everything that is not a hex string character
                foreach (char c in p1)
                {
                    // Convert.ToInt16 on a char yields its code point; 48 to 57 are the codes of
                    // '0' to '9'.
                    int i = Convert.ToInt16(c);
                    if (i >= 48 && i <= 57)
                    {
                        p4[pos] = Convert.ToByte(i - 48);
                        pos++;
                    }
                    else if (c >= 'a' && c <= 'f')
                    {
                        p4[pos] = Convert.ToByte(i - 97 + 10);
                        pos++;
                    }
                    else if (c >= 'A' && c <= 'F')
                    {
                        p4[pos] = Convert.ToByte(i - 65 + 10);
                        pos++;
                    }
                }

                // Two digits make one byte, so an odd final digit is dropped; for example, five
                // digits give two bytes.
                int p2 = pos/2;
                byte[] p5 = new byte[p2];

                int p6 = 0;
                pos = 0;
                // p6 walks the digits and pos walks the bytes. An even digit index is shifted into
                // the high nibble and the following odd digit is added as the low nibble, so the
                // digits a and 5 give 0xa5.
                while (pos < p2)
                {
                    byte t1 = p4[p6];

                    if (p6%2 == 0)
                    {
                        t1 = (byte) (t1 << 4);
                        p5[pos] = t1;
                    }
                    else
                    {
                        t1 = Convert.ToByte(t1 & 0xf);

                        p5[pos] += t1;
                        pos++;
                    }
                    p6++;
                }

                // The first iteration already catches a missing registry value or a length
                // mismatch, and the break makes sure one mismatch means one write and one log
                // entry.
                for (pos = 0; pos < p5.Length; pos++)
                {
                    if (hv == null || p5.Length != hv.Length || p5[pos] != hv[pos])
                    {
                        if (Protect)
                        {
                            RegHelper.SetRegistryBytes(KBase, Name, p5);
                        }
                        LogRegError(producer, hv, p5, report);
                        broken = true;
                        break;
                    }
                }
            }
            else
            {
                Service.Log.Write(LogSeverity.Warning, LogCat.Protection,
                    "Registry Watcher: \"{0}\"/{1}/{2}, Binary - provided value is empty, option = {3}",
                    KBase, Name, Type, Option);
            }
            return broken;
        }

        /// <summary>
        /// Increments VerifyCnt on every call, which stamps VerifyTime. Option "2" with a known
        /// routine hands the whole check to the callback. Otherwise an empty expected value means
        /// the registry value must not exist, and a non-empty one is checked by type. Returns true
        /// when a change was detected, whether or not it was repaired.
        /// </summary>
        public virtual bool Verify(IEventProducer producer, bool report)
        {
            bool broken = false;

            VerifyCnt++;
            if (Option == "2")
            {
                RegistryCBItem item = FindCallback(this);
                if (item != null)
                {
                    broken = item.Verify(producer, this, report);
                    return broken;
                }
            }

            // An empty expected value means "must be absent". If the key cannot be opened or the
            // value is not there, nothing happens and the result is false.
            if (string.IsNullOrEmpty(Value))
            {
                RegistryKey normBase;
                string subkey;
                // The key is opened writable because the deletion below needs write access.
                advapi.SplitRegistryKey(KBase, out normBase, out subkey);

                using (RegistryKey key = normBase.OpenSubKey(subkey, true))
                {
                    if (key != null)
                    {
                        // Determine if the value exists.
                        try
                        {
                            if (key.GetValue(Name, null) != null)
                            {
                                // deleted is true only when the value was actually removed, which
                                // tells ReportChange whether to mark the change as a deletion.
                                bool deleted = false;
                                if (Protect)
                                {
                                    deleted = true;
                                    Service.Log.Write(LogSeverity.Info, LogCat.Protection,
                                        "Registry Watcher: \"{0}\"/{1}/{2} - deleting value",
                                        KBase, Name, Type);
                                    // Name is not case sensitive.
                                    key.DeleteValue(Name, false);
                                    ProtectCnt++;
                                }
                                broken = true;
                                NotifyCnt++;
                                // The security event is requested only when the value was both
                                // protected and reported; the notification event is posted in
                                // every case.
                                ReportChange(producer, Protect && report, deleted);
                            }
                            // Returning from inside the try skips the type checks below; an
                            // exception instead falls through to the final return with broken
                            // still false.
                            return broken;
                        }
                        catch (Exception e)
                        {
                            Service.Log.Write(LogSeverity.Info, LogCat.Protection, e,
                                "Registry Watcher: \"{0}\"/{1}/{2} - deleting value, exception: ",
                                KBase, Name, Type);
                        }
                    }
                }
            }
            else if (Type == "REG_DWORD")
            {
                if (!string.IsNullOrEmpty(Value))
                {
                    int val = 0;
                    bool valPresent = false;
                    try
                    {
                        // Convert.ToInt32 accepts decimal text only, so "abc" or "0x10" throws;
                        // valPresent then stays false and VerifyDWord treats the value as broken.
                        val = Convert.ToInt32(Value);
                        valPresent = true;
                    }
                    catch (Exception)
                    {
                    }
                    broken = VerifyDWord(producer, valPresent, val, report);
                }
                else
                {
                    Service.Log.Write(LogSeverity.Warning, LogCat.Protection,
                                       "Registry Watcher: \"{0}\"/{1}/{2}, DWord - provided value is empty, option = {3}",
                                       KBase, Name, Type, Option);
                }
            }
            else if (Type == "REG_QWORD")
            {
                if (!string.IsNullOrEmpty(Value))
                {
                    long val = 0;
                    bool valPresent = false;
                    try
                    {
                        // Same decimal-only parsing as the DWORD case, widened to 64 bits.
                        val = Convert.ToInt64(Value);
                        valPresent = true;
                    }
                    catch (Exception)
                    {
                    }
                    broken = VerifyQWord(producer, valPresent, val, report);
                }
                else
                {
                    Service.Log.Write(LogSeverity.Warning, LogCat.Protection,
                                       "Registry Watcher: \"{0}\"/{1}/{2}, QWord - provided value is empty, option = {3}",
                                       KBase, Name, Type, Option);
                }
            }
            else if (Type == "REG_BINARY")
            {
                broken = VerifyBinary(producer, Value, report);
            }
            else if (Type == "REG_SZ")
            {
                broken = VerifyString(producer, Value, report);
            }
            else if (Type == "REG_MULTI_SZ")
            {
                broken = VerifyMutliString(producer, Value, report);
            }
            else if (Type == "REG_EXPAND_SZ")
            {
                broken = VerifyExpandString(producer, Value, report);
            }
            else
            {
                // Types not handled above are logged and never count as broken.
                Service.Log.Write(LogSeverity.Info, LogCat.Protection,
                    "Registry Watcher: \"{0}\"/{1}/{2}, Unsupported", KBase, Name, Type);
            }
            return broken;
        }

        /// <summary>
        /// Deletes what this rule names, whatever Protect is set to. An empty Name removes the
        /// whole key; a value that is not a multi-string, or a multi-string without Parm "1", is
        /// deleted outright; a multi-string with Parm "1" loses only the elements equal to Value.
        /// </summary>
        public virtual void Remove(IEventProducer producer, bool report)
        {
            RegistryKey key;
            string subKey;
            advapi.SplitRegistryKey(KBase, out key, out subKey);
            if (string.IsNullOrEmpty(Name))
            {
                string[] parts = subKey.Split('\\');
                // Splits the subkey at its last separator: "Software\Vendor\App" gives the parent
                // "Software\Vendor" and the leaf "App", which are passed separately to the subtree
                // removal.
                int pos = subKey.LastIndexOf('\\');
                string normBase = subKey.Remove(pos);
                string last = subKey.Remove(0, pos+1);
                RegHelper.RemoveRegistrySubtree(key, normBase, last);
                // Key deletion is only logged; no ReportChange event is posted for it.
                Service.Log.Write(LogSeverity.Notice, LogCat.Protection, "Deleted Registry Key: {0}", KBase);
                return;
            }
            else if (Type != "REG_MULTI_SZ")
            {
                RegHelper.RemoveRegistryValue(key, subKey, Name);
                Service.Log.Write(LogSeverity.Notice, LogCat.Protection,
                    "Deleted Registry Value: {0}, value: {1}, type: {2}",
                    KBase, Name, Type);
                // Always reported as a deletion, because the value is removed unconditionally
                // here.
                ReportChange(producer, report, true);
                return;
            }

            if (Parm != "1")
            {
                RegHelper.RemoveRegistryValue(key, subKey, Name);
                Service.Log.Write(LogSeverity.Notice, LogCat.Protection,
                    "Deleted Registry Value: {0}, value: {1}, type: {2}",
                    KBase, Name, Type);
                ReportChange(producer, report, true);
                return;
            }

            // Only the element-removal path needs the current list; Value is compared as one
            // element and is not split on ';'.
            string[] vals = RegHelper.GetRegistryMultiString(KBase, Name, null);
            if (vals != null && vals.Length != 0)
            {
                List<string> newVal = new List<string>();
                // Position of the removed element, -1 if not found.
                int pos = -1;
                int i = 0;
                foreach(string s in vals)
                {
                    // Uses an invariant ignore-case compare regardless of Flags. Example: list
                    // [a,B,c] with Value "b" gives pos 1 and the new list [a,c]; if several
                    // elements match, pos ends at the last one.
                    if (string.Compare(Value, s, StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        pos = i;
                    }
                    else
                    {
                        newVal.Add(s);
                    }
                    i++;
                }
                // The list is rewritten and logged only when at least one element was removed.
                if (newVal.Count != vals.Length)
                {
                    string[] repret = newVal.ToArray();
                    RegHelper.SetRegistryMultiString(KBase, Name, repret);
                    LogRegError(producer, vals, repret, pos, Value, string.Empty, report);
                }
            }
        }

        public string ExpandMacro(string value, List<EnvironmentMacro> macroList)
        {
            // Forwards to the shared macro expander with the given macro list.
            return EnvironmentMacro.ExpandMacro(value, macroList, true);
        }

        private void LogRegError(IEventProducer producer, int initValue, int setValue, bool report)
        {
            // Both numbers are logged in decimal; an absent registry value shows up as 0, the
            // fallback used by VerifyDWord.
            LogRegError(producer, initValue.ToString(), setValue.ToString(), report);
        }

        private void LogRegError(IEventProducer producer, long initValue, long setValue, bool report)
        {
            LogRegError(producer, initValue.ToString(), setValue.ToString(), report);
        }

        
        /// <summary>
        /// Formats each byte as two lowercase hex digits separated by spaces, so {0x0A, 0xFF}
        /// becomes "0a ff". A null array becomes an empty string, which the string overload then
        /// leaves out of the message.
        /// </summary>
        private void LogRegError(IEventProducer producer, byte[] initValue, byte[] setValue, bool report)
        {
            StringBuilder oldBytes = new StringBuilder();
            StringBuilder newBytes = new StringBuilder();

            if (initValue != null)
            {
                foreach (byte b in initValue)
                {
                    if (oldBytes.Length != 0)
                    {
                        oldBytes.Append(" ");
                    }
                    oldBytes.AppendFormat("{0:x02}", b);
                }
            }
            if (setValue != null)
            {
                foreach (byte b in setValue)
                {
                    if (newBytes.Length != 0)
                    {
                        newBytes.Append(" ");
                    }
                    newBytes.AppendFormat("{0:x02}", b);
                }
            }
            LogRegError(producer, oldBytes.ToString(), newBytes.ToString(), report);
        }

        /// <summary>
        /// Builds an Element document for a deletion. When reportHack is true it records a security
        /// audit entry and posts event 101; event 102 is posted every time, so listeners always see
        /// the change.
        /// </summary>
        private void ReportChange(IEventProducer producer, bool reportHack, bool deleted)
        {
            XmlDocument doc;
            XmlNode elem;
            XmlHelper.CreateDocument("Element", out doc, out elem);
            // Development Note: Make sure the tag names are the same as those in
            // the config file, its used for decoding in the management console.
            XmlHelper.AddAttribute("Key", KBase, elem);
            XmlHelper.AddAttribute("Name", Name, elem);
            XmlHelper.AddAttributeAsBool("Protect", Protect, elem);
            XmlHelper.AddAttributeAsBool("Deleted", deleted, elem);
            if (reportHack)
            {
                Audit.RecordSecurityEvent(producer, ReportCat.SecurityEventsRegistry,
                    ReportEvents.SECURITY_REGISTRY_PROTECTION_RPT, "SelfDefense", "Registry",
                    "Deleted", null, KBase + "/" + Name);
                XmlEvent e3 = new XmlEvent(101, eSensitivity.Info,
                                            DALTALIXFeature.All, doc.OuterXml);
                Service.Event.PostEvent(producer, e3);
            }
            XmlEvent e4 = new XmlEvent(102, eSensitivity.Info,
                                        DALTALIXFeature.All, doc.OuterXml);
            Service.Event.PostEvent(producer, e4);
        }

        /// <summary>
        /// Multi-string variant. Position, Old and New are added only when the first differing
        /// element texts differ, and the full lists go into OldList and NewList child elements.
        /// </summary>
        private void ReportChange(IEventProducer producer, bool reportHack, string[] initValue, string[] setValue,
            int position, string iValue, string sValue)
        {
            XmlDocument doc;
            XmlNode elem;
            XmlHelper.CreateDocument("Element", out doc, out elem);
            // Development Note: Make sure the tag names are the same as those in
            // the config file, its used for decoding in the management console.
            XmlHelper.AddAttribute("Key", KBase, elem);
            XmlHelper.AddAttribute("Name", Name, elem);
            XmlHelper.AddAttributeAsBool("Protect", Protect, elem);
            // Equal element texts mean no single differing position was found, for example a pure
            // length mismatch, so the position attributes are left out.
            if (iValue != sValue)
            {
                XmlHelper.AddAttributeAsInt("Position", position, elem);
                if (!string.IsNullOrEmpty(iValue))
                {
                    XmlHelper.AddAttribute("Old", iValue, elem);
                }
                if (!string.IsNullOrEmpty(sValue))
                {
                    XmlHelper.AddAttribute("New", sValue, elem);
                }
            }
            if (initValue != null && initValue.Length != 0)
            {
                XmlNode info = XmlHelper.AddElement("OldList", string.Empty, elem, null);
                foreach (string v in initValue)
                {
                    XmlHelper.AddAttribute("Element", v, info);
                }
            }
            if (setValue != null && setValue.Length != 0)
            {
                XmlNode info = XmlHelper.AddElement("NewList", string.Empty, elem, null);
                foreach (string v in setValue)
                {
                    XmlHelper.AddAttribute("Element", v, info);
                }
            }
            // The audit entry and event 101 come only with protection and reporting both on; event
            // 102 below is unconditional.
            if (reportHack)
            {
                Audit.RecordSecurityEvent(producer, ReportCat.SecurityEventsRegistry, 
                    ReportEvents.SECURITY_REGISTRY_PROTECTION_RPT, "SelfDefense", "Registry",
                    "Restored", null, KBase + "/" + Name);
                XmlEvent e3 = new XmlEvent(101, eSensitivity.Info,
                                            DALTALIXFeature.All, doc.OuterXml);
                Service.Event.PostEvent(producer, e3);
            }
            XmlEvent e4 = new XmlEvent(102, eSensitivity.Info,
                                       DALTALIXFeature.All, doc.OuterXml);
            Service.Event.PostEvent(producer, e4);
        }

        /// <summary>
        /// Joins both lists with spaces for a one-line log message, notes any length or position
        /// mismatch, then updates the counters and posts events. Example: old [a,b] and new [a,b,c]
        /// add " Length mis-match: 2, 3".
        /// </summary>
        private void LogRegError(IEventProducer producer, string[] initValue, string[] setValue, int position,
            string iValue, string sValue, bool report)
        {
            StringBuilder initBytes = new StringBuilder();
            StringBuilder setBytes = new StringBuilder();

            if (initValue != null)
            {
                foreach (string b in initValue)
                {
                    if (initBytes.Length != 0)
                    {
                        initBytes.Append(" ");
                    }
                    initBytes.Append(b);
                }
            }           
            if (setValue != null)
            {
                foreach (string b in setValue)
                {
                    if (setBytes.Length != 0)
                    {
                        setBytes.Append(" ");
                    }
                    setBytes.Append(b);
                }
            }
            StringBuilder message;
            if (Protect)
            {
                message = new StringBuilder("Registry Fix - Key = ");
            }
            else
            {
                message = new StringBuilder("Registry Notify - Key = ");
            }
            message.Append(KBase);
            message.Append("  Name = ");
            message.Append(Name);
            if (initValue != null && setValue != null && initValue.Length != setValue.Length)
            {
                message.AppendFormat(" Length mis-match: {0}, {1}", initValue.Length, setValue.Length);
            }
            if (iValue != sValue)
            {
                message.AppendFormat(" Value mis-match at: {0}, {1}, {2}", position, iValue, sValue);
            }
            message.AppendFormat(" Initial Value = \"{0}\"", initBytes);
            message.AppendFormat(" Set Value = \"{0}\"", setBytes);
 
            // The severity is always Notice; only the leading word switches between "Warning" and
            // "Info" depending on Protect.
            Service.Log.Write(LogSeverity.Notice, LogCat.Protection,
                "{0}: {1}", Protect ? "Warning" : "Info", message);
            // ProtectCnt follows the Protect flag rather than whether this caller actually wrote
            // the registry.
            if (Protect)
            {
                ProtectCnt++;
            }
            // ProtectCnt is bumped before the events are posted, and NotifyCnt right after, so
            // every logged change is counted exactly once.
            ReportChange(producer, Protect && report, initValue, setValue, position, iValue, sValue);
            NotifyCnt++;
        }

        /// <summary>
        /// Scalar variant of the change report. Old and New are omitted when empty, and the audit
        /// record also carries the old value.
        /// </summary>
        private void ReportChange(IEventProducer producer, bool reportHack, string initValue, string setValue)
        {
            XmlDocument doc;
            XmlNode elem;
            XmlHelper.CreateDocument("Element", out doc, out elem);
            // Development Note: Make sure the tag names are the same as those in
            // the config file, its used for decoding in the management console.
            XmlHelper.AddAttribute("Key", KBase, elem);
            XmlHelper.AddAttribute("Name", Name, elem);
            XmlHelper.AddAttributeAsBool("Protect", Protect, elem);
            if (!string.IsNullOrEmpty(initValue))
            {
                XmlHelper.AddAttribute("Old", initValue, elem);
            }
            if (!string.IsNullOrEmpty(setValue))
            {
                XmlHelper.AddAttribute("New", setValue, elem);
            }
            if (reportHack)
            {
                Audit.RecordSecurityEvent(producer, ReportCat.SecurityEventsRegistry, 
                    ReportEvents.SECURITY_REGISTRY_PROTECTION_RPT, "SelfDefense", "Registry",
                    "Restored", initValue, KBase + "/" + Name);
                XmlEvent e3 = new XmlEvent(101, eSensitivity.Info,
                                            DALTALIXFeature.All, doc.OuterXml);
                Service.Event.PostEvent(producer, e3);
            }
            XmlEvent e4 = new XmlEvent(102, eSensitivity.Info,
                                            DALTALIXFeature.All, doc.OuterXml);
            Service.Event.PostEvent(producer, e4);
        }

        /// <summary>
        /// Common sink for every scalar mismatch. It builds a log line that omits empty old or new
        /// text, advances ProtectCnt when Protect is set, posts the events and advances NotifyCnt.
        /// </summary>
        private void LogRegError(IEventProducer producer, string initValue, string setValue, bool report)
        {
            StringBuilder message;
            if (Protect)
            {
                message = new StringBuilder("Registry Fix - Key = ");
            }
            else
            {
                message = new StringBuilder("Registry Notify - Key = ");
            }
            message.Append(KBase);
            message.Append("  Name = ");
            message.Append(Name);
            if (!string.IsNullOrEmpty(initValue))
            {
                message.AppendFormat(" Initial Value = \"{0}\"", initValue);
            }
            if (!string.IsNullOrEmpty(setValue))
            {
                message.AppendFormat(" Set Value = \"{0}\"", setValue);
            }
            Service.Log.Write(LogSeverity.Notice, LogCat.Protection,
                "{0}: {1}", Protect ? "Warning" : "Info", message);
            if (Protect)
            {
                ProtectCnt++;
            }
            ReportChange(producer, Protect && report, initValue, setValue);
            NotifyCnt++;
        }

        /// <summary>
        /// Searches the static table linearly, ignoring case, and the first routine name that
        /// matches wins. A null or unknown Routine raises an assert and returns null, so callers
        /// fall back to their non-callback path.
        /// </summary>
        private RegistryCBItem FindCallback(RegistryValue val)
        {
            foreach (RegistryCBItem item in callbackList)
            {
                if (string.Compare(val.Routine, item.Routine, true) == 0)
                {
                    return item;
                }
            }
            Service.Assert(false, LogCat.Assert, "Undefined registry callback routine '{0}'", val.Routine);
            return null;
        }

        /// <summary>
        /// An empty default always yields an empty string; otherwise the default text goes through
        /// expandString.
        /// </summary>
        private static string GetDefaultValue(RegistryValue val)
        {
            string result = val.DefaultValue;
            if (!string.IsNullOrEmpty(val.DefaultValue))
            {
                result = expandString(val, val.DefaultValue);
            }
            else
            {
                result = string.Empty;
            }
            return result;
        }

        /// <summary>
        /// Init delegate for imagePath, so initialization yields the raw rule text unchanged.
        /// </summary>
        private static string ValueProc(RegistryValue val)
        {
            return val.m_value;
        }

        /// <summary>
        /// Escapes the specified unescaped.
        /// </summary>
        /// <param name="unescaped">The unescaped.</param>
        private static string XmlEscape(string unescaped)
        {
            // SecurityElement.Escape replaces <, >, &, " and ' with entities, so "a<b" becomes
            // "a&lt;b".
            return System.Security.SecurityElement.Escape(unescaped);
        }

        private static string xmlExpandString(RegistryValue val, string value)
        {
            // Expands first and then escapes, giving text that can be placed in an XML attribute.
            return XmlEscape(expandString(val, value));
        }

        /// <summary>
        /// Only Parm "2" with non-empty input changes anything: the result is then the macro
        /// expansion of the rule's m_value, and the value argument serves only as the trigger. For
        /// multi-strings each ';' element is expanded on its own and the separators are kept.
        /// </summary>
        private static string expandString(RegistryValue val, string value)
        {
            string result = value;
            if (val.Parm == "2" && !string.IsNullOrEmpty(value))
            {
                if (val.Type != "REG_MULTI_SZ")
                {
                    result = val.ExpandMacro(val.m_value, RegistryMonitorValues.Instance.MarcoList);
                }
                else
                {
                    string[] vals = val.m_value.Split(SEP_REG_MULTI_SZ);
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < vals.Length; i++)
                    {
                        if (i > 0)
                        {
                            sb.Append(SEP_REG_MULTI_SZ);
                        }
                        sb.Append(val.ExpandMacro(vals[i], RegistryMonitorValues.Instance.MarcoList));
                    }
                    result = sb.ToString();
                }
            }
            return result;
        }


        /// <summary>
        /// Options "1" and "2" capture the current registry data as text, falling back to the rule
        /// default when it is absent. Any other option, including an empty one, expands the rule
        /// text instead. The text produced must be in the same form Verify later parses: decimal
        /// for numbers, ';'-joined elements for multi-strings and spaced hex for binary.
        /// </summary>
        private static string InitValueProc(RegistryValue val)
        {
            bool regValPresent = true;

            string result = string.Empty;

            if (val.Option == "2" || val.Option == "1")
            {
                if (val.Type == "REG_SZ")
                {
                    string vv = null;
                    vv = RegHelper.GetRegistryString(val.KBase, val.Name, null, out regValPresent);
                    // A null read or an absent value falls back to the default, which may itself
                    // be empty.
                    if (vv != null && regValPresent)
                    {
                        result = vv;
                    }
                    else
                    {
                        result = GetDefaultValue(val);
                    }
                }
                else if (val.Type == "REG_MULTI_SZ")
                {
                    string vv = string.Empty;
                    // Without Parm "1", the registry list is joined with ';', so registry [a,b]
                    // becomes "a;b".
                    if (val.Parm != "1")
                    {
                        string[] mvv = RegHelper.GetRegistryMultiString(val.KBase, val.Name, null, out regValPresent);
                        if (mvv != null && regValPresent)
                        {
                            StringBuilder sb = new StringBuilder();
                            for (int i = 0; i < mvv.Length; i++)
                            {
                                if (i > 0)
                                {
                                    sb.Append(SEP_REG_MULTI_SZ);
                                }
                                sb.Append(mvv[i]);
                            }
                            result = sb.ToString();
                        }
                        else if (!string.IsNullOrEmpty(val.DefaultValue))
                        {
                            result = GetDefaultValue(val);
                        }
                    }
                    else
                    {
                        // With Parm "1", the rule's own Value is the baseline: each element is
                        // macro-expanded and the result is returned at once. An empty Value yields
                        // an empty string.
                        vv = val.Value;
                        if (!string.IsNullOrEmpty(vv))
                        {
                            // Default value are stored directly into the Value attribute
                            // of the config file, therefore trigger with options
                            // PARM_ADD_ELEMENTS and PARM_EXPAND_VALUE.
                            string[] vs = vv.Split(SEP_REG_MULTI_SZ);
                            StringBuilder sb = new StringBuilder();
                            for (int i = 0; i < vs.Length; i++)
                            {
                                if (i > 0)
                                {
                                    sb.Append(SEP_REG_MULTI_SZ);
                                }
                                sb.Append(val.ExpandMacro(vs[i], RegistryMonitorValues.Instance.MarcoList));
                            }
                            return sb.ToString();
                        }
                    }
                }
                else if (val.Type == "REG_EXPAND_SZ")
                {
                    string vv = RegHelper.GetRegistryExpandString(val.KBase, val.Name, string.Empty, out regValPresent);
                    // Both presence and non-empty text are required; otherwise the default is used
                    // only when one is configured.
                    if (regValPresent && !string.IsNullOrEmpty(vv))
                    {
                        result = vv;
                    }
                    else if (!string.IsNullOrEmpty(val.DefaultValue))
                    {
                        result = GetDefaultValue(val);
                    }
                }
                else if (val.Type == "REG_DWORD")
                {
                    int vv = RegHelper.GetRegistryInt(val.KBase, val.Name, 0, out regValPresent);
                    // A present DWORD is stored as decimal text, so 0x10 in the registry becomes
                    // "16", which Verify's Convert.ToInt32 accepts.
                    if (regValPresent)
                    {
                        result = Convert.ToString(vv);
                    }
                    else if (!string.IsNullOrEmpty(val.DefaultValue))
                    {
                        result = GetDefaultValue(val);
                    }
                }
                else if (val.Type == "REG_QWORD")
                {
                    long vv = RegHelper.GetRegistryLong(val.KBase, val.Name, 0, out regValPresent);
                    if (regValPresent)
                    {
                        result = Convert.ToString(vv);
                    }
                    else if (!string.IsNullOrEmpty(val.DefaultValue))
                    {
                        result = GetDefaultValue(val);
                    }
                }
                else if (val.Type == "REG_BINARY")
                {
                    // Formats the bytes as lowercase hex pairs separated by single spaces, the
                    // form VerifyBinary parses back. An absent value leaves the result empty, and
                    // binary values never use the default.
                    byte[] vals = RegHelper.GetRegistryBytes(val.KBase, val.Name, null);
                    if (vals != null)
                    {
                        byte b;
                        char hex;
                        char sep = ' ';
                        string output = string.Empty;

                        for (int i = 0; i < vals.Length; i++)
                        {
                            b = vals[i];
                            for (int k = 0; k < 2; k++)
                            {
                                if (k == 0)
                                {
                                    // High nibble first: 0xAB is masked to 0xA0 and shifted to
                                    // 0x0A, giving 'a'; the else branch then takes 0x0B, giving
                                    // 'b', so the byte becomes "ab".
                                    b = (byte)(b & 0xf0);
                                    b = (byte)(b = (byte)(b >> 4));
                                }
                                else
                                {
                                    b = vals[i];
                                    b = (byte)(b & 0xf);
                                }
                                if (b >= 0 && b <= 9)
                                {
                                    output += Convert.ToString(b);
                                }
                                if (b >= 0xa && b <= 0xf)
                                {
                                    hex = (char)(b + 'a' - 10);
                                    output += Convert.ToString(hex);
                                }
                            }
                            if (i < vals.Length - 1)
                            {
                                output += Convert.ToString(sep);
                            }
                        }
                        result = output;
                    }
                }
                else if (!string.IsNullOrEmpty(val.DefaultValue))
                {
                    result = GetDefaultValue(val);
                }
            }
            // OPTION_EXPAND_VALUE.
            else
            {
                // Options other than "1" and "2" take the rule text, expanded only when Parm is
                // "2".
                result = expandString(val, val.m_value);
            }
            return result;
        }

        private static string valueInstallDir(RegistryValue val)
        {
            // The executable path with one separator appended, the same string verifyInstallDir
            // expects in the registry, so "C:\Tools" becomes "C:\Tools\".
            char sep = Path.DirectorySeparatorChar;
            return Service.Directories.ExecPath + sep;
        }

        private static bool verifyInstallDir(IEventProducer producer, RegistryValue val, bool report)
        {
            char sep = Path.DirectorySeparatorChar;
            string execFullPath = Service.Directories.ExecPath + sep;
            return val.VerifyString(producer, execFullPath, report);
        }

        private static string valueExternalOverride(RegistryValue val)
        {
            // -1 means no override is set, in which case the expected value is empty.
            if (RegistryMonitorValues.Instance.OverrideEnforced != -1)
            {
                return Convert.ToString(RegistryMonitorValues.Instance.OverrideEnforced);
            }
            else
            {
                return string.Empty;
            }
        }

        private static bool verifyExternalOverride(IEventProducer producer, RegistryValue csdVal, bool report)
        {
            // The && short-circuits, so with no override set nothing is checked or written and the
            // result is false.
            return RegistryMonitorValues.Instance.OverrideEnforced != -1 &&
                   csdVal.VerifyDWord(producer, true, RegistryMonitorValues.Instance.OverrideEnforced, report);
        }

        private static string valueDALTALIXServiceStartup(RegistryValue val)
        {
            // This returns the state even when it is -1, whereas the matching verify skips the
            // check in that case.
            return Convert.ToString(RegistryMonitorValues.Instance.DALTALIXServiceStartState);
        }

        private static bool verifyDALTALIXServiceStartup(IEventProducer producer, RegistryValue val, bool report)
        {
            // A state of -1 disables the check; any other state is enforced as a DWORD through
            // VerifyDWord.
            return RegistryMonitorValues.Instance.DALTALIXServiceStartState != -1 &&
                val.VerifyDWord(producer, true, RegistryMonitorValues.Instance.DALTALIXServiceStartState, report);
        }

        private static string valueSecureStorePath(RegistryValue val)
        {
            return RegistryMonitorValues.Instance.SecureStorePath;
        }
        
        /// <summary>
        /// Returns the XML text unchanged and does not move start.
        /// </summary>
        private static string initSecureStorePath(RegistryValue val, string baseXml, ref int start)
        {
            return baseXml;
        }

        private static bool verifySecureStorePath(IEventProducer producer, RegistryValue val, bool report)
        {
            // Compares against the shared secure-store path with VerifyString's rules, so an empty
            // path is only logged.
            return val.VerifyString(producer, RegistryMonitorValues.Instance.SecureStorePath, report);
        }

        private static string valueDriverStorePath(RegistryValue val)
        {
            return RegistryMonitorValues.Instance.CommonStorePath;
        }

        private static bool verifyDriverStorePath(IEventProducer producer, RegistryValue val, bool report)
        {
            return val.VerifyString(producer, RegistryMonitorValues.Instance.CommonStorePath, report);
        }

        private static string valueAppDataPath(RegistryValue val)
        {
            return RegistryMonitorValues.Instance.AppDataPath;
        }

        private static bool verifyAppDataPath(IEventProducer producer, RegistryValue val, bool report)
        {
            return val.VerifyString(producer, RegistryMonitorValues.Instance.AppDataPath, report);
        }

        private static string valueDALTALIXServiceFailureAction(RegistryValue val)
        {
            // Picks one of two ZESCONST byte tables depending on ServiceRequired and formats it as
            // spaced lowercase hex, the same layout the byte-array LogRegError uses.
            byte[] regValue = null;
            if (RegistryMonitorValues.Instance.ServiceRequired)
            {
                regValue = ZESCONST.RegServiceOn;
            }
            else
            {
                regValue = ZESCONST.RegServiceOff;
            }
            StringBuilder sb = new StringBuilder();
            foreach (byte b in regValue)
            {
                if (sb.Length != 0)
                {
                    sb.Append(" ");
                }
                sb.AppendFormat("{0:x02}", b);
            }
            return sb.ToString();
        }

        /// <summary>
        /// True only when the registry bytes exactly equal the table for the current
        /// ServiceRequired setting; a null read counts as a mismatch.
        /// </summary>
        private static bool IsSaveFailureAction(byte[] regVal)
        {
            byte[] doIt = null;
            if (regVal == null)
            {
                return false;
            }
            if (RegistryMonitorValues.Instance.ServiceRequired)
            {
                 doIt = ZESCONST.RegServiceOn;
            }
            else
            {
                doIt = ZESCONST.RegServiceOff;
            }
            if (regVal.Length != doIt.Length)
            {
                return false;
            }
            for (int i = 0; i < doIt.Length; i++)
            {
                if (regVal[i] != doIt[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The ZESCONST call for the key base is made whether or not Protect is set; LogRegError
        /// then logs the old and new bytes and counts a repair only under Protect.
        /// </summary>
        private static void SetFailureAction(IEventProducer producer, RegistryValue val,
            byte[] curBytes, bool report)
        {
            byte[] newBytes;
            if (RegistryMonitorValues.Instance.ServiceRequired)
            {
                newBytes = ZESCONST.RegServiceOn;
                ZESCONST.RequiredServiceOn(val.KBase);
            }
            else
            {
                newBytes = ZESCONST.RegServiceOff;
                ZESCONST.RequiredServiceOff(val.KBase);
            }
            val.LogRegError(producer, curBytes, newBytes, report);
        }

        private static bool verifyDALTALIXServiceFailureAction(IEventProducer producer, RegistryValue val, bool report)
        {
            byte[] regVal = null;
            try
            {
                // A read failure is swallowed and leaves regVal null, which IsSaveFailureAction
                // treats as a mismatch, so the failure action is reapplied.
                regVal = RegHelper.GetRegistryBytes(val.KBase, val.Name, null);
            }
            catch
            {
            }
            if (!IsSaveFailureAction(regVal))
            {
                SetFailureAction(producer, val, regVal, report);
                return true;
            }
            return false;
        }


        private static string valueSesStart(RegistryValue val)
        {
            // Same pattern as the other driver entries: the value shows the shared start state,
            // and verification is skipped when that state is -1.
            return Convert.ToString(RegistryMonitorValues.Instance.SESDriverStartState);
        }

        private static bool verifySesStart(IEventProducer producer, RegistryValue val, bool report)
        {
            // Enforces the shared driver start state as a DWORD unless it is -1.
            return RegistryMonitorValues.Instance.SESDriverStartState != -1 &&
                val.VerifyDWord(producer, true, RegistryMonitorValues.Instance.SESDriverStartState, report);
        }

        private static string valueDACDriverStartup(RegistryValue val)
        {
            return Convert.ToString(RegistryMonitorValues.Instance.DACDriverStartState);
        }

        private static bool verifyDACDriverStartup(IEventProducer producer, RegistryValue val, bool report)
        {
            // Same enforcement for the state that also decides how verifyDACFilter treats the
            // filter list.
            return RegistryMonitorValues.Instance.DACDriverStartState != -1 &&
                val.VerifyDWord(producer, true, RegistryMonitorValues.Instance.DACDriverStartState, report);
        }

        private static string valueDACFilter(RegistryValue val)
        {
            // if (State != 0), remove the path from the rule (val.m_value).
            if (RegistryMonitorValues.Instance.DACDriverStartState == 0)
            {
                // With the state at 0 the rule's elements are expected; any other state expects
                // nothing, since verifyDACFilter then removes those elements.
                return val.m_value;
            }
            else
            {
                return string.Empty;
            }
        }
        
        /// <summary>
        /// With the start state at 0 the rule elements must be present, checked by
        /// VerifyMutliString in the mode set by Parm. With any other state every registry element
        /// equal to a rule element, ignoring case, is removed, and the first removal is reported.
        /// Example: rule "x;y" and registry [a,X,b] leave [a,b] with position 1, old "X" and new
        /// "x".
        /// </summary>
        static bool verifyDACFilter(IEventProducer producer, RegistryValue rv, bool report)
        {
            string[] vv = rv.m_value.Split(SEP_REG_MULTI_SZ);
            // Enforcement reuses the ordinary multi-string check, so the Parm rules of
            // VerifyMutliString apply here too.
            if (RegistryMonitorValues.Instance.DACDriverStartState == 0)
            {
                // Create the registry Key if it doesn't exist yet.
                return rv.VerifyMutliString(producer, vv, report);
            }
            string[] hv = null;
            try
            {
                hv = RegHelper.GetRegistryMultiString(rv.KBase, rv.Name, null);
            }
            catch
            {
            }
            // A missing or empty list has nothing to remove, so this is not a change.
            if (hv == null || hv.Length == 0)
            {
                return false;
            }
            // Remove all element in rv.m_value from hv, since the value is not 0.
            string[] repValue = null;
            int position = 0;
            string iValue = string.Empty;
            string sValue = string.Empty;
            bool broken = false;
            bool removed = false;
            // The following code checks if any element in hv is in vv.  
            // If so the element in hv is removed only those are removed.        
            List<string> keepList = new List<string>();
            int i = 0;
            // Outer loop creates a pool of new elements.
            foreach (string hString in hv)
            {
                // ss keeps the rule's spelling of the match, so the report shows both the registry
                // text and the rule text.
                bool exists = false;
                string ss = string.Empty;
                // Inner loop checks whether the element is in the rule value.
                foreach (string vString in vv)
                {
                    if (string.Compare(hString, vString, true) == 0)
                    {
                        ss = vString;
                        exists = true;
                        break;
                    }
                }
                if (!exists)
                {
                    keepList.Add(hString);
                }
                else
                {
                    // Only the first removed element is recorded; later removals just drop out of
                    // keepList.
                    if (!removed)
                    {
                        position = i;
                        iValue = hString;
                        sValue = ss;
                    }
                    removed = true;
                }
                i++;
            }
            repValue = keepList.ToArray();
            // Update the registry entries
            if (removed && repValue != null)
            {
                // The list is written only under Protect, but the removal is always logged and
                // counted as a change.
                if (rv.Protect)
                {
                    RegHelper.SetRegistryMultiString(rv.KBase, rv.Name, repValue);
                }
                rv.LogRegError(producer, hv, repValue, position, iValue, sValue, report);
                broken = true;
            }
            return broken;
        }

        private static string valueFSFDDriverStartup(RegistryValue val)
        {
            return Convert.ToString(RegistryMonitorValues.Instance.FSFDDriverStartState);
        }

        private static bool verifyFSFDDriverStartup(IEventProducer producer, RegistryValue val, bool report)
        {
            return RegistryMonitorValues.Instance.FSFDDriverStartState != -1 &&
                val.VerifyDWord(producer, true, RegistryMonitorValues.Instance.FSFDDriverStartState, report);
        }

        private static string valueTDIDriverStartup(RegistryValue val)
        {
            return Convert.ToString(RegistryMonitorValues.Instance.TDIDriverStartState);
        }

        private static bool verifyTDIDriverStartup(IEventProducer producer, RegistryValue val, bool report)
        {
            return RegistryMonitorValues.Instance.TDIDriverStartState != -1 &&
                val.VerifyDWord(producer, true, RegistryMonitorValues.Instance.TDIDriverStartState, report);
        }

        private static string valueFWDriverStartup(RegistryValue val)
        {
            return Convert.ToString(RegistryMonitorValues.Instance.FWDriverStartState);
        }

        private static bool verifyFWDriverStartup(IEventProducer producer, RegistryValue val, bool report)
        {
            return RegistryMonitorValues.Instance.FWDriverStartState != -1 &&
                val.VerifyDWord(producer, true, RegistryMonitorValues.Instance.FWDriverStartState, report);
        }

        private static string valueImagePath(RegistryValue val)
        {
            // The raw rule text, which verifyImagePath treats as a file name under the drivers
            // folder.
            return val.m_value;
        }

        /// <summary>
        /// Accepts either "system32\drivers\&lt;name&gt;" or
        /// "\SystemRoot\system32\drivers\&lt;name&gt;" and repairs to the first form. Example: rule
        /// "foo.sys" expects "system32\drivers\foo.sys". Because Path.Combine returns its second
        /// argument when that argument is rooted, a rooted rule value must match the registry
        /// exactly.
        /// </summary>
        private static bool verifyImagePath(IEventProducer producer, RegistryValue val, bool report)
        {
            bool broken = false;
            if (!string.IsNullOrEmpty(val.m_value))
            {
                string driversValue = Path.Combine("system32\\drivers", val.m_value);
                string driversPath = Path.Combine("\\SystemRoot\\system32\\drivers", val.m_value);
                string vv = RegHelper.GetRegistryExpandString(val.KBase, val.Name, string.Empty);
                if (string.IsNullOrEmpty(vv))
                {
                    broken = true;
                }
                else if ((val.Flags & FLAG_IGNORE_CASE) != 0)
                {
                    if (string.Compare(vv, driversValue, StringComparison.InvariantCultureIgnoreCase) != 0 &&
                        string.Compare(vv, driversPath, StringComparison.InvariantCultureIgnoreCase) != 0)
                    {
                        broken = true;
                    }
                }
                else if (vv != driversValue && vv != driversPath)
                {
                    broken = true;
                }
                // A repair is logged under RegExclusions before the write, and LogRegError always
                // reports the relative form as the new value.
                if (broken)
                {
                    if (val.Protect)
                    {
                        Service.Log.Write(LogSeverity.Notice, LogCat.RegExclusions,
                            "\"{0}\"/{1}/{2}, Option '{3}', Image Path routine - found: '{4}', changedTo: '{5}'", 
                            val.KBase, val.Name, val.Type, val.Option, vv, driversValue);
                        RegHelper.SetRegistryExpandString(val.KBase, val.Name, driversValue);
                    }
                    val.LogRegError(producer, vv, driversValue, report);
                    broken = true;
                }
            }
            else
            {
                Service.Log.Write(LogSeverity.Info, LogCat.RegExclusions,
                    "\"{0}\"/{1}/{2}, Option '{3}', Image Path routine - provided value is empty", 
                    val.KBase, val.Name, val.Type, val.Option);
            }
            return broken;
        }

        /// <summary>
        /// Returns the rule text, which initDeviceClass fills from the registry when it starts out
        /// empty.
        /// </summary>
        private static string valueDeviceClass(RegistryValue val)
        {
            // This method is always called though the init routine.
            return val.m_value;
        }

        /// <summary>
        /// Fills m_value from the registry when the rule gives none. A new braced GUID, such as
        /// "{…-…}" in the Guid "B" format, is returned only when m_value is still empty; otherwise
        /// the result is empty, so Init leaves InitValue empty and InitExpandXml leaves the XML
        /// text unchanged.
        /// </summary>
        private static string initDeviceClass(RegistryValue val)
        {
            if (string.IsNullOrEmpty(val.m_value))
            {
                // Read the value from the registry, this method is always called though the init routine.
                // So the value has to be read from the registry here.  The typical init sequence does not
                // read the registry until the entry has been merged into the list.
                val.m_value = InitValueProc(val);
            }
            string result = string.Empty;
            if (string.IsNullOrEmpty(val.m_value))
            {
                result = Guid.NewGuid().ToString("B");
            }
            return result;
        }

        private static bool verifyDeviceClass(IEventProducer producer, RegistryValue val, bool report)
        {
            // Prefers the resolved Value, which here is the callback's m_value, and falls back to
            // InitValue, where a newly created GUID ends up.
            if (!string.IsNullOrEmpty(val.Value))
            {
                return val.VerifyString(producer, val.Value, report);
            }
            else
            {
                return val.VerifyString(producer, val.InitValue, report);
            }
        }

        /// <summary>
        /// Maps routine names, matched case-insensitively by FindCallback, to verify, value and
        /// init delegates. Most entries use InitValueProc as their init, so their baseline is read
        /// from the registry.
        /// </summary>
        private static RegistryCBItem[] callbackList = new RegistryCBItem[]
        {
            new RegistryCBItem("installdir",
                               verifyInstallDir,
                               valueInstallDir,
                               InitValueProc),
            new RegistryCBItem("externalOverride",
                               verifyExternalOverride,
                               valueExternalOverride,
                               InitValueProc),
            new RegistryCBItem("occDriverStartup",
                               verifySesStart,
                               valueSesStart,
                               InitValueProc),
            new RegistryCBItem("failureAction",
                               verifyDALTALIXServiceFailureAction,
                               valueDALTALIXServiceFailureAction,
                               InitValueProc),
            new RegistryCBItem("dacDriverStartup",
                               verifyDACDriverStartup,
                               valueDACDriverStartup,
                               InitValueProc),
            new RegistryCBItem("dacFilter",
                               verifyDACFilter,
                               valueDACFilter,
                               InitValueProc),
            new RegistryCBItem("fsfdDriverStartup",
                               verifyFSFDDriverStartup,
                               valueFSFDDriverStartup,
                               InitValueProc),
            new RegistryCBItem("fwDriverStartup",
                               verifyFWDriverStartup,
                               valueFWDriverStartup,
                               InitValueProc),
            new RegistryCBItem("tdiDriverStartup",
                               verifyTDIDriverStartup,
                               valueTDIDriverStartup,
                               InitValueProc),
            new RegistryCBItem("daltalixServiceStartup",
                               verifyDALTALIXServiceStartup,
                               valueDALTALIXServiceStartup,
                               InitValueProc),
            new RegistryCBItem("secureStorePath",
                               verifySecureStorePath,
                               valueSecureStorePath,
                               InitValueProc),
            new RegistryCBItem("appDataPath",
                               verifyAppDataPath,
                               valueAppDataPath,
                               InitValueProc),                    
            new RegistryCBItem("imagePath",
                               verifyImagePath,
                               valueImagePath,
                               ValueProc),
            new RegistryCBItem("deviceClass",
                               verifyDeviceClass,
                               valueDeviceClass,
                               initDeviceClass),
        };

        /// <summary>
        /// Adds one container element named elemName and appends a Rule child for each value, in
        /// list order.
        /// </summary>
        public static void AddXml(List<RegistryValue> list, string elemName, XmlNode parent)
        {
            XmlNode elem = XmlHelper.AddElement(elemName, null, parent, null);
            foreach (RegistryValue val in list)
            {
                val.AddXml(elem);
            }
        }

        /// <summary>
        /// Reads every Rule child of the first element named elemName and appends the results to
        /// the list without clearing it. A missing element or one with no Rule children leaves the
        /// list unchanged.
        /// </summary>
        public static void ReadXml(string xml, string elemName, List<RegistryValue> list)
        {
            bool found;
            using (XmlReader reader = XmlHelper.FindElement(xml, elemName, out found))
            {
                if (found)
                {
                    using (XmlReader lreader = reader.ReadSubtree())
                    {
                        // ReadToDescendant stops on the first Rule element; each later pass
                        // advances with ReadToNextSibling until no sibling Rule remains.
                        if (!lreader.ReadToDescendant("Rule")) return;
                        do
                        {
                            RegistryValue val = new RegistryValue();
                            val.ReadXml(lreader);
                            list.Add(val);
                        }
                        while (lreader.ReadToNextSibling("Rule"));
                    }
                }
            }
        }

        /// <summary>
        /// Walks RegKeyList, then each RegKey, then each RegValue child. The key base comes from
        /// the RegKey's "base" attribute, and every entry gets the same fixed tag, rule id, rule
        /// name and context with the add operation. Empty or null XML adds nothing.
        /// </summary>
        public static void LoadWatchListFromXml(string xml, List<RegistryValue> valueList)
        {
            if (!string.IsNullOrEmpty(xml))
            {
                string kBase;
                bool found;
                using (XmlReader reader =
                    XmlHelper.FindElement(xml, "RegKeyList", out found))
                {
                    if (found && reader.ReadToDescendant("RegKey"))
                    {
                        do
                        {
                            // Each RegKey is read through its own subtree reader; disposing it
                            // leaves the outer reader at the end of that element, ready for
                            // ReadToNextSibling.
                            using (XmlReader lreader = reader.ReadSubtree())
                            {
                                // Moves the subtree reader onto the RegKey start element so its
                                // attributes can be read.
                                if (lreader.Read())
                                {
                                    kBase =
                                        XmlHelper.ReadAttributeAsString(lreader,
                                                                        "base", null);
                                    // A RegKey without RegValue children skips to the outer loop's
                                    // condition, which moves on to the next RegKey after the
                                    // subtree reader is disposed.
                                    if (!lreader.ReadToDescendant("RegValue")) continue;
                                    do
                                    {
                                        RegistryValue regValue = new RegistryValue();
                                        
                                        regValue.LoadOperation(lreader, kBase,
                                                         3073, "B3A693BDA46A4F3B8F4D0DA51591D91A",
                                                         "CSD", 0,
                                                         RuleOperation.add);
                                        valueList.Add(regValue);
                                    }
                                    while (lreader.ReadToNextSibling("RegValue"));
                                }
                            }
                        }
                        while (reader.ReadToNextSibling("RegKey"));
                    }
                }
            }
        }

    }
}
