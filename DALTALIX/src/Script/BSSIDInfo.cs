/*
 * COM-visible wrappers that let scripts read nearby wireless networks. BSSIDList_COM wraps one
 * adapter's scan list and hands out a new BSSIDInfo_COM for each entry, either as a matchable
 * ObjMatchList_COM or as a plain array, and traces each query. BSSIDInfo_COM exposes one entry's
 * fields and turns its numeric security, signal and mode values into the names used by the setting
 * tables. Both classes implement Match so that scripts can pick an item by name.
 */
using System;
using System.Collections.Generic;

using DALTALIX.Interfaces;
using DALTALIX.WiFi;
using DALTALIX.Script;

using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.IO.Ports;
using DALTALIX.Collections.Generic;

namespace DALTALIX.Script {
    [ComVisible(true)]
    public class BSSIDInfo_COM : IMatchObject {
        private BSSIDInfo m_info;
        internal BSSIDInfo_COM(BSSIDInfo info) { 
            m_info = info;
        }

        /// <summary>
        /// Case-insensitive comparison against the SSID only.
        /// </summary>
        public bool Match(string value) {
            if (string.Compare(value, ssid, true) == 0)
                return true;

            return false;
        }

        public System.DateTime timestamp {
            get {
                return m_info.Timestamp;
            }
        }

        public string mac {
            get {
                return Helper.PhysicalAddressToString(m_info.mac);
            }
        }

        public string ssid {
            get {
                return m_info.SSID;
            }
        }

        public int rssi {
            get {
                return m_info.RSSI;
            }
        }

        /// <summary>
        /// Maps RSSI to a SignalLevel band through CONST.SignalLevelRange, falling back to not_set
        /// when no band matches, and returns that level's name.
        /// </summary>
        public string signal {
            get {
                SignalLevel sgnl = (SignalLevel) EnumRangeList.Find(WiFi.CONST.SignalLevelRange, rssi, (int) SignalLevel.not_set);
                return TagList.Find(ScriptSignalLevelValue.SignalLevelTagList, (int) sgnl);
            }
        }

        public bool privacy {
            get {
                return m_info.Privacy;
            }
        }

        public string multicastSecurity {
            get {
                return TagList.Find(ScriptSecurityLevelValue.SecurityLevelTagList, (int)m_info.multicastSecurity);
            }
        }


        public string unicastSecurity {
            get {
                return TagList.Find(ScriptSecurityLevelValue.SecurityLevelTagList, (int)m_info.unicastSecurity);
            }
        }

        /// <summary>
        /// Unlike the two fields above, this asks WifiEnv.Security for one overall level for the
        /// entry.
        /// </summary>
        public string security {
            get {
                return TagList.Find(ScriptSecurityLevelValue.SecurityLevelTagList, (int) WifiEnv.Security(m_info));
            }
        }

        public string infrastructure {
            get {
                return TagList.Find(InfrastructureModeTag, (int)m_info.infrastructure);
            }
        }

        /// <summary>
        /// Numeric infrastructure modes, with 0 as unknown.
        /// </summary>
        public static TagList[] InfrastructureModeTag = {
                                                      new TagList(1, "infrastructure"),
                                                      new TagList(2, "adhoc"),
                                                      new TagList(3, "any"),
                                                      new TagList(0, "unknown")
                                                  };
    }

    [ComVisible(true)]
    public class BSSIDList_COM : IMatchObject {
        private BSSIDList m_list;
        private IScriptTrace m_trace;
        internal BSSIDList_COM(BSSIDList list, IScriptTrace trace) {
            m_list = list;
            m_trace = trace;
        }

        /// <summary>
        /// Matches either the adapter id or the device name, both case-insensitively.
        /// </summary>
        public bool Match(string value) {
            if (string.Compare(value, id, true) == 0)
                return true;
            if (string.Compare(value, device, true) == 0) 
                return true;
            
            return false;
        }

        public string device { 
            get {
                return m_list.DeviceName;
            }
        }

        public string id {
            get {
                return m_list.AdapterId;
            }
        }

        /// <summary>
        /// Builds a new wrapper list on every access and traces the query, so each read reflects
        /// the list at that moment.
        /// </summary>
        public ObjMatchList_COM SSIDList {
            get {
                ObjMatchList_COM mlist = new ObjMatchList_COM("SSID List", m_trace);
                m_trace.Trace(DALTALIX.Log.LogSeverity.Info, string.Format("Query: SSID List"));
                foreach (BSSIDInfo info in m_list.List) {
                    BSSIDInfo_COM bSSIDInfo = new BSSIDInfo_COM(info);
                    mlist.Add(bSSIDInfo);
                }

                return mlist;
            }
        }

        /// <summary>
        /// Returned to COM as a SAFEARRAY of VARIANTs. An empty scan yields null rather than an
        /// empty array, so script callers must check for it.
        /// </summary>
        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)]
        public object[] SSIDArray() {
            m_trace.Trace(DALTALIX.Log.LogSeverity.Info, string.Format("Query: SSID Array"));
            List<BSSIDInfo_COM> lst = new List<BSSIDInfo_COM>();
            foreach (BSSIDInfo info in m_list.List) {
                BSSIDInfo_COM bSSIDInfo = new BSSIDInfo_COM(info);
                lst.Add(bSSIDInfo);
            }

            if (lst.Count > 0) {
                object[] oArray = new object[lst.Count];

                for (int i = 0; i < lst.Count; i++)
                    oArray[i] = lst[i];

                return oArray;    
            }
            return null;
        }
    }
}
