/*
 * Builds a per-session summary report event that counts occurrences and records who was logged on.
 * XmlReport lets the base report build its node, then AddToXml appends a Summary element with the
 * count and Windows session, plus a separate session element taken from ZENInfo. ToParameters
 * writes the same values as flat name/value pairs. SummaryKey builds the string key for a report
 * type and session.
 */
using System.Xml;
using DALTALIX.Collections.Generic;
namespace DALTALIX.Event
{
    public class SummaryReport : ReportXmlEvent
    {
        /// <summary>
        /// The count starts at 1, so a new summary already accounts for the event that created it.
        /// winSessionID becomes TerminalID and is written to both output forms.
        /// </summary>
        public SummaryReport(ReportCat cat, string rType, int winSessionID)
            : base(cat, rType, eSensitivity.level1, string.Empty, 6)
        {
            TerminalID = winSessionID;
            count = 1;
        }

        public override string EventTypeName
        {
            get
            {
                return "SummaryReportEvent";
            }
        }

        protected override string ToString(eSensitivity level)
        {
            if (ShowLevel(level))
                return string.Format(
                    "{0}, count: {1}",
                    base.ToString(level),
                    count);
            else
                return base.ToString(level);
        }

        /// <summary>
        /// # added to the summary
        /// </summary>
        public int count { get; set; }
        /// <summary>
        /// id for the windows user
        /// </summary>
        public int TerminalID { get; set; }
        /// <summary>
        /// zenworks user info, if applicable
        /// </summary>
        public ZENworksSession ZENInfo
        {
            get;
            set;
        }

        public WindowsSessionInfo WindowsInfo
        { get; set; }

        public override XmlNode XmlReport(XmlNode parent, long sequence, string kmk, bool includeClearPayload)
        {
            // The base report builds and returns its node, and the summary is appended inside it.
            // The base node, not the Summary element, is what the caller gets back.
            XmlNode child = base.XmlReport(parent, sequence, kmk, includeClearPayload);
            AddToXml(child);
            return child;
        }

        /// <summary>
        /// Returns the new Summary element. The ZENInfo element is attached to parent beside
        /// Summary, not inside it.
        /// </summary>
        public XmlNode AddToXml(XmlNode parent)
        {
            //
            // count
            //
            XmlNode summary = XmlHelper.AddElement("Summary", string.Empty, parent, "http://www.novell.com/XSD/DALTALIX/Reporting");
            XmlHelper.AddAttributeAsInt("Count", count, summary);
            //
            // windows session, initiated activity
            //
            XmlNode winSession = XmlHelper.AddElement("WindowsSession", string.Empty, summary, "http://www.novell.com/XSD/DALTALIX/Reporting");
            XmlHelper.AddAttributeAsInt("TerminalId", TerminalID, winSession);
            // WindowsInfo is used only when its name is non-empty. Otherwise the user is taken
            // from Initiator, split at the first backslash: DOM\bob gives Domain "DOM" and
            // UserName "bob", and an Initiator with no backslash adds neither attribute.
            if (WindowsInfo == null || WindowsInfo.name == null || WindowsInfo.name.Length == 0)
            {
                // WindowsInfo wasn't passed in, extract user id from initiator
                int backslashIndex = Initiator.IndexOf('\\');
                if (backslashIndex >= 0)
                {
                    string domain = Initiator.Substring(0, backslashIndex);
                    string name = Initiator.Substring(backslashIndex + 1);
                    XmlHelper.AddAttribute("UserName", name, winSession);
                    XmlHelper.AddAttribute("Domain", domain, winSession);
                }
            }
            else
            {
                XmlHelper.AddAttribute("UserName", WindowsInfo.name, winSession);
                XmlHelper.AddAttribute("Domain", WindowsInfo.domain, winSession);
            }
            //
            // zenworks session id
            //
            if (ZENInfo != null)
            {
                // Placed under parent rather than summary, so it becomes a sibling of the Summary
                // element. ID, Admin, TerminalId and Type are always written, and Name only when
                // it is non-empty.
                XmlNode zenSession = XmlHelper.AddElement("ZENworksSession", null, parent, "http://www.novell.com/XSD/DALTALIX/Reporting");
                XmlHelper.AddAttribute("ID", ZENInfo.userId, zenSession);
                //
                // name is optional
                //
                if (!string.IsNullOrEmpty(ZENInfo.name))
                {
                    XmlHelper.AddAttribute("Name", ZENInfo.name, zenSession);
                }
                XmlHelper.AddAttributeAsBool("Admin", ZENInfo.admin, zenSession);
                XmlHelper.AddAttributeAsInt("TerminalId", ZENInfo.terminalId, zenSession);
                XmlHelper.AddAttributeAsTag(ZENworksSession.SessionTypeTags, "Type", (int)ZENInfo.sessionType, zenSession);
            }
            return summary;
        }

        public override void ToParameters(NoThrowDictionary<string, string> parmList)
        {
            // Base parameters go first. Unlike AddToXml, UserName and Domain come only from
            // WindowsInfo, with no fallback to Initiator, and ZENInfo adds its own entries.
            base.ToParameters(parmList);
            parmList.Add("Count", count.ToString());
            parmList.Add("TerminalId", TerminalID.ToString());
            if (WindowsInfo != null)
            {
                parmList.Add("UserName", WindowsInfo.name);
                parmList.Add("Domain", WindowsInfo.domain);
            }
            if (ZENInfo != null)
                ZENInfo.ToParameters(parmList);
        }

        /// <summary>
        /// Format the key value to access summarized event messages
        /// </summary>
        /// <param name="rType">report type</param>
        /// <param name="sessionId">windows sessionID</param>
        static public string SummaryKey(string rType, int sessionId)
        {
            // For example, report type "X" and session 3 give "X;3".
            return rType + ";" + sessionId.ToString();
        }
    }
}
