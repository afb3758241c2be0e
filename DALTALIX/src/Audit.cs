/*
 * Builds and posts XML security reports and provides small tag and value lookup helpers.
 * RecordSecurityEvent logs every call at Debug2. Only when the report setting for the category is
 * on does it build the document with CreateSecurityDoc and post it through PostSecurityEvent. Each
 * post sends the XML at major priority, followed by an empty minor-priority event of the same
 * category and type. TagInt pairs an integer tag with a value and offers linear searches over
 * arrays and lists.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using DALTALIX.Event;

namespace DALTALIX
{
    public static class Audit
    {
        static Audit()
        {
        }

        #region SecurityReport Audit Routines
        public static bool ReportSecurityEvents(ReportCat cat)
        {
            return Service.RptSetting.Setting(cat);
        }

        public static void RecordSecurityEvent(IEventProducer producer, ReportCat rcat, string reportType, string elementType, string type, string result, string value = null, string target = null)
        {
            // Logged before the setting check, so calls made while reporting is off still appear
            // in the debug log; a null value or target is shown as empty.
            Service.Log.Write(Log.LogSeverity.Debug2, producer, "Security Report '{0}': {1}, {2}, {3}, {4}", elementType, type, result, value ?? "", target ?? "");
            if (!ReportSecurityEvents(rcat))
                return;

            XmlDocument doc;
            XmlNode rootNode;
            XmlNode report;
            // The root and report nodes are not used here. CreateSecurityDoc hands them out so
            // other callers can add to the document.
            CreateSecurityDoc(elementType, type, result, value, target, out doc, out rootNode, out report);
            PostSecurityEvent(producer, rcat, reportType, doc);
        }

        public static void PostSecurityEvent(IEventProducer producer, ReportCat rcat, string reportType, XmlDocument doc)
        {
            ReportXmlEvent rxe = new ReportXmlEvent(rcat, reportType, eSensitivity.High, doc.OuterXml, Report.ReportPrio.Majr);
            rxe.RootElement = ReportEvents.MV_LIST_NODE;
            rxe.AddCommonForeignKeys("Security: " + reportType, true);
            Service.Report.PostEvent(producer, rxe);

            // This will send an empty message, causing a delete of the previous messages
            rxe = new ReportXmlEvent(rcat, reportType, eSensitivity.High, String.Empty, Report.ReportPrio.Minr);
            rxe.RootElement = String.Empty;
            // Posted after the event that carries the XML, so the empty event always comes second
            // for the same category and type.
            Service.Report.PostEvent(producer, rxe, 30, EventSuppression.loseToLaterEvent);
        }

        /// <summary>
        /// Same two-step post, but it attaches the given foreign key list under fkRefId instead of
        /// the common "Security: " keys.
        /// </summary>
        public static void PostSecurityEvent(IEventProducer producer, ReportCat rcat, string reportType, XmlDocument doc, string fkRefId, List<TaggedString> fkList)
        {
            ReportXmlEvent rxe = new ReportXmlEvent(rcat, reportType, eSensitivity.High, doc.OuterXml, Report.ReportPrio.Majr);
            rxe.RootElement = ReportEvents.MV_LIST_NODE;
            rxe.AddForeignKeyList(fkRefId, fkList);
            Service.Report.PostEvent(producer, rxe);

            // This will send an empty message, causing a delete of the previous messages
            rxe = new ReportXmlEvent(rcat, reportType, eSensitivity.High, String.Empty, Report.ReportPrio.Minr);
            rxe.RootElement = String.Empty;
            Service.Report.PostEvent(producer, rxe, 30, EventSuppression.loseToLaterEvent);
        }

        /// <summary>
        /// Produces an MV_LIST_NODE root and one MV_ELEM_NODE child whose type attribute in the XML
        /// Schema instance namespace is TCPLSecurityReport. Under that child sits an elementType
        /// element with Type and Result. For example, a null value with target "x" gives only Type,
        /// Result and Target, because null or empty values are left out.
        /// </summary>
        public static void CreateSecurityDoc(string elementType, string type, string result, string value, string target, out XmlDocument doc, out XmlNode rootNode, out XmlNode report)
        {
            // create XML event
            XmlHelper.CreateDocument(ReportEvents.MV_LIST_NODE, out doc, out rootNode);
            XmlNode elementNode = XmlHelper.AddElement(ReportEvents.MV_ELEM_NODE, null, rootNode);
            XmlHelper.AddAttribute("http://www.w3.org/2001/XMLSchema-instance", "type", "TCPLSecurityReport", elementNode);
            report = XmlHelper.AddElement(elementType, null, elementNode);
            XmlHelper.AddAttribute("Type", type, report);
            XmlHelper.AddAttribute("Result", result, report);
            if (!string.IsNullOrEmpty(value))
                XmlHelper.AddAttribute("Value", value, report);
            if (!string.IsNullOrEmpty(target))
                XmlHelper.AddAttribute("Target", target, report);
        }
        #endregion
    }

    [System.Diagnostics.DebuggerDisplay("{Tag}: {Value}")]
    public class TagInt
    {
        public TagInt(int tag, int value)
        {
            Tag = tag;
            Value = value;
        }
        public int Tag { get; private set; }
        public int Value { get; set; }
        /// <summary>
        /// Shows only the value; the tag appears in the debugger display.
        /// </summary>
        public override string ToString()
        {
            return Value.ToString();
        }
        /// <summary>
        /// Linear scan that returns the first matching tag's value; for example, tags {1:10, 1:20}
        /// searched for tag 1 give 10. No match gives defaultValue, and a null array throws
        /// NullReferenceException.
        /// </summary>
        public static int Find(TagInt[] list, int tag, int defaultValue)
        {
            foreach (TagInt element in list)
            {
                if (element.Tag == tag)
                {
                    return element.Value;
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// Same linear scan as Find, reporting only whether a matching tag exists; the List
        /// overload below behaves the same way.
        /// </summary>
        public static bool Contains(TagInt[] list, int tag)
        {
            foreach (TagInt element in list)
            {
                if (element.Tag == tag)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool Contains(List<TagInt> list, int tag)
        {
            foreach (TagInt element in list)
            {
                if (element.Tag == tag)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
