/*
 * Hands out policy ordering numbers from shared static counters, one numeric band per kind of
 * policy.
 */
namespace DALTALIX {
	public static class PolicyOrder {
		public static int resourcePolicy = 300000;
		public static int globalPolicy = 200000;
		public static int locationBasedPolicy = 100000;
		public static int settingsPolicy = 1;

		/// <summary>
		/// Tests run in order, and each call raises one counter, so the first non-resource
		/// default-policy call returns 200001.
		/// </summary>
		public static int NextPolicyOrder( PolicyName pn ) {
			if ( PolicyConst.IsZSettingsPolicy( pn.PolicyType ) ) {
				return ++settingsPolicy;
			}

			if ( PolicyConst.IsLocationPolicy( pn.PolicyType ) ) {
				return ++settingsPolicy;
			}

			if ( PolicyConst.IsResourcePolicy( pn ) ) {
				return ++resourcePolicy;
			}

			if ( pn.DefaultPolicy ) {
				return ++globalPolicy;
			}

			return ++locationBasedPolicy;
		}
	}
}
