/*
 * Counts references per policy, matching policies by PolicyName.SameId, and stores the counts as a
 * ReferenceList element with one Policy element per entry carrying a Count attribute. AddToList
 * and InList scan a list linearly; AddXmlList writes a whole list and the static ReadXml rebuilds
 * one.
 */
using System.Collections.Generic;
using System.Xml;

namespace DALTALIX {
	public class PolicyReferenceCount {
		/// <summary>
		/// Starts at 1 since an entry is created for its first reference.
		/// </summary>
		public PolicyReferenceCount( PolicyName pn ) {
			this.PN = pn;
			Count = 1;
		}

		public PolicyReferenceCount( XmlReader reader ) {
			ReadXml( reader );
		}

		public PolicyName PN { get; set; }
		public int Count { get; set; }

		public XmlNode AddXml( XmlNode parent ) {
			XmlNode node = PN.AddXmlWithoutLocations( "Policy", parent );
			XmlHelper.AddAttributeAsInt( "Count", Count, node );

			return node;
		}

		public void ReadXml( XmlReader reader ) {
			// Expects the reader on a Policy element; a missing Count reads as 1, then PolicyName
			// reads the same element.
			Count = XmlHelper.ReadAttributeAsInt( reader, "Count", 1 );
			PN = new PolicyName();
			PN.ReadXml( reader );
		}

		public static bool InList( IList<PolicyReferenceCount> countList, PolicyName pn ) {
			foreach (PolicyReferenceCount prc in countList) {
				if ( PolicyName.SameId( prc.PN, pn ) ) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Raises the count of the entry with the same id or appends a new entry at 1; adding one
		/// id three times leaves a single entry with Count 3.
		/// </summary>
		public static void AddToList( IList<PolicyReferenceCount> countList, PolicyName pn ) {
			foreach (PolicyReferenceCount prc in countList) {
				if ( PolicyName.SameId( prc.PN, pn ) ) {
					prc.Count = prc.Count + 1;
					return;
				}
			}

			PolicyReferenceCount refCount = new PolicyReferenceCount( pn );
			countList.Add( refCount );
		}

		public static XmlNode AddXmlList( IList<PolicyReferenceCount> countList, XmlNode parent ) {
			XmlNode refCountParent = XmlHelper.AddElement( "ReferenceList", string.Empty, parent, null );
			foreach (PolicyReferenceCount refCount in countList) {
				refCount.AddXml( refCountParent );
			}

			return refCountParent;
		}

		public static IList<PolicyReferenceCount> ReadXml( string xml ) {
			List<PolicyReferenceCount> list = new List<PolicyReferenceCount>();

			bool foundRef;
			using (XmlReader r = XmlHelper.FindElement( xml, "ReferenceList", out foundRef )) {
				if ( foundRef ) {
					using (XmlReader policiesReader = r.ReadSubtree()) {
						policiesReader.Read();//Skip ReferenceList

						while (policiesReader.Read()) {
							if ( policiesReader.NodeType == XmlNodeType.Element
								&& policiesReader.Name == "Policy" ) {
								using (XmlReader pnReader = policiesReader.ReadSubtree()) {
									// Moves the subtree reader onto the Policy element itself
									// before its attributes are read.
									pnReader.Read();
									PolicyReferenceCount refCount = new PolicyReferenceCount( pnReader );
									list.Add( refCount );
								}
							}
						}
					}
				}
			}

			return list;
		}

	}
}
