/*
 * Maps a policy type name to the product features it drives through a fixed static table.
 * FindFeatures finds the table entry for a type and returns whatever
 * FeatureDependency.ExpandFeatureList makes of that entry's feature list.
 */
using System.Collections.Generic;

namespace DALTALIX {
	public class PolicyToFeature {
		/// <summary>
		/// Lookup table searched front to back, so if a type name appeared twice the first entry
		/// would win; one type may list several features, as the hardware type lists two.
		/// </summary>
		static List<PolicyToFeature> Map = new List<PolicyToFeature>() {
            new PolicyToFeature( "TCAppControlPolicy", new List<DALTALIXFeature>(){
                DALTALIXFeature.AppControl
            } ),
            new PolicyToFeature( "TCComHardwarePolicy", new List<DALTALIXFeature>(){
                DALTALIXFeature.Hardware,
                DALTALIXFeature.Adapter
            } ),
            new PolicyToFeature( "TCFWPolicy", new List<DALTALIXFeature>(){
                DALTALIXFeature.Firewall
            } ),
            new PolicyToFeature( "TCSESPolicy", new List<DALTALIXFeature>(){
                DALTALIXFeature.SES
            } ),
            new PolicyToFeature( "TCMSEncryptionPolicy", new List<DALTALIXFeature>(){
                DALTALIXFeature.MSEncryption
            } ),
            new PolicyToFeature( "TCSDCPolicy", new List<DALTALIXFeature>(){
                DALTALIXFeature.Volume
            } ),
            new PolicyToFeature( "TCUSBPolicy", new List<DALTALIXFeature>(){
                DALTALIXFeature.USB
            } ),
            new PolicyToFeature( "TCVPNPolicy", new List<DALTALIXFeature>(){
                DALTALIXFeature.VPN
            } ),
            new PolicyToFeature( "TCWiFiPolicy", new List<DALTALIXFeature>(){
                DALTALIXFeature.WiFi
            } ),
            new PolicyToFeature( "TCScriptPolicy", new List<DALTALIXFeature>(){
                DALTALIXFeature.Script
            } ),
            new PolicyToFeature( "TCFDEPolicy", new List<DALTALIXFeature>(){
                DALTALIXFeature.FDE
            } )
        };

		public PolicyToFeature( string policyType, List<DALTALIXFeature> list ) {
			this.PolicyType = policyType;
			this.FeatureList = list;
		}

		public string PolicyType { get; set; }
		public List<DALTALIXFeature> FeatureList { get; set; }

		/// <summary>
		/// Matches names ignoring case, so "tcfwpolicy" finds the firewall entry; returns null
		/// rather than an empty list when nothing matches, so callers must check for null.
		/// </summary>
		public static List<DALTALIXFeature> FindFeatures( string pType ) {
			foreach (PolicyToFeature p2f in Map) {
				if ( string.Compare( pType, p2f.PolicyType, true ) == 0 ) {
					return FeatureDependency.ExpandFeatureList( p2f.FeatureList );
				}
			}

			return null;
		}
	}
}
