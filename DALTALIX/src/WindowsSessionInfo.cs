/*
 * Holds a Windows login session's user name, domain, terminal session id, session type, a hit
 * count and the dates it was added and removed. AddXml writes these values as a Session element,
 * and its Type attribute uses the same tag table as the other session container.
 */
using System;

namespace DALTALIX
{
	/// <summary>
	/// Container for the session information needed to do a login session
	/// </summary>
	public class WindowsSessionInfo
	{
		public WindowsSessionInfo() 
		{
			sessionType = TerminalSessionType.none;
			name = String.Empty;
			domain = String.Empty;
			// Int32.MinValue marks an unknown session id; unlike the other container's AddXml,
			// this AddXml writes the id even while it is unset.
			sessionId = Int32.MinValue;
			hits = 0;
			dateAdded = DateTime.MinValue;
			dateRemoved = DateTime.MinValue;
		}

		/// <summary>
		/// Clone constructor
		/// </summary>
		public WindowsSessionInfo( WindowsSessionInfo source )
		{
			sessionType = source.sessionType;
			name = source.name;
			domain = source.domain;
			sessionId = source.sessionId;
			hits = source.hits;
			dateAdded = source.dateAdded;
			dateRemoved = source.dateRemoved;
		}

		/// <summary>
		/// Returns a copy of the argument rather than of this instance; the instance itself is
		/// never read.
		/// </summary>
		public WindowsSessionInfo Copy(WindowsSessionInfo source)
		{
			return new WindowsSessionInfo( source );
		}

		public TerminalSessionType sessionType { get; set; }
	
		public  string name{ get; set; }

		public  string domain{ get; set; }

		public int sessionId { get; set; }

		/// <summary>
		/// Used by the SessionMonitor to tell if the an op needs to be done
		/// </summary>
		public int hits { get; set; }

		public DateTime dateAdded { get; set; }

		public DateTime dateRemoved { get; set; }


		/// <summary>
		/// Adds the information about the Windows session
		/// </summary>
		/// <param name="parent"></param>
		/// <returns></returns>
		public System.Xml.XmlNode AddXml( System.Xml.XmlNode parent )
		{
			System.Xml.XmlNode sessionNode = XmlHelper.AddElement("Session", null, parent, null);

			XmlHelper.AddAttribute("Name", name, sessionNode);
			XmlHelper.AddAttribute("Domain", domain, sessionNode);
			// The sessionId property is saved under the attribute name TerminalId.
			XmlHelper.AddAttributeAsInt("TerminalId", sessionId, sessionNode);
			XmlHelper.AddAttributeAsTag(ZENworksSession.SessionTypeTags, "Type", (int)sessionType, sessionNode);

			XmlHelper.AddAttributeAsInt("Hits", hits, sessionNode);
			XmlHelper.AddAttributeAsDate("DateAdded", dateAdded, sessionNode);
			// DateRemoved is written only after it has been set; DateTime.MinValue means the
			// session has not been removed.
			if(dateRemoved != DateTime.MinValue)
				XmlHelper.AddAttributeAsDate("DateRemoved", dateRemoved, sessionNode);

			return sessionNode;
		}

	} // WindowsSessionInfo
} // DALTALIX
