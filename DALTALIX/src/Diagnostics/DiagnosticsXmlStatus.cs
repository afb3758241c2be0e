/*
 * Answers a portal diagnostics request by turning each component's Diagnostics reply into an HTML
 * tab, collected in one tab-group document that SendResponse sends back through the portal. Every
 * reply is rendered with the XmlToHtml.xslt resource. A reply whose XML is longer than 102400
 * characters is shown as a short notice, and its full XML and HTML are written to temporary files
 * whose paths are placed on the tab. Accept, PostComplete, AppliedMessage and SendResponse log
 * timestamped items into a trace document, which is itself rendered as the final tab before
 * sending.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using DALTALIX.Log;
using DALTALIX.Event;
using DALTALIX.Interface;
using DALTALIX.Resource.Properties;
using Secure;

namespace DALTALIX.Diagnostics
{
	public class DiagnosticsXmlStatus : WaitForResponse
	{
		public const int MaxWaitTime = 15;
		public const int DelayTime = 500;
		private XmlDocument clientDoc;
		private XmlNode clientRoot;
		/// <summary>
		/// Tab group returned to the portal, holding one TabItem per rendered area in arrival
		/// order.
		/// </summary>
		private XmlDocument m_doc;
		private XmlNode m_root;
		private List<RegisteredTransform> m_tList;

		private bool firstEvent = true;

		public DiagnosticsXmlStatus(
			XmlEvent request,
			Connection conn,
			PortalTransportMsg ptm):
			base(request, conn, ptm, "Diagnostics Status", MaxWaitTime, DelayTime)
		{
			XmlHelper.CreateDocument(XN.TabGroup, out m_doc, out m_root);
			m_tList = new List<RegisteredTransform>();

			// Trace document; SendResponse passes it through AddAreaToDoc to turn it into a tab.
			XmlHelper.CreateAreaDocument("Diagnostics", "Package", out clientDoc, out clientRoot);
		}
		// XSLT Policy Transformations
		//
		private string PolicyXSLT(string tname)
		{
			// Returns an empty string when the file is missing or unreadable, and AddAreaToDoc
			// then substitutes a not-found page.
			string path_name = Service.Directories.GetResourceFilePath(tname);			
			string xslt = String.Empty;
			try
			{
				if (System.IO.File.Exists(path_name))
				{
					using (StreamReader sr = System.IO.File.OpenText(path_name))
					{
						xslt = sr.ReadToEnd();
					}
				}
			}
			catch (Exception e)
			{
				xslt = String.Empty;
				Service.Log.Write(LogSeverity.Error, this, e, "Error reading: {0}", path_name);
			}
			return xslt;
		}

		/// <summary>
		/// Swaps characters that are invalid in file names for '_', so "A|B" becomes "A_B"; null or
		/// empty input is returned as is.
		/// </summary>
		private static string FileNamePart(string value)
		{
			if (String.IsNullOrEmpty(value))
				return value;
			char[] invalid = Path.GetInvalidFileNameChars();
			char[] chars = value.ToCharArray();
			for (int i = 0; i < chars.Length; i++)
			{
				if (Array.IndexOf(invalid, chars[i]) >= 0)
					chars[i] = '_';
			}
			return new string(chars);
		}
        public override void Accept(IEventProducer producer, IComponentBase consumer, IEvent eventArg)
        {
            base.Accept(producer, consumer, eventArg);

            XmlNode node;

            // The Package header is written once, ahead of the first Accept entry.
            if (firstEvent)
            {
                firstEvent = false;
                node = XmlHelper.AddElement(XN.Item, String.Empty, clientRoot, null);
                XmlHelper.AddAttribute<string>(XN.Name, "Package", node);
                XmlHelper.AddAttributeAsDate(XN.Date, DateTime.Now, node);
            }

            node = XmlHelper.AddElement(XN.Item, string.Empty, clientRoot, null);
            XmlHelper.AddAttribute<string>(XN.Name, "Accept", node);
            XmlHelper.AddAttributeAsDate(XN.Date, DateTime.Now, node);
            XmlHelper.AddAttribute<string>(XN.Consumer, consumer.ObjectName, node);
            XmlHelper.AddAttributeAsTag(Helper.FeatureList, XN.Feature, (int)consumer.Feature, node);
        }

        public override void PostComplete(IEventProducer producer, IEvent eventArg, bool bRemoveDuplicate)
        {
            base.PostComplete(producer, eventArg, bRemoveDuplicate);

            XmlNode node;
            node = XmlHelper.AddElement(XN.Item, string.Empty, clientRoot, null);
            XmlHelper.AddAttribute<string>(XN.Name, "Post Complete", node);
            XmlHelper.AddAttributeAsDate(XN.Date, DateTime.Now, node);
            // The Timeout attribute is left out when RequestTimeOut equals Int32.MinValue.
            if(eventArg.RequestTimeOut != Int32.MinValue)
                XmlHelper.AddAttributeAsInt("Timeout", eventArg.RequestTimeOut, node);
        }

		/// <summary>
		/// Both branches return false. A non-empty reply is rendered into a tab before its Applied
		/// item is recorded.
		/// </summary>
		public override bool AppliedMessage(IComponentBase consumer, string replyMessage, bool lastApply)
		{
			XmlNode node;

			if (!String.IsNullOrEmpty(replyMessage))
			{
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;

				doc.LoadXml(replyMessage);
				AddAreaToDoc(consumer, doc);
				node = XmlHelper.AddElement(XN.Item, string.Empty, clientRoot, null);
				XmlHelper.AddAttribute<string>(XN.Name, "Applied", node);
				XmlHelper.AddAttributeAsDate(XN.Date, DateTime.Now, node);
				XmlHelper.AddAttribute<string>(XN.Consumer, consumer.ObjectName, node);
				XmlHelper.AddAttributeAsTag(Helper.FeatureList, XN.Feature, (int)consumer.Feature, node);
				XmlHelper.AddAttributeAsBool(XN.Last, lastApply, node);
				return false;
			}
			else
			{
				// There is a valid reply from the client but the information is empty

				Service.Log.Write(LogSeverity.Error, consumer, "Diagnostics XML returned as null from {0}", consumer.ObjectName);
				node = XmlHelper.AddElement(XN.Item, string.Empty, clientRoot, null);
				if (!lastApply)
				{
					XmlHelper.AddAttribute<string>(XN.Name, "Applied (Empty Response)", node);
				}
				else
				{
					XmlHelper.AddAttribute<string>(XN.Name, "Applied", node);
				}
				XmlHelper.AddAttributeAsDate(XN.Date, DateTime.Now, node);
				XmlHelper.AddAttribute<string>(XN.Consumer, consumer.ObjectName, node);
				XmlHelper.AddAttributeAsTag(Helper.FeatureList, XN.Feature, (int)consumer.Feature, node);
				XmlHelper.AddAttributeAsBool(XN.Last, lastApply, node);
				return false;
			}
		}

		private void AddAreaToDoc(IComponentBase consumer, XmlDocument replyDoc)
		{
			// Only the document element matches, so each reply adds at most one tab; the node must
			// carry an Area attribute.
			foreach (XmlNode node in XmlHelper.SelectNodes(replyDoc, "/esm:Diagnostics"))
			{
				var area = node.Attributes.GetNamedItem("Area").InnerText;
				XmlNode dnode = XmlHelper.AddElement(XN.Item, string.Empty, clientRoot, null);
				XmlHelper.AddAttribute<string>(XN.Name, "Added Area", dnode);
				XmlHelper.AddAttributeAsDate(XN.Date, DateTime.Now, dnode);
				XmlHelper.AddAttribute<string>(XN.Consumer, consumer.ObjectName, dnode);
				XmlHelper.AddAttributeAsTag(Helper.FeatureList, XN.Feature, (int)consumer.Feature, dnode);
				XmlHelper.AddAttribute<string>("Area", area, dnode);

				// each client sends send xml data, generate both the xml and htm at this point
				//
				var outDoc = String.Empty;
				// Every area is rendered with this single transform; there is no per-area lookup
				// here.
				string transform = "XmlToHtml.xslt";
				string policyXslt = PolicyXSLT(transform);
				if (String.IsNullOrEmpty(policyXslt))
				{
					outDoc = string.Format("<html>Xml to HTML transform not found - {0}</html>", transform);
				}
				else
				{
					try
					{
						outDoc = XsltUtil.TransformXml(node.OuterXml, policyXslt, transform);
					}
					catch (XmlException xe)
					{
						Service.Log.Write(LogSeverity.Issue, consumer, xe, "View Policy Transform failure: {1}/{0}, transform: {2}", consumer.ObjectName, area, transform);
						outDoc = string.Format("<html>Xml to HTML transform failure - {0}</html>", transform);
					}
				}
				var docFullPath = String.Empty;
				var xmlFullPath = String.Empty;
				XmlNode fnode = null;
				// The limit counts characters of the node's XML, not bytes: 102400 is 100 × 1024.
				// A reply of 150000 characters takes the else branch, and its tab holds only the
				// notice.
				if (node.OuterXml.Length <= 102400)
				{
					fnode = XmlHelper.AddElement(XN.TabItem, outDoc, m_root, null);
				}
				else
				{
					Service.Log.Write(LogSeverity.Error, consumer, "Diagnostics XML size exceeded: {0}", consumer.ObjectName);
					var sizemsg = string.Format("<html><head><title>{0}</title></head><body> <div align=\"center\">" +
					  "       <p>Document size has been exceeded, to display the complete document, click the \"Full Document\" button below.</p>" +
					  " </div></body></html>", area);

					fnode = XmlHelper.AddElement(XN.TabItem, sizemsg, m_root, null);
					string tempDir = Service.Directories.GetTempFilePath("DiagnosticsXml");
					if (!Directory.Exists(tempDir))
						Directory.CreateDirectory(tempDir);
					// The name joins m_ptm.message and the area with spaces turned into
					// underscores, then sanitized. For example, message "Q1" and area "Event Log"
					// give Q1Event_Log.xml and Q1Event_Log-xml.htm.
					var temp = FileNamePart(m_ptm.message + area.Replace(' ', '_'));
					xmlFullPath = Path.Combine(tempDir, temp + ".xml");
					temp = temp + "-xml";
					docFullPath = Path.Combine(tempDir, temp + ".htm");

					Helper.WriteUTF8File(xmlFullPath, XmlHelper.FormatOutput(node.OuterXml));
					Helper.WriteUTF8File(docFullPath, outDoc);

				}

				// tab name is the area name, won't match security tab name
				XmlHelper.AddAttribute<string>(XN.TabName, area, fnode);
				// Both path attributes are set only on the oversize branch, the only place the
				// paths get values.
				if (!String.IsNullOrEmpty(docFullPath))
					XmlHelper.AddAttribute<string>(XN.FullDocument, docFullPath, fnode);
				if (!String.IsNullOrEmpty(xmlFullPath))
					XmlHelper.AddAttribute<string>(XN.XmlDocument, xmlFullPath, fnode);
				XmlHelper.AddAttributeAsBool(XN.SizeExceeded, node.OuterXml.Length > 102400, fnode);
			}
		}

        public override void SendResponse(Connection conn)
        {
            XmlNode node = XmlHelper.AddElement(XN.Item, string.Empty, clientRoot, null);
            XmlHelper.AddAttribute<string>(XN.Name, "Send Response", node);
            XmlHelper.AddAttributeAsDate(XN.Date, DateTime.Now, node);
            XmlHelper.AddAttributeAsInt("MaxComplete", m_maxClientCount, node);
            XmlHelper.AddAttributeAsInt("Incomplete", (int)m_clients.Count, node);

			// report incomplete
			if (m_clients.Count != 0)
			{
				foreach (IComponentBase c in m_clients)
				{
					node = XmlHelper.AddElement(XN.Item, string.Empty, clientRoot, null);
					XmlHelper.AddAttribute<string>(XN.Name, "Missing", node);
					XmlHelper.AddAttributeAsDate(XN.Date, DateTime.Now, node);
					XmlHelper.AddAttribute<string>(XN.Consumer, c.ObjectName, node);
					XmlHelper.AddAttributeAsTag(Helper.FeatureList, XN.Feature, (int)c.Feature, node);
				}
			}

            // The trace is rendered as the last tab, after the Missing items, so they appear in
            // it.
            AddAreaToDoc(this, clientDoc);

			// The whole tab group is wrapped as a Diagnostics dialog response and sent on the
			// given connection.
			string response = PortalResponse.PortalDialogResponse(eSensitivity.Diagnostics, Function, ResponseId, m_doc.OuterXml);
            Service.PortalSend(conn, eSensitivity.Diagnostics, response, false);
        }
	}
}
