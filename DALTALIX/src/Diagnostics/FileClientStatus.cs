/*
 * Gathers per-area status replies from components that accepted a broadcast, saving each area as
 * its own XML file (public-key encrypted or plain) and merging all of them into one group
 * document. Accept, PostComplete, ApplyMessage and SendResponse each append a timestamped Item to
 * a separate trace document, so the trace records every stage of the exchange. When SendResponse
 * runs, the trace goes through WriteDocToFile like any reply, and the merged group is saved
 * encrypted. Each distinct area is then rendered to HTML with the XSLT registered under its name,
 * and only after that does the response event's applied callback fire.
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
	public class FileClientStatus : AsyncWaitForResponse
	{
		private IEvent m_responseEvent;
		private IComponent m_component;
		private bool mb_transform;
		/// <summary>
		/// fullDocList, fileList and xmlList pair each area with the path found in its
		/// FullDocument, File or XmlDocument attribute; an entry is added only when that attribute
		/// is present and non-empty.
		/// </summary>
		private List<TaggedString> fullDocList = new List<TaggedString>();
		private List<TaggedString> fileList = new List<TaggedString>();
		private List<TaggedString> xmlList = new List<TaggedString>();
		/// <summary>
		/// Merged document: the Images and GlobalData elements built in the constructor, followed
		/// by an imported copy of every received area node, each stamped with the sending consumer.
		/// </summary>
		private XmlDocument m_groupDoc;
		private XmlNode m_groupRoot;
		/// <summary>
		/// Distinct non-empty area names in arrival order; SendResponse produces one HTML file per
		/// entry.
		/// </summary>
		private List<string> m_areaList;
		private List<RegisteredTransform> m_tList;
		/// <summary>
		/// Trace document made of timestamped Item elements, one per stage of the exchange.
		/// </summary>
		private XmlDocument clientDoc;
		private XmlNode clientRoot;
		/// <summary>
		/// Cleared by the first Accept, so the Package header item is written only once.
		/// </summary>
		private bool firstEvent = true;
		private string outputPath;
		private bool encryptOutput = true;


		public FileClientStatus(
			IEventProducer producer, 
			IComponent component,
			IEvent responseEvent, 
			int maxWaitSeconds, 
			string path, 
			bool encrypt) : 
			base(LogCat.SessionService, "FileClientStatus", maxWaitSeconds, 500, Int32.MaxValue)
		{
			m_producer = producer;
			m_component = component;
			m_responseEvent = responseEvent;
			outputPath = path;
			encryptOutput = encrypt;

			mb_transform = true;

			m_tList = new List<RegisteredTransform>();
			// The registered transforms are read once here; SendResponse later matches them to
			// area names.
			Service.Component.CSTransformList(m_tList);
			string resource;
			XmlHelper.CreateDocument(XN.ClientStatusGroup, out m_groupDoc, out m_groupRoot);
			// Records the resolved file paths of the caret and checkmark images in the group
			// document, beside a GlobalData element stamped with the generation time.
			XmlNode node = XmlHelper.AddElement("Images", null, m_groupRoot, null);
			resource = Resources.IMG_CARET_UP;
			XmlHelper.AddAttribute<string>("caret_up", Service.Directories.GetResourceFilePath(resource), node);
			resource = Resources.IMG_CARET_DOWN;
			XmlHelper.AddAttribute<string>("caret_down", Service.Directories.GetResourceFilePath(resource), node);
			resource = Resources.IMG_CHECKMARK;
			XmlHelper.AddAttribute<string>("checkmark", Service.Directories.GetResourceFilePath(resource), node);
			node = XmlHelper.AddElement(XN.GlobalData, null, m_groupRoot, null);
			XmlHelper.AddAttribute<string>("generated", DateTime.Now.ToLocalTime().ToString(), node);
			m_areaList = new List<string>();

			XmlHelper.CreateAreaDocument("ClientStatus", "Package", out clientDoc, out clientRoot);
		}

		public override void Accept(IEventProducer producer, IComponentBase consumer, IEvent eventArg)
		{
			base.Accept(producer, consumer, eventArg);

			XmlNode node;

			// The Package header goes in once, ahead of the first Accept entry.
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
			// The Timeout attribute is skipped when RequestTimeOut holds Int32.MinValue.
			if (eventArg.RequestTimeOut != Int32.MinValue)
				XmlHelper.AddAttributeAsInt("Timeout", eventArg.RequestTimeOut, node);
		}

		// XSLT Policy Transformations
		//
		private string PolicyXSLT(string tname)
		{
			// Returns the transform text, or an empty string when the resource file is missing or
			// cannot be read; read errors are logged, not thrown.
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
		/// Replaces every character that Path.GetInvalidFileNameChars rejects with '_', so an area
		/// or consumer name can be used in a file name; for example "Net:Core" becomes "Net_Core".
		/// Null or empty input is returned unchanged.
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

		public override bool ApplyMessage(IComponentBase consumer, string replyMessage, bool lastApply)
		{
			XmlNode node;

			// A non-empty reply always returns true, even when it fails to parse; parse errors and
			// errors raised while saving are logged as issues, and no Applied item is added for
			// that reply.
			if (!String.IsNullOrEmpty(replyMessage))
			{
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				try
				{
					doc.LoadXml(replyMessage);
					WriteDocToFile(consumer, doc);
					node = XmlHelper.AddElement(XN.Item, string.Empty, clientRoot, null);
					XmlHelper.AddAttribute<string>(XN.Name, "Applied", node);
					XmlHelper.AddAttributeAsDate(XN.Date, DateTime.Now, node);
					XmlHelper.AddAttribute<string>(XN.Consumer, consumer.ObjectName, node);
					XmlHelper.AddAttributeAsTag(Helper.FeatureList, XN.Feature, (int)consumer.Feature, node);
					XmlHelper.AddAttributeAsBool(XN.Last, lastApply, node);
				}
				catch (Exception e)
				{
					Service.Log.Write(LogSeverity.Issue, this, e, "Diagnostics Client Status returned invalid xml from {0}", consumer.ObjectName);
				}
				return true;
			}
			// An empty or null reply is logged and still recorded in the trace; the item's name
			// shows whether more replies were still expected.
			Service.Log.Write(LogSeverity.Error, this, "Diagnostics Client Status returned as null from {0}", consumer.ObjectName);
			// Ensure when mutli-apply not complete, that last event is sent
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

			// false for not working / it's done
			return false;
		}

		/// <summary>
		/// Only the document element can match "/esm:ClientStatus", so each call handles at most
		/// one area node. The node must carry an Area attribute; without one, GetNamedItem returns
		/// null and the call throws, which ApplyMessage catches and logs as invalid XML.
		/// </summary>
		private void WriteDocToFile(IComponentBase consumer, XmlDocument statusDoc)
		{
			string area;
			TaggedString area_tagged;
			foreach (XmlNode node in XmlHelper.SelectNodes(statusDoc, "/esm:ClientStatus"))
			{
				area = node.Attributes.GetNamedItem("Area").InnerText;
				Service.Log.Write(LogSeverity.Error, this, "Diagnostics Client Status received area: {0} from {1}", area, consumer.ObjectName);
				XmlNode dnode = XmlHelper.AddElement(XN.Item, string.Empty, clientRoot, null);
				XmlHelper.AddAttribute<string>(XN.Name, "Add Area", dnode);
				XmlHelper.AddAttributeAsDate(XN.Date, DateTime.Now, dnode);
				XmlHelper.AddAttribute<string>(XN.Consumer, consumer.ObjectName, dnode);
				XmlHelper.AddAttributeAsTag(Helper.FeatureList, XN.Feature, (int)consumer.Feature, dnode);
				XmlHelper.AddAttribute<string>("Area", area, dnode);
				string fileArea = FileNamePart(area);
				string fileConsumer = FileNamePart(consumer.ObjectName);
				if (encryptOutput)
				{
					// file name
					string areapath = Path.Combine(outputPath, "CS-" + fileArea + ".xml.enc");
					// A second reply for an area that already has a file gets the consumer name
					// appended. For example, area "Security" is first saved as
					// CS-Security.xml.enc, and a later reply from consumer "Agent1" is saved as
					// CS-Security-Agent1.xml.enc, so the first file is kept.
					if (System.IO.File.Exists(areapath))
						areapath = Path.Combine(outputPath, "CS-" + fileArea + "-" + fileConsumer + ".xml.enc");

					Secure.File.WriteUTF8WithPublicKey(areapath, XmlHelper.FormatOutput(node.OuterXml));

				}
				else
				{
					// file name
					string areapath = Path.Combine(outputPath, "CS-" + fileArea + ".xml");
					if (System.IO.File.Exists(areapath))
						areapath = Path.Combine(outputPath, "CS-" + fileArea + "-" + fileConsumer + ".xml");

					Helper.WriteUTF8File(areapath, XmlHelper.FormatOutput(node.OuterXml));
				}

#region create one xml file

				// A deep ImportNode is needed because the node belongs to the reply document. The
				// copy, not the original, is tagged with Consumer, so the per-area file written
				// above has no Consumer attribute.
				XmlNode node1 = m_groupDoc.ImportNode(node, true);
				XmlHelper.AddAttribute<string>("Consumer", consumer.ObjectName, node1);						
				m_groupRoot.AppendChild(node1);
#endregion
				
				XmlNode attrib = node.Attributes.GetNamedItem(XN.FullDocument);
				if (attrib != null && !String.IsNullOrEmpty(attrib.Value))
				{
					area_tagged = new TaggedString(area, attrib.Value);
					fullDocList.Add(area_tagged);
				}
				attrib = node.Attributes.GetNamedItem(XN.File);
				if (attrib != null && !String.IsNullOrEmpty(attrib.Value))
				{
					area_tagged = new TaggedString(area, attrib.Value);
					fileList.Add(area_tagged);
				}
				attrib = node.Attributes.GetNamedItem(XN.XmlDocument);
				if (attrib != null && !String.IsNullOrEmpty(attrib.Value))
				{
					area_tagged = new TaggedString(area, attrib.Value);
					xmlList.Add(area_tagged);
				}
				// Each name is kept once, so two consumers reporting the same area still yield a
				// single HTML page.
				if (!String.IsNullOrEmpty(area) && !StringListHelper.InList(m_areaList, area))
					m_areaList.Add(area);
			}
		}

		public override void SendResponse(int count)
		{
			// Nothing is recorded, written or signalled unless a response event with an applied
			// callback was supplied.
			if (m_responseEvent != null)
				if (m_responseEvent.applied != null)
				{
					XmlNode node = XmlHelper.AddElement(XN.Item, string.Empty, clientRoot, null);
					XmlHelper.AddAttribute<string>(XN.Name, "Send Response", node);
					XmlHelper.AddAttributeAsDate(XN.Date, DateTime.Now, node);
					XmlHelper.AddAttributeAsInt("MaxComplete", MaxClientCount, node);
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

					// set final values for client status document
					WriteDocToFile(m_component, clientDoc);

					// The merged group is always written encrypted, whatever encryptOutput says.
					Secure.File.WriteUTF8WithPublicKey(Service.Directories.GetDiagFilePath("CS-One.xml.enc"), XmlHelper.FormatOutput(m_groupDoc.OuterXml));
					if (mb_transform)
					{
						string outputXml = m_groupDoc.OuterXml;
						string result = String.Empty;
						foreach (String area in m_areaList)
						{
							string tab = String.Empty;
							string transform = String.Empty;
							string policyXslt = String.Empty;
							tab = area;
							foreach (RegisteredTransform t in m_tList)
							{
								// Areas are matched to transforms by case-insensitive comparison
								// with TabName, and the first match wins; an area with no match
								// gets no HTML file.
								if (String.Compare(t.TabName, tab, true) == 0)
								{
									transform = t.Transform;
									break;
								}
							}

							if (String.IsNullOrEmpty(transform))
							{
								Service.Log.Write(LogSeverity.Warning, this, "Diag: Client Status Transform not specified: {0}", tab);
								continue;
							}

							try
							{
								result = String.Empty;
								policyXslt = PolicyXSLT(transform);
								result = XsltUtil.TransformXml(outputXml, policyXslt, transform);
							}
							catch (XmlException xe)
							{
								Service.Log.Write(LogSeverity.Issue, this, xe, "Diag: Could not load XSL transform ({0}):{1}{1}{2}", transform, Environment.NewLine, xe.Message);
								// Rethrowing stops the loop, so the remaining areas are not
								// rendered and the applied callback below is not invoked. Other
								// failures are only logged, and the loop goes on.
								throw;
							}
							catch (System.Xml.Xsl.XsltException xe)
							{
								Service.Log.Write(LogSeverity.Issue, this, xe, "Diag: Could not process the XSLT ({0}):{1}{1}{2}{1}On line {3} @ {4}",
								  transform, Environment.NewLine, xe.Message, xe.LineNumber, xe.LinePosition);
							}
							catch (Exception e)
							{
								Service.Log.Write(LogSeverity.Issue, this, e, "Diag: Exception: XSLT utils ({0})", transform);
							}
							// Encrypted pages go to the diagnostics directory; plain pages go
							// under outputPath.
							if (encryptOutput)
							{
								string Fn = "HCS-" + FileNamePart(area) + ".html.enc";
								Secure.File.WriteUTF8WithPublicKey(Service.Directories.GetDiagFilePath(Fn), result);
							}
							else
							{
								string Fn = "HCS-" + FileNamePart(area) + ".html";
								Helper.WriteUTF8File(Path.Combine(outputPath, Fn), result);
							}
						}
					}

					// Completion is signalled to the requester, with this component as the source,
					// only after every file above has been written.
					m_responseEvent.applied(m_producer, m_component, m_responseEvent, null, true);
				}
		}
	}
}
