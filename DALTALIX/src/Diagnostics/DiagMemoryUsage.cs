/*
 * Builds an XML document with a Diagnostics area that holds the current memory usage. When Display
 * is false the formatted XML is saved as Memory Usage.xml in the diagnostics folder; otherwise it
 * is handed back through the event's applied callback. There is no catch, so exceptions pass to
 * the caller after the base work has run in the finally block.
 */
using System;
using System.Xml;
using System.Xml.XPath;


using DALTALIX.Primitives;
using DALTALIX.Interfaces;
using WMI = DALTALIX.Query.WMI;
using DALTALIX.Event;

namespace DALTALIX.Diagnostics
{
    public class DiagMemoryUsage : DiagProcess, IComponentBase
    {
        private DiagSettings m_settings;

        public DiagMemoryUsage(DiagSettings settings, ComponentManagerAbstract mgr, IEventProducer producer, XmlEvent eventArg)
            : base(mgr, producer, eventArg)
        {
            m_settings = settings;
        }

        public override string ObjectName { get { return base.ObjectName + ": " + FileName; } }

        public string FileName { get { return "Memory Usage"; } }

        public override void work(ComponentManagerAbstract mgr, object obj, DALTALIXThread threadInfo)
        {
            try
            {
                XmlDocument doc;
                XmlNode area;
                // The area node is where the memory figures are added; the document and node come
                // back through out parameters.
                XmlHelper.CreateAreaDocument("Diagnostics", FileName, out doc, out area);
                MemoryUsage.AddMemoryUsage(area);

                if (!Display)
                {
                    Helper.WriteUTF8File(Service.Directories.GetDiagFilePath(FileName + ".xml"), XmlHelper.FormatOutput(doc));
                }
                else
                {
                    // Display mode returns the XML to the producer instead of writing a file.
                    m_event.applied(m_producer, this, m_event, XmlHelper.FormatOutput(doc));
                }
            }
            finally
            {
                base.work(mgr, obj, threadInfo);
            }
        }
    }
}
