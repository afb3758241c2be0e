/*
 * Builds and parses the small XML payloads carried by diagnostics and client-status events. Each
 * Create method writes a root element with a few attributes and wraps its outer XML in a
 * local-sensitivity event. The matching Read method finds the root and reads those attributes
 * back, falling back to false or an empty string when one is absent. The diagnostics request,
 * display and single-display events share one payload layout and differ only in event type.
 */
using System.Xml;

using DALTALIX.Event;
using DALTALIX.Interfaces;
using DALTALIX.Utilities;
using DALTALIX.Primitives;

namespace DALTALIX.Diagnostics
{
  public static class ClientStatusHelper
  {
    /// <summary>
    /// Creates the StartDiagnostics Event
    /// </summary>
    public static XmlEvent CreateDiagnosticsEvent(string packageName, string tag)
    {
      XmlDocument xmlClientStatus;
      XmlNode root;

      XmlHelper.CreateDocument("Diagnostics", out xmlClientStatus, out root);
      XmlHelper.AddAttribute<string>("Package", packageName, root);
      XmlHelper.AddAttribute<string>("Tag", tag, root);

      // Diagnostics requests are raised for every feature, unlike client-status events, whose
      // feature comes from the caller.
      XmlEvent ev = new XmlEvent(eType.DIAGNOSTICS_EVENT, eSensitivity.Local, DALTALIXFeature.All, xmlClientStatus.OuterXml);
      return ev;
    }

    public static void ReadDiagnosticsEvent(XmlEvent ev, out string packageName, out string tag, out bool display)
    {
        // display is false only for the plain diagnostics event. Both display event types, and any
        // other type, yield true.
        if (ev.eType == eType.DIAGNOSTICS_EVENT)
            display = false;
        else
            display = true;

      bool rootFound;
      // The reader is disposed after both attributes are read. A missing Package or Tag comes back
      // as an empty string.
      using (XmlReader xmlReader = XmlHelper.FindRootNode(ev.xml, out rootFound))
      {
        packageName = XmlHelper.ReadAttributeAsString(xmlReader, "Package", string.Empty);
        tag = XmlHelper.ReadAttributeAsString(xmlReader, "Tag", string.Empty);
      }
    }

    /// <summary>
    /// Create DisplayDiagnostics Event
    /// </summary>
    public static XmlEvent CreateDisplayDiagEvent(string tag)
    {
      XmlDocument xmlClientStatus;
      XmlNode root;

      XmlHelper.CreateDocument("Diagnostics", out xmlClientStatus, out root);
      // Package is written empty, so readers see the same attributes as on a request event.
      XmlHelper.AddAttribute<string>("Package", string.Empty, root);
      XmlHelper.AddAttribute<string>("Tag", tag, root);

      XmlEvent ev = new XmlEvent(eType.DIAGNOSTICS_DISPLAY_EVENT, eSensitivity.Local, DALTALIXFeature.All, xmlClientStatus.OuterXml);
      return ev;
    }


    public static XmlEvent CreateDisplayDiagFilesEvent(string tag)
    {
        XmlDocument xmlClientStatus;
        XmlNode root;

        XmlHelper.CreateDocument("Diagnostics", out xmlClientStatus, out root);
        XmlHelper.AddAttribute<string>("Package", string.Empty, root);
        XmlHelper.AddAttribute<string>("Tag", tag, root);

        // Same payload as CreateDisplayDiagEvent; only the event type differs.
        XmlEvent ev = new XmlEvent(eType.DIAGNOSTICS_DISPLAY_SINGLE_EVENT, eSensitivity.Local, DALTALIXFeature.All, xmlClientStatus.OuterXml);
        return ev;
    }

    /// <summary>
    /// Creates a client status event
    /// </summary>
    public static XmlEvent CreateClientStatusEvent(DALTALIXFeature feature, bool outputXml, string dialogTag, bool fullDisplay=false)
    {
      // Create the xml that described a display clientstatus event.
      XmlDocument xmlClientStatus;
      XmlNode root;

      XmlHelper.CreateDocument("ClientStatus", out xmlClientStatus, out root);
      // OutputXml and FullDisplay are written as boolean attributes that ReadClientStatusEvent
      // reads back, defaulting to false.
      XmlHelper.AddAttributeAsBool("OutputXml", outputXml, root);
      XmlHelper.AddAttributeAsBool("FullDisplay", fullDisplay, root);
      XmlHelper.AddAttribute<string>("Tag", dialogTag, root);

      XmlEvent xmlEv = new XmlEvent(eType.DISPLAY_CLIENT_STATUS, eSensitivity.Local, feature, xmlClientStatus.OuterXml);
      return xmlEv;
    }

    /// <summary>
    /// Reverses CreateClientStatusEvent. The attributes are read from the root in the same order
    /// they were written, and any missing attribute falls back to false or an empty string.
    /// </summary>
    public static void ReadClientStatusEvent(XmlEvent xmlEv, out bool outputXml, out string tag, out bool fullDisplay)
    {
      bool rootFound;
      using (XmlReader xmlReader = XmlHelper.FindRootNode(xmlEv.xml, out rootFound))
      {
        outputXml = XmlHelper.ReadAttributeAsBool(xmlReader, "OutputXml", false);
        fullDisplay = XmlHelper.ReadAttributeAsBool(xmlReader, "FullDisplay", false);
        tag = XmlHelper.ReadAttributeAsString(xmlReader, "Tag", string.Empty);
      }
    }
  }
}
