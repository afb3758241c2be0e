/*
 * The virtual adapter rules in force (the merged VirtualAdapter list of the virtual adapter
 * policy), asked by the location and Wi-Fi code what an adapter counts as. Empty until the rules
 * are set.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace DALTALIX.HDC
{
    public static class VirtualAdapterRuleList
    {
        private static object m_monitor = new object();
        private static List<VirtualAdapter> m_rules = new List<VirtualAdapter>();

        /// <summary>
        /// Replaces the rules in force with a copy of rules (null clears them).
        /// </summary>
        public static void SetRules(List<VirtualAdapter> rules)
        {
            lock (m_monitor)
            {
                m_rules = rules == null ? new List<VirtualAdapter>() : new List<VirtualAdapter>(rules);
            }
        }

        public static bool HasRules()
        {
            lock (m_monitor)
            {
                return m_rules.Count > 0;
            }
        }

        /// <summary>
        /// The first rule, in list order, that matches the adapter for the policy. With none, a
        /// rule that uses the adapter as the type it was found as.
        /// </summary>
        public static VirtualAdapter FindRule(vaPolicy policy, adapterType atype, string name, PhysicalAddress mac)
        {
            lock (m_monitor)
            {
                foreach (VirtualAdapter rule in m_rules)
                {
                    if (rule.Match(policy, atype, name ?? string.Empty, mac))
                        return rule;
                }
            }
            VirtualAdapter asFound = new VirtualAdapter();
            asFound.Policy = policy;
            asFound.FoundAs = atype;
            asFound.UseAs = atype;
            return asFound;
        }
    }
}
