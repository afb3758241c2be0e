/*
 * Presents one port rule to scripts, translating its behavior and port type enums to lowercase
 * names and passing the start and end ports through unchanged.
 */
using System;
using System.Runtime.InteropServices;

using DALTALIX.Op.Firewall;

namespace DALTALIX.Script
{
    [ComVisible(true)]
    public class FWPort_COM
    {
        #region Generated Constants

        /// <summary>
        /// Script names for FWPortType values, read by Type.
        /// </summary>
        public static TagList[] PortTypeTagList = new TagList[] 
        {
	        new TagList((int)FWPortType.none,                         "none"),
	        new TagList((int)FWPortType.ether,                        "ether"),
	        new TagList((int)FWPortType.ip,                           "ip"),
	        new TagList((int)FWPortType.udp,                          "udp"),
	        new TagList((int)FWPortType.tcp,                          "tcp"),
        };

        #endregion

        FWPort m_port;
        IScriptTrace m_trace;
        FWBehavior m_defaultBehavior;

        /// <summary>
        /// defaultBehavior is the behavior of the owning policy or ACL, supplied by whoever creates
        /// the wrapper.
        /// </summary>
        public FWPort_COM(IScriptTrace trace, FWPort port, FWBehavior defaultBehavior)
        {
            m_defaultBehavior = defaultBehavior;
            m_trace = trace;
            m_port = port;
        }

        public string Behavior
        {
            get { return TagList.Find(Firewall_COM.BehaviorTagList, (int)m_port.Behavior); }
        }

        public string Type
        {
            get { return TagList.Find(PortTypeTagList, (int)m_port.PortType); }
        }

        public int Start
        {
            get { return m_port.PortStart; }
        }

        public int End
        {
            get { return m_port.PortEnd; }
        }
    }
}
