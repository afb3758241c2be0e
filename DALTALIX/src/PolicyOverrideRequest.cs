/*
 * Holds an override request (flag, expiry time, filter) and writes it to or reads it from a
 * PolicyOverride element; the defaults mean no override, no expiry and no filter. PostCancel
 * builds a Request document holding a request with Override false, posts it as an event for the
 * policy service feature and logs the request.
 */
using System;
using System.Xml;
using DALTALIX.Event;

namespace DALTALIX {
	public class PolicyOverrideRequest {
		private const string XML_OVERRIDE_REQUEST = "PolicyOverride";
		private const string XML_OVERRIDE = "Override";
		private const string XML_EXPIRE_TIME = "ExpireTime";
		private const string XML_ATTR_FILTER = "Filter";

		public PolicyOverrideRequest() {
			Override = false;
			ExpireTime = DateTime.MaxValue;
			Filter = string.Empty;
		}
		
		public bool Override { get; set; }
		public DateTime ExpireTime { get; set; }
		public string Filter { get; set; }

		/// <summary>
		/// Override is always written, ExpireTime only when Override is true and Filter only when
		/// non-empty, so ReadXml falls back to its defaults for the missing ones.
		/// </summary>
		public void AddXml( XmlNode parent ) {
			XmlNode overrideRequest = XmlHelper.AddElement(XML_OVERRIDE_REQUEST, null,
						parent, null );
			XmlHelper.AddAttributeAsBool( XML_OVERRIDE, Override, overrideRequest );
			if ( Override )
				XmlHelper.AddAttributeAsDate( XML_EXPIRE_TIME, ExpireTime, overrideRequest, false );
			if ( !string.IsNullOrEmpty( Filter ) )
				XmlHelper.AddAttribute<string>( XML_ATTR_FILTER, Filter, overrideRequest );
		}

		/// <summary>
		/// When no PolicyOverride element is found, the properties keep their current values.
		/// </summary>
		public void ReadXml( string xml ) {
			bool resultFlag;
			using (XmlReader r = XmlHelper.FindElement( xml, XML_OVERRIDE_REQUEST, out resultFlag )) {
				if ( resultFlag ) {
					Override = XmlHelper.ReadAttributeAsBool( r, XML_OVERRIDE, false );
					ExpireTime = XmlHelper.ReadAttributeAsDate( r, XML_EXPIRE_TIME, DateTime.MaxValue );
					Filter = XmlHelper.ReadAttributeAsString( r, XML_ATTR_FILTER, string.Empty );
				}
			}
		}

		public static void PostCancel( DALTALIX.Event.IEventProducer producer ) {
			PolicyOverrideRequest request = new PolicyOverrideRequest();
			XmlDocument doc;
			XmlNode parent;
			XmlHelper.CreateDocument( "Request", out doc, out parent );

			request.Override = false;
			request.AddXml( parent );
			XmlEvent evt = new XmlEvent(
				32,
				eSensitivity.Important,
				DALTALIXFeature.PolicyService,
				doc.OuterXml );

			Service.Event.PostEvent( producer, evt );
			Service.Log.Write( Log.LogSeverity.Information, producer, "Cancel of override requested." );
		}
	}
}
