/*
 * Collects counters for an application-control monitor and turns them into XML. It also decides
 * whether a process's parent chain reaches a process that is already denied, and it reports
 * enforcement outcomes. Derived monitors raise the protected counters and call CheckParentChain,
 * PostGrandfatherMessages and RecordAuditEvent. Stats and DevicePathMap later write those counters
 * and the volume cache's path maps into diagnostic XML. Grandfather texts are remembered in
 * m_lastGrandfatherMessages so each is posted only once, and audit events go out only while
 * ReportAuditEvents is true, which the constructor seeds from the report settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using DALTALIX.Event;
using DALTALIX.Log;
using DALTALIX.Volumes;
using DALTALIX.PIDCache;
namespace DALTALIX.Framework
{
    public abstract class AppControlMonitorBase : ILogSource, 
        IEventProducer, IComponentBase
    {
		/// <summary>
		/// Derived classes raise these counters and this class only reads them, in Stats, which
		/// leaves out any counter that is still zero.
		/// </summary>
		protected long m_mapUsed = 0;
		protected long m_moduleInfoError = 0;
		protected long m_processTryCount = 0;
		protected long m_processTryCountUsed = 0;
		protected long m_processUsed = 0;
        protected long m_noPath = 0;
		protected long m_exeException = 0;
		protected long m_parentChainException = 0;
		protected long m_cleanRuns = 0;
		protected long m_cleanTime = 0;
		protected long m_watchThreadRuns = 0;
		protected long m_watchThreadTime = 0;

		/// <summary>
		/// Count of grandfather events posted and the texts already posted; nothing in this class
		/// removes from the list, so a given text goes out at most once per instance.
		/// </summary>
		protected long m_grandfatherMessagesPosted = 0;
        protected List<string> m_lastGrandfatherMessages = new List<string>();

        protected AppControlMonitorBase()
        {
            // Without report settings, ReportAuditEvents keeps its default of false, so
            // RecordAuditEvent posts nothing until a caller sets it.
            if (Service.RptSetting != null)
            {
                ReportAuditEvents =
                    Service.RptSetting.Setting(ReportCat.AppControlEnforcement);
            }
        }
		public virtual void DevicePathMap(XmlNode parent)
		{
			
			List<PathMap> pathMaps;
					
			Service.VolumeCache.CurrentPathMapList(out pathMaps);

			// An empty path map list yields a single placeholder Item instead of Map elements.
			if (pathMaps.Count > 0)
			{
				foreach (PathMap pMap in pathMaps)
				{
					XmlNode node = XmlHelper.AddElement("Map", null, parent);
					XmlHelper.AddAttribute("Path", pMap.RootPath, node);
					XmlHelper.AddAttribute("Prefix", pMap.DevicePrefix, node);
					XmlHelper.AddAttributeAsInt("Matches", pMap.MatchCount, node);
					XmlHelper.AddAttributeAsBool("Discovered", pMap.Discovered, node);
				}
			}
			else
			{
				XmlHelper.AddElement("Item", "No path maps rules", parent);
			}
		}

		public virtual void Stats(XmlNode parent)
		{
			XmlNode node;
			if (m_mapUsed > 0)
			{
			    node = XmlHelper.AddElement("Item", m_mapUsed.ToString(), parent);
                XmlHelper.AddAttribute("Name","ExePath: Map Used", node);
			}

			if (m_processUsed > 0)
			{
			    node = XmlHelper.AddElement("Item", m_processUsed.ToString(), parent);
                XmlHelper.AddAttribute("Name","ExePath: Process Used", node);
			}

			if (m_processTryCountUsed > 0)
			{
			    node = XmlHelper.AddElement("Item", m_processTryCountUsed.ToString(), parent);
                XmlHelper.AddAttribute("Name","ExePath: Multi-Attempts", node);
			}

			if (m_processTryCount > 0)
			{
			    node = XmlHelper.AddElement("Item", m_processTryCount.ToString(), parent);
                XmlHelper.AddAttribute("Name","ExePath: Multi-Attempts(Cnt)", node);
			}

			if (m_moduleInfoError > 0)
			{
			    node = XmlHelper.AddElement("Item", m_moduleInfoError.ToString(), parent);
                XmlHelper.AddAttribute("Name","ExePath: ModuleInfo not retrieved", node);
			}

			if (m_noPath > 0)
			{
			    node = XmlHelper.AddElement("Item", m_noPath.ToString(), parent);
                XmlHelper.AddAttribute("Name","ExePath: not available", node);
			}

			if (m_exeException > 0)
			{
			    node = XmlHelper.AddElement("Item", m_exeException.ToString(), parent);
                XmlHelper.AddAttribute("Name","ExePath: Exception", node);
			}

			if (m_parentChainException > 0)
			{
			    node = XmlHelper.AddElement("Item", m_parentChainException.ToString(), parent);
                XmlHelper.AddAttribute("Name","Parent Chain Exceptions", node);
			}

			if (m_watchThreadRuns > 0)
			{
			    node = XmlHelper.AddElement("Item", m_watchThreadRuns.ToString(), parent);
                XmlHelper.AddAttribute("Name","Watch Thread Runs", node);
			    // Integer average; the enclosing check keeps the divisor nonzero. For example, 250
			    // ms over 3 runs is reported as 83.
			    node = XmlHelper.AddElement("Item", (m_watchThreadTime / m_watchThreadRuns).ToString(), 
                    parent);
                XmlHelper.AddAttribute("Name","Watch Thread Average Milliseconds", node);
			}

			if (m_cleanRuns > 0)
			{
			    node = XmlHelper.AddElement("Item", m_cleanRuns.ToString(), parent);
                XmlHelper.AddAttribute("Name","Cleanup Runs", node);
			    node = XmlHelper.AddElement("Item", (m_cleanTime / m_cleanRuns).ToString(), parent);
                XmlHelper.AddAttribute("Name","Cleanup Average Milliseconds", node);
			}
			
            if (m_grandfatherMessagesPosted > 0)
            {
                node = XmlHelper.AddElement("Item", m_grandfatherMessagesPosted.ToString(), parent);
                XmlHelper.AddAttribute("Name", "Grandfather Messages Posted", node);
            }

		}

		/// <summary>
		/// Walks from pid up through parent ids and files every process visited into one of the two
		/// caller-owned lists, which act as caches across calls. The walk stops at id 0, at a pid
		/// already in termList (the whole visited chain is then denied), at a pid seen twice, at a
		/// pid already in allowedList, or on an exception. Example: 500 has parent 400, whose
		/// parent 300 is in termList, so 500 and 400 are added to termList.
		/// </summary>
		protected void CheckParentChain(
			int pid, 
			List<int> termList, 
			List<int> allowedList)
		{
			List<int> pidList = new List<int>(); 

			int curPid = pid;

			bool parentFlaggedAsDenied = false;

			while (curPid != 0)
			{
				try
				{
					if (termList.Contains(curPid))
					{
						parentFlaggedAsDenied = true;
						break;  //There is no need to evaluate the list further
					}

					// A pid seen twice means the parent links form a loop; stopping here keeps the
					// while loop finite.
					if (pidList.Contains(curPid))
					{
						//risk of endless loop
						break;
					}

					if (allowedList.Contains(curPid))	//it has been verified before
					{
						break;
					}


					pidList.Add(curPid);	//Add this to the list

					curPid = ProcessInfo.ParentProcessId(curPid);
				}
				catch (Exception e)
				{
					// A failed lookup ends the walk, and because the denied flag is still false,
					// the pids visited so far go into allowedList.
					Service.Log.Write(
						LogSeverity.Fault,
						this,
						e, "Check Parent Chain exception: pid: {0}, curPid: {1} - ",  new object[] { pid, curPid }
						);
					m_parentChainException++;
					break;
				}
			}

			if (parentFlaggedAsDenied)
			{
				termList.AddRange(pidList);
			}
			else
			{
				allowedList.AddRange(pidList);
			}
		}


        protected void AppendUniqueMessages(
            List<string> messages,
            IEnumerable<string> sourceMessages)
        {
            foreach (string message in sourceMessages)
            {
                if (!StringListHelper.InList(messages, message))
                {
                    messages.Add(message);
                }
            }
        }

        //only report NEW grandfathered processes
        protected void PostGrandfatherMessages(List<string> grandfatherMessages)
        {
            // Except yields the distinct texts not posted before, so a duplicate within one call
            // is also posted only once.
            IEnumerable<string> newMessages = grandfatherMessages.Except(m_lastGrandfatherMessages);
            foreach (string message in newMessages)
            {
                Service.Event.PostEvent(this, new StringEvent(18, 
                    eSensitivity.Normal, message));
                m_grandfatherMessagesPosted++;
            }
            // Remembers what was just posted so the next call skips it.
            AppendUniqueMessages(m_lastGrandfatherMessages, newMessages);
        }
        /// <summary>
        /// Posts a closing event for every text given, with no check against earlier posts and
        /// without changing m_lastGrandfatherMessages.
        /// </summary>
        protected void CloseGrandfatherMessages(List<string> grandfatherMessages)
        {
            foreach (string message in grandfatherMessages)
            {
                Service.Event.PostEvent(this, new StringEvent(118, 
                    eSensitivity.Normal, message));
            }
        }

		protected void RecordAuditEvent(PIDTracker process, AppControlAction action)
		{
            // With reporting disabled, no document is built at all.
            if (!ReportAuditEvents)
                return;

			XmlDocument document;
			XmlNode root;
			XmlHelper.CreateDocument(ReportEvents.MV_LIST_NODE, out document, out root);

			XmlNode BaseNode = XmlHelper.AddElement(ReportEvents.MV_ELEM_NODE, null, root);
			// Marks the element with type TCAppControl in the XML Schema instance namespace.
			XmlHelper.AddAttribute("http://www.w3.org/2001/XMLSchema-instance", "type", "TCAppControl", BaseNode);

			// File, name and user details are requested from the tracker before ToReportXml writes
			// the process under BaseNode.
			process.GetFileInfo(this);
			process.GetFileNames(this);
            process.GetUserInfo();
			
			XmlNode nameNode, processNameNode, parentNode;
			process.ToReportXml(this, BaseNode, out nameNode, out processNameNode, out parentNode, true );
			// Action and match reason are written as tag attributes, their integer values looked
			// up in ACATags and PIDTracker.MatchReasonTags.
			XmlHelper.AddAttributeAsTag(ACATags, "Action", (int)action, BaseNode);
            XmlHelper.AddAttributeAsTag(PIDTracker.MatchReasonTags, "Reason", (int)process.Match, BaseNode);

			ReportXmlEvent rEvent = new ReportXmlEvent(
				ReportCat.AppControlEnforcement,
				ReportEvents.APP_CONTROL_RPT,
				eSensitivity.Normal,
				document.OuterXml,
				3);
            rEvent.RootElement = ReportEvents.MV_LIST_NODE;
            // Attaches the shared foreign-key set, with a description naming this report.
            rEvent.AddCommonForeignKeys("Security: " + ReportEvents.APP_CONTROL_RPT, true);

			Service.Report.PostEvent(
				this, 
				rEvent);

		}


		#region Properties
		public virtual eSensitivity Sensitivity { get { return eSensitivity.Normal; } }
        public virtual DALTALIXFeature Feature { get { return DALTALIXFeature.AppControl; } }
		public abstract string ObjectName { get; }
		public abstract LogCat LCat { get; }
        public abstract LogCat LCat2 { get; }
        /// <summary>
        /// Seeded by the constructor and settable afterwards; it gates only RecordAuditEvent.
        /// </summary>
        public bool ReportAuditEvents { get; set; }

		/// <summary>
		/// Labels for AppControlAction values: 1 to 3 for processes, 101 to 103 for network access.
		/// </summary>
		private static TagList[] ACATags =
		{
			new TagList(1, "Terminated Process"),
			new TagList(2, "Blocked Process"),
            new TagList(3, "Grandfathered Process"),
            new TagList(101, "Terminated Net Access"),
			new TagList(102, "Blocked Net Access"),
            new TagList(103, "Grandfathered Net Access")
		};

		#endregion

	}
}
