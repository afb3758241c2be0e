/*
 * Gathers status replies from components into one XML group document, then builds a tab group of
 * HTML pages and sends it back to the portal as a dialog response. The constructor seeds the group
 * document and a separate event log document. Accept, PostComplete and AppliedMessage append
 * timestamped entries to that log as the request proceeds, and AppliedMessage merges each accepted
 * reply's ClientStatus element into the group document through AddAreaToDoc. SendResponse must run
 * last: it folds the log into the group document, then either applies one registered stylesheet
 * per collected area or converts every node with a generic stylesheet, spilling an oversized
 * combined page to temporary files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using DALTALIX.Basics;
using DALTALIX.Diagnostics;
using DALTALIX.Event;
using DALTALIX.Log;
using DALTALIX.Resource.Properties;

namespace DALTALIX.Diagnostics
{
public class ClientStatus:WaitForResponse
{
/// <summary>
/// Passed unchanged to the WaitForResponse base constructor as its wait limit and delay.
/// </summary>
public const Int32 CS_MaxWaitTime = 30;
public const Int32 CS_DelayTime = 500;

private bool mb_transform;
private XmlDocument m_groupDoc;
private XmlNode m_groupRoot;
/// <summary>
/// Reply filters checked by AppliedMessage: an excluded feature is dropped even when All is
/// included, and with no included features at all every non-empty reply is dropped.
/// </summary>
private List<DALTALIXFeature> m_excludedFeatures = new List<DALTALIXFeature>();
private List<DALTALIXFeature> m_includedFeatures = new List<DALTALIXFeature>();

/// <summary>
/// Distinct non-empty Area names, in the order replies first supplied them; in transform mode this
/// order sets the order of the tab items.
/// </summary>
private List<String> m_areaList;

/// <summary>
/// Registered area stylesheets, filled once in the constructor; SendResponse matches an area to the
/// first entry whose TabName equals it, ignoring case.
/// </summary>
private List<RegisteredTransform> m_tList;

/// <summary>
/// Running log of request events (accept, apply, completion, missing components), kept apart from
/// the group document until SendResponse merges it.
/// </summary>
private XmlDocument clientDoc;
private XmlNode clientRoot;

private String m_dialogTag = String.Empty;
private String m_tmpDir = String.Empty;
/// <summary>
/// Makes Accept write the single Package entry ahead of the first Accept entry.
/// </summary>
private bool firstEvent = true;


public ClientStatus(
    XmlEvent request,
    Connection conn,
    PortalTransportMsg ptm,
    bool transform,
    String dialogTag,
    String tmpDir):
    base(request, conn, ptm, "Client Status", CS_MaxWaitTime, CS_DelayTime)
{
    // When true, SendResponse uses the registered per-area stylesheets; when false, it uses the
    // generic XmlToHtml.xslt conversion.
    mb_transform = transform;
    m_tList = new List<RegisteredTransform>();
    Service.Component.CSTransformList(m_tList);
    m_dialogTag = dialogTag;
    m_tmpDir = tmpDir;

    //Create Groupdoc

    //Toss in some default data first.
    XmlHelper.CreateDocument("ClientStatusGroup", out m_groupDoc, out m_groupRoot);
    //setup for images
    XmlNode images = XmlHelper.AddElement("Images", null, m_groupRoot, null);
    // Resource file paths for the images become part of the group document's XML, which the area
    // stylesheets and the combined conversion read.
    XmlHelper.AddAttribute<String >
        ("caret_up",Service.Directories.GetResourceFilePath(Resources.IMG_CARET_UP),images);
    XmlHelper.AddAttribute<String >
        ("caret_down",Service.Directories.GetResourceFilePath(Resources.IMG_CARET_DOWN), images);
    XmlHelper.AddAttribute<String >
        ("checkmark",Service.Directories.GetResourceFilePath(Resources.IMG_CHECKMARK), images);
    // Generation time is stamped once, at construction, not when the response is sent.
    XmlNode global = XmlHelper.AddElement("GlobalData", null, m_groupRoot, null);
    XmlHelper.AddAttribute<String>("generated", DateTime.Now.ToLocalTime().ToString(), global);
    m_areaList = new List<String>();


    //Create ClientDoc
    XmlHelper.CreateAreaDocument("ClientStatus", "Package", out clientDoc, out clientRoot);
    
}

public void AddIncludedFeature(DALTALIXFeature feature)
{
    m_includedFeatures.Add(feature);
}

public void AddExcludedFeature(DALTALIXFeature feature)
{
    m_excludedFeatures.Add(feature);
}

/// <summary>
/// Reads a stylesheet resource into a string. A missing file yields an empty string without
/// logging, while a read failure is logged as critical and also yields an empty string, so callers
/// can't tell the two apart.
/// </summary>
private String PolicyXSLT(String tname)
{
    String results = String.Empty;
    String policyFilename = Service.Directories.GetResourceFilePath(tname);
    try
    {
        if (File.Exists(policyFilename)) {
            using (StreamReader sr = File.OpenText(policyFilename)) {
                results = sr.ReadToEnd();
            }
        }
    } catch (Exception e) {
        results = String.Empty;
        Service.Log.Write(LogSeverity.Critical,
            this,
            e,
            "Error reading: {0}",
            policyFilename);
    }
    return results;
}


/// <summary>
/// Records each consumer the request is delivered to, after the base class has handled the event.
/// </summary>
public override void Accept(IEventProducer producer, IComponentBase consumer, IEvent eventArg)
{
    base.Accept(producer, consumer, eventArg);

    //Add to client doc.
    if(firstEvent)
    {
        // Cleared before writing, so the Package entry appears only once, for the first event.
        firstEvent = false;
        XmlNode xnc = XmlHelper.AddElement("Item", String.Empty, clientRoot, null);
        XmlHelper.AddAttribute<String>("Name", "Package", xnc);
        XmlHelper.AddAttributeAsDate("Date", DateTime.Now, xnc, false);
    }

    XmlNode xn = XmlHelper.AddElement("Item", String.Empty, clientRoot, null);
    XmlHelper.AddAttribute<String>("Name", "Accept", xn);
    XmlHelper.AddAttributeAsDate("Date", DateTime.Now, xn, false);
    XmlHelper.AddAttribute<String>("Consumer", consumer.ObjectName, xn);
    // The feature is written as its tag from Helper.FeatureList, looked up by the enum's integer
    // value.
    XmlHelper.AddAttributeAsTag(Helper.FeatureList, "Feature", (Int32)consumer.Feature, xn);
}

public override void PostComplete(IEventProducer producer, IEvent eventArg, bool bRemoveDuplicate)
{
    base.PostComplete(producer, eventArg, bRemoveDuplicate);
    XmlNode xn = XmlHelper.AddElement("Item", String.Empty, clientRoot, null);
    XmlHelper.AddAttribute<String>("Name", "Post Complete", xn);
    XmlHelper.AddAttributeAsDate("Date", DateTime.Now, xn, false);
    // The Timeout attribute is left off when RequestTimeOut equals Int32.MinValue.
    if (eventArg.RequestTimeOut != Int32.MinValue)
    {
        XmlHelper.AddAttributeAsInt("Timeout", eventArg.RequestTimeOut, xn);
    }
}

/// <summary>
/// Per-area links taken from the FullDocument, File and XmlDocument attributes of replies, stored
/// as (area, value) pairs. An area can appear more than once, but SendResponse only uses the first
/// match.
/// </summary>
private List<TaggedString> fullDocList = new List<TaggedString>();
private List<TaggedString> fileList = new List<TaggedString>();
private List<TaggedString> xmlList = new List<TaggedString>();


/// <summary>
/// Filters, parses and merges one component reply, then logs it; returns false on every path.
/// </summary>
public override bool AppliedMessage(IComponentBase consumer, String replyMessage, bool lastApply)
{
    XmlNode xn;

    if (!String.IsNullOrEmpty(replyMessage))
    {
        // The excluded check runs first, so excluding a feature overrides an included All.
        // Example: with included {All} and excluded {X}, a reply from X is dropped here, while one
        // from Y passes both checks.
        if (m_excludedFeatures.Contains(consumer.Feature))
        {
            Service.Log.Write(LogSeverity.Report, this, "CS: Dropped reply, excluded feature {0}",
                TagList.Find(Helper.FeatureList, (Int32)consumer.Feature));
            return false;
        }

        if (!m_includedFeatures.Contains(DALTALIXFeature.All) &&
            !m_includedFeatures.Contains(consumer.Feature))
        {
            Service.Log.Write(LogSeverity.Report, this, "CS: Dropped reply, not a included feature {0}",
                TagList.Find(Helper.FeatureList, (Int32)consumer.Feature));
            return false;
        }


        //Load the doc
        XmlDocument doc = new XmlDocument();
        // A reply that isn't well-formed XML makes LoadXml throw, so nothing from it is merged or
        // logged.
        doc.LoadXml(replyMessage);
        //Add pieces to groupdoc
        AddAreaToDoc(consumer, doc);

        //Add event
        xn = XmlHelper.AddElement("Item", String.Empty, clientRoot, null);
        XmlHelper.AddAttribute<String>("Name", "Applied", xn);
        XmlHelper.AddAttributeAsDate("Date", DateTime.Now, xn, false);
        XmlHelper.AddAttribute<String>("Consumer", consumer.ObjectName, xn);
        XmlHelper.AddAttributeAsTag(Helper.FeatureList, "Feature", (Int32)consumer.Feature, xn);
        XmlHelper.AddAttributeAsBool("Last", lastApply, xn);
    }
    else
    {
        // An empty reply contributes no area; only a log entry is written. It is flagged as an
        // empty response unless it is the last apply, which is recorded as a plain Applied entry.
        Service.Log.Write(LogSeverity.Critical,
        consumer,
        "Client Status returned as empty string from {0}",
        consumer.ObjectName);
        xn = XmlHelper.AddElement("Item", String.Empty, clientRoot, null);
        if (!lastApply)
        {
            XmlHelper.AddAttribute<String>("Name", "Applied (Empty Response)", xn);
        }
        else
        {
            XmlHelper.AddAttribute<String>("Name", "Applied", xn);
        }

        XmlHelper.AddAttributeAsDate("Date", DateTime.Now, xn, false);
        XmlHelper.AddAttribute<String>("Consumer", consumer.ObjectName, xn);
        XmlHelper.AddAttributeAsTag(Helper.FeatureList, "Feature", (Int32)consumer.Feature, xn);
        XmlHelper.AddAttributeAsBool("Last", lastApply, xn);
    }
    return false;
}


/// <summary>
/// Copies each root ClientStatus element of a reply into the group document, tagged with the
/// consumer name, and records its area and any link attributes for SendResponse.
/// </summary>
private void AddAreaToDoc(IComponentBase consumer, XmlDocument replyDoc)
{
    foreach (XmlNode replyNode in XmlHelper.SelectNodes(replyDoc, "/esm:ClientStatus"))
    {
        String area = String.Empty;
        //Need to import the node to really add values
        XmlNode newNode = m_groupDoc.ImportNode(replyNode, true);
        // ImportNode makes a deep copy owned by the group document, so the Consumer attribute
        // lands on the copy and the reply document is left unchanged.
        XmlHelper.AddAttribute<String>("Consumer", consumer.ObjectName, newNode);
        m_groupRoot.AppendChild(newNode);

        //Pull Area
        XmlNode areaNode = replyNode.Attributes.GetNamedItem("Area");
        // A node without an Area attribute keeps an empty area. It is still merged and logged but
        // never tracked as a tab, and its links are stored under an empty tag.
        if (areaNode != null)
        {
            area = areaNode.Value;
        }

        //Client Doc Entry
        XmlNode xn = XmlHelper.AddElement("Item", String.Empty, clientRoot, null);
        XmlHelper.AddAttribute<String>("Name", "Added Area", xn);
        XmlHelper.AddAttributeAsDate("Date", DateTime.Now, xn, false);
        XmlHelper.AddAttribute<String>("Consumer", consumer.ObjectName, xn);
        XmlHelper.AddAttributeAsTag(Helper.FeatureList, "Feature", (Int32)consumer.Feature, xn);
        XmlHelper.AddAttribute<String>("Area", area, xn);

        //Look for Full Document, XmlDocument and File
        XmlNode attNode = replyNode.Attributes.GetNamedItem("FullDocument");
        if (attNode != null && !String.IsNullOrEmpty(attNode.Value))
        {
            TaggedString tagString = new TaggedString(area, attNode.Value);
            fullDocList.Add(tagString);
        }
        attNode = replyNode.Attributes.GetNamedItem("File");
        if (attNode != null && !String.IsNullOrEmpty(attNode.Value))
        {
            TaggedString tagString = new TaggedString(area, attNode.Value);
            fileList.Add(tagString);
        }
        attNode = replyNode.Attributes.GetNamedItem("XmlDocument");
        if (attNode != null && !String.IsNullOrEmpty(attNode.Value))
        {
            TaggedString tagString = new TaggedString(area, attNode.Value);
            xmlList.Add(tagString);
        }

        //Track if needed
        if (!String.IsNullOrEmpty(area))
        {
            // Keeps m_areaList free of duplicates, so each area yields at most one tab in
            // transform mode even when several components report it.
            if (!StringListHelper.InList(m_areaList, area))
            {
                m_areaList.Add(area);
            }
        }
    }
}

/// <summary>
/// Finishes the request: completes the log, merges it into the group document, builds the TabGroup
/// document and sends it to the portal.
/// </summary>
public override void SendResponse(Connection conn)
{
    XmlNode xn = XmlHelper.AddElement("Item", String.Empty, clientRoot, null);
    XmlHelper.AddAttribute<String>("Name", "Send Response", xn);
    XmlHelper.AddAttributeAsDate("Date", DateTime.Now, xn, false);
    XmlHelper.AddAttributeAsInt("MaxComplete", m_maxClientCount, xn);
    XmlHelper.AddAttributeAsInt("Incomplete", m_clients.Count, xn);
    // Each component still in m_clients when the response is sent gets a Missing entry. These
    // entries must be written before the log is merged below, because the merge copies the log and
    // later additions wouldn't reach the group document.
    if(m_clients.Count!=0){
        foreach(IComponentBase comp in m_clients)
        {
            xn = XmlHelper.AddElement("Item", String.Empty, clientRoot, null);
            XmlHelper.AddAttribute<String>("Name", "Missing", xn);
            XmlHelper.AddAttributeAsDate("Date", DateTime.Now, xn, false);
            XmlHelper.AddAttribute<String>("Consumer", comp.ObjectName, xn);
            XmlHelper.AddAttributeAsTag(Helper.FeatureList, "Feature", (Int32)comp.Feature, xn);
        }
    }

    //Add the client doc to the groupdoc
    AddAreaToDoc(this, clientDoc);

    XmlDocument xd;
    XmlNode xTabGroup;
    XmlHelper.CreateDocument("TabGroup", out xd, out xTabGroup);

    if (mb_transform)
    {
        // The group document is serialized once, and the same XML is handed to every area's
        // stylesheet.
        String doc = m_groupDoc.OuterXml;

        foreach (String kz in m_areaList)
        {
            String area = String.Empty;
            String transform = String.Empty;
            String transformResults = String.Empty;
            String pageName = String.Empty;

            area = kz;
            // Example: with areas Policies and Agent and a registered transform only for POLICIES,
            // Policies matches ignoring case and gets its page name and stylesheet, while Agent is
            // logged and skipped by the check below.
            foreach (RegisteredTransform rt in m_tList)
            {
                if (String.Compare(rt.TabName, area, true) == 0)
                {
                    pageName = rt.PageName;
                    transform = rt.Transform;
                    break;
                }
            }
            if (String.IsNullOrEmpty(transform))
            {
                Service.Log.Write(LogSeverity.Report, this,
                    "Client Status Transform not specified: {0}", area);
                continue;
            }

            // An XmlException is logged and rethrown, leaving SendResponse before anything is
            // sent. XSLT and other failures are only logged, leaving transformResults empty so
            // that area gets no tab.
            try
            {
                String xsl = PolicyXSLT(transform);
                transformResults = XsltUtil.TransformXml(doc, xsl, transform);
            }
            catch (XmlException e)
            {
                Service.Log.Write(LogSeverity.Error,
                    this,
                    e,
                    "Could not load XSL transform ({0}):{1}{1}{2}",
                    transform,
                    Environment.NewLine,
                    e.Message);
                throw;
            }
            catch (System.Xml.Xsl.XsltException e)
            {
                Service.Log.Write(LogSeverity.Error,
                    this,
                    e,
                    "Could not process the XSLT ({0}):{1}{1}{2}{1}On Line {3} @ {4}",
                    transform,
                    Environment.NewLine,
                    e.Message,
                    e.LineNumber,
                    e.LinePosition);
            }
            catch (Exception e)
            {
                Service.Log.Write(
                    LogSeverity.Error,
                    this,
                    e,
                    "Exception: XSLT utils ({0})",
                    transform);
            }

            // Each tab item carries the HTML as content, the area and page names, and the first
            // FullDocument, File and XmlDocument values recorded for the area, matched ignoring
            // case.
            if (!String.IsNullOrEmpty(transformResults) &&
                    !String.IsNullOrEmpty(area))
            {
                XmlNode ti=XmlHelper.AddElement("TabItem", transformResults, xTabGroup,
                    "http://www.novell.com/XSD/DALTALIX");


                //Add URLs here
                XmlHelper.AddAttribute<String>("TabName",area,ti);
                XmlHelper.AddAttribute<String>("PageName", pageName, ti);
                foreach (TaggedString ts in fullDocList)
                {
                    if (String.Compare(ts.Tag, area, true) == 0)
                    {
                        XmlHelper.AddAttribute<String>("FullDocument", ts.Value, ti);
                        break;
                    }
                }

                foreach (TaggedString ts in fileList)
                {
                    if (String.Compare(ts.Tag, area, true) == 0)
                    {
                        XmlHelper.AddAttribute<String>("File", ts.Value, ti);
                        break;
                    }
                }

                foreach (TaggedString ts in xmlList)
                {
                    if (String.Compare(ts.Tag, area, true) == 0)
                    {
                        XmlHelper.AddAttribute<String>("XmlDocument", ts.Value, ti);
                        break;
                    }
                }
            }
        }
    }
    else
    {
        // Without registered transforms, every merged ClientStatus node is converted with the one
        // generic stylesheet.
        String xsltName = "XmlToHtml.xslt";
        String xslt = PolicyXSLT(xsltName);
        String s = String.Empty;

        //Need to loop through all
        XmlNodeList xnl = XmlHelper.SelectNodes(m_groupDoc, "/esm:ClientStatusGroup/esm:ClientStatus");
        // Nodes without a Consumer attribute are skipped; AddAreaToDoc gives every node it merges
        // one. Only XmlException is caught here, so other exceptions from the transform leave
        // SendResponse.
        foreach(XmlNode xn1 in xnl)
        {
            String consumer=String.Empty;
            String area=String.Empty;
            // s is reset per node, so after the loop it holds only the last node's result, and
            // that value decides whether the combined tab below is built.
            s = String.Empty;
            XmlNode xn2=xn1.Attributes.GetNamedItem("Consumer");
            if(xn2!=null)
            {
                consumer=xn2.Value;
            }
            xn2 = xn1.Attributes.GetNamedItem("Area");
            if(xn2!=null)
            {
                area = xn2.Value;
            }
            if (!String.IsNullOrEmpty(consumer))
            {
                try
                {
                    s= XsltUtil.TransformXml(xn1.OuterXml, xslt, xsltName);
                }
                catch (XmlException e)
                {
                    Service.Log.Write(LogSeverity.Error, 
                        this, 
                        e, 
                        "Client Status Transform failure: {0}, transform: {1}, area: {2}",
                        consumer, xsltName, area);
                }
            }
            //Now add it to a single XmlDocument for final transform/display
            if (!String.IsNullOrEmpty(s))
            {
                if (!String.IsNullOrEmpty(consumer))
                {
                    XmlNode ti = XmlHelper.AddElement("TabItem", s, xTabGroup, "http://www.novell.com/XSD/DALTALIX");
                    XmlHelper.AddAttribute<String>("TabName", area, ti);
                    foreach (TaggedString ts in fullDocList)
                    {
                        if (String.Compare(ts.Tag, area, true) == 0)
                        {
                            XmlHelper.AddAttribute<String>("FullDocument", ts.Value, ti);
                            break;
                        }
                    }

                    foreach (TaggedString ts in fileList)
                    {
                        if (String.Compare(ts.Tag, area, true) == 0)
                        {
                            XmlHelper.AddAttribute<String>("File", ts.Value, ti);
                            break;
                        }
                    }

                    foreach (TaggedString ts in xmlList)
                    {
                        if (String.Compare(ts.Tag, area, true) == 0)
                        {
                            XmlHelper.AddAttribute<String>("XmlDocument", ts.Value, ti);
                            break;
                        }
                    }
                }
            }
        }


        if (!String.IsNullOrEmpty(s))
        {
            const String tabName="Xml Document";
            const String tabTitle = "Xml Document";
            String fileXml = String.Empty;
            String fileHtml = String.Empty;
            XmlNode ti;

            try
            {
                // The combined tab converts the whole group document, images and global data
                // included, with the same generic stylesheet. Failures are handled as in transform
                // mode, and an XSLT or other failure leaves s empty.
                s = String.Empty;
                s = XsltUtil.TransformXml(m_groupDoc.OuterXml, xslt, xsltName);
            }
            catch (XmlException e)
            {
                Service.Log.Write(LogSeverity.Error,
                    this,
                    e,
                    "Could not load XSL transform ({0}):{1}{1}{2}",
                    xsltName,
                    Environment.NewLine,
                    e.Message);
                throw;
            }
            catch (System.Xml.Xsl.XsltException e)
            {
                Service.Log.Write(LogSeverity.Error,
                    this,
                    e,
                    "Could not process the XSLT ({0}):{1}{1}{2}{1}On line {3} @ {4}",
                    xsltName,
                    Environment.NewLine,
                    e.Message,
                    e.LineNumber,
                    e.LinePosition);
            }
            catch (Exception e)
            {
                Service.Log.Write(
                    LogSeverity.Error,
                    this,
                    e,
                    "Exception: XSLT utils ({0})",
                    xsltName);
            }

            // The size test is on the group document's XML length, not on the generated HTML. At
            // 102400 characters or more, a short warning page takes the tab's place and the full
            // XML and HTML are written to the temporary directory.
            if (m_groupDoc.OuterXml.Length < 102400)
            {
                ti = XmlHelper.AddElement("TabItem", s, xTabGroup, "http://www.novell.com/XSD/DALTALIX");
            }
            else
            {
                Service.Log.Write(LogSeverity.Critical, this, "{0} size exceeded", tabTitle);
                String warning = String.Format("<html><head><title>{0}</title></head>"
                    + "<body> <div align=\"center\">"
                    + "       <p>Document size has been exceeded, to display the complete document, "
                    + "click the \"Full Document\" button below.</p> </div></body></html>",
                        tabTitle);
                ti = XmlHelper.AddElement("TabItem", warning, xTabGroup, null);
                String destPath = Service.Directories.GetTempFilePath(m_tmpDir);
                // The temporary directory is created on demand before either file is written.
                if (!Directory.Exists(destPath))
                {
                    Directory.CreateDirectory(destPath);
                }
                // Example: with dialog tag D7 the files are D7_Xml_Document.xml and
                // D7_Xml_Document-xml.htm; the -xml suffix is added only after the XML path is
                // built.
                String fname = m_dialogTag + "_" + tabTitle.Replace(' ', '_');

                fileXml = System.IO.Path.Combine(destPath, fname + ".xml");
                fname = fname + "-xml";
                fileHtml = System.IO.Path.Combine(destPath, fname + ".htm");
                // The XML copy is reformatted by XmlHelper.FormatOutput, and both files are
                // written through Helper.WriteUTF8File.
                Helper.WriteUTF8File(fileXml, XmlHelper.FormatOutput(m_groupDoc.OuterXml));
                Helper.WriteUTF8File(fileHtml, s);
            }
            // FullDocument and XmlDocument are set only when the files were written, because both
            // paths stay empty otherwise; SizeExceeded is true only when the files were written.
            XmlHelper.AddAttribute<String>("TabName", tabName, ti);
            if (!String.IsNullOrEmpty(fileHtml))
            {
                XmlHelper.AddAttribute<String>("FullDocument", fileHtml, ti);
            }
            if (!String.IsNullOrEmpty(fileXml))
            {
                XmlHelper.AddAttribute<String>("XmlDocument", fileXml, ti);
            }
            XmlHelper.AddAttributeAsBool("SizeExceeded", !String.IsNullOrEmpty(fileXml), ti);
        }
    }

    // Whatever tab items were built, possibly none, are wrapped with this request's Function and
    // ResponseId and sent at normal sensitivity.
    String xml = PortalResponse.PortalDialogResponse(eSensitivity.Normal,
        Function, ResponseId, xd.OuterXml);

    Service.PortalSend(conn, eSensitivity.Normal, xml, false);
}
}
}
