/*
 * Decides which wireless access points satisfy a network environment policy's access point rules,
 * using each adapter's scan list or current connection. Security merges an access point's privacy
 * flag and its unicast and multicast ciphers into one SecurityLevel, and CheckSecurity compares
 * that level against a policy minimum. Match applies every field of one AccessPointMatch rule to
 * one BSSIDInfo. CompareLocToWiFiEnv checks each rule against each adapter's BSSID list and skips
 * quarantined or rule-excluded adapters. For every rule and adapter that passes, it appends a new
 * AccessPointMatch family to the caller's NetworkEnvMatch, and it stamps the scanned BSSIDInfo
 * objects with their adapter id along the way.
 */
using System;
using System.Collections.Generic;

namespace DALTALIX.WiFi
{
    /// <summary>
    /// helper functions for evaluating wireless environments against policy
    /// </summary>
    public class WifiEnv
    {
        /// <summary>
        /// The unicast cipher is the starting level, and the multicast cipher counts only when
        /// unicast is unsecured. The privacy bit then raises an unsecured or secure result to wep.
        /// Example: privacy true with both ciphers unsecured gives wep, and privacy false with
        /// unicast unsecured returns the multicast level. Any other unicast level is returned
        /// unchanged.
        /// </summary>
        public static SecurityLevel Security(bool privacy,
            SecurityLevel unicastSecurity,
            SecurityLevel multicastSecurity)
        {
            SecurityLevel level = unicastSecurity;
            if (level == SecurityLevel.unsecured &&
                multicastSecurity != SecurityLevel.unsecured)
                level = multicastSecurity;
            if ((level == SecurityLevel.unsecured || level == SecurityLevel.secure) && privacy)
                level = SecurityLevel.wep;
            return level;
        }

        /// <summary>
        /// Reads the three security fields from the BSSIDInfo and applies the same merge rules.
        /// </summary>
        public static SecurityLevel Security(BSSIDInfo info)
        {
            return Security(info.Privacy, info.unicastSecurity, info.multicastSecurity);
        }
        
        /// <summary>
        /// Check if an encryption level is at least minimum encryption level
        /// </summary>
        public static bool CheckSecurity(SecurityLevel min, SecurityLevel level)
        {
            // The test compares the enums' underlying values, so a level equal to min passes.
            // Changing the order of SecurityLevel members would change every result.
            if (level >= min)
                return true;
            return false;
        }

        /// <summary>
        /// Merges the three raw fields with Security first, so callers get the same unicast,
        /// multicast and privacy rules as the BSSIDInfo overload.
        /// </summary>
        public static bool CheckSecurity(SecurityLevel min, bool privacy, SecurityLevel unicastSecurity, SecurityLevel mulitcastSecurity)
        {
            SecurityLevel level = Security(privacy, unicastSecurity, mulitcastSecurity);
            return CheckSecurity(min, level);
        }

        public static bool CheckSecurity(SecurityLevel min, BSSIDInfo info)
        {
            SecurityLevel level = Security(info);
            return CheckSecurity(min, level);
        }

        /// <summary>
        /// Check if the accesspoints and security match the policy's
        /// </summary>
        /// <param name="apm"></param>
        /// <param name="info"></param>
        /// <returns></returns>
        private static bool Match(AccessPointMatch apm, BSSIDInfo info)
        {
            // SSID is all
            if (apm.MatchSSID && String.Compare(apm.ssid, info.SSID) != 0)
                return false;

            // BSSID is all
            if (apm.MatchBSSID && !object.Equals(apm.mac, info.mac))
                return false;

            // MinimumSignalStrength is all
            if (apm.MinimumSignalStrength != 0 && info.RSSI < apm.MinimumSignalStrength)
                return false;

            // BSSType is all
            if (apm.BSSType != InfrastructureMode.any && apm.BSSType != info.infrastructure)
                return false;

            // check security
            if (!CheckSecurity(apm.sLevel, info))
                return false;

            // Each check can only reject. A rule with MatchSSID and MatchBSSID false, a zero
            // MinimumSignalStrength and BSSType any is decided by sLevel alone. The SSID test uses
            // String.Compare, which is case sensitive, and an RSSI exactly equal to the minimum
            // passes.
            return true;
        }

        /// <summary>
        /// Using the wireless info of each adapter find the access points that match the policy. This information
        /// is used to evaluate Wireless and FirstAvailableNetwork Environments. The adapters must be provided.
        /// </summary>
        /// <param name="disabledAdapterIDs">Adapters that have been disabled by quarantine actions</param>
        /// <param name="adapters">All of the currently output adapters</param>
        /// <param name="policy">The policy being evaluated</param>
        /// <param name="match">Any of the Locations that match this.</param>
        public static void CompareLocToWiFiEnv(List<string> disabledAdapterIDs,
            AdapterEnv[] adapters,
            NetworkEnvironmentPolicy policy,
            NetworkEnvMatch match)
        {
            // check for our failure conditions
            if (adapters == null || adapters.Length == 0 ||
                policy == null ||
                policy.accessPoints == null || policy.accessPoints.Count == 0 ||
                (policy.eAdapterType != adapterType.unknown && policy.eAdapterType != adapterType.wireless))
                return;

            // First determine these partial matches
            // examine the Access Point lists (assume BSSIDList and DALTALIXAccessPointList are unordered)
            System.Collections.ObjectModel.ReadOnlyCollection<BSSIDList> filteredAdapters = WiFiBSSIDList.UnfilteredList;
            // loop through policy
            foreach (AccessPointMatch apm in policy.accessPoints)
            {
                // loop through all adapters
                foreach (BSSIDList list in filteredAdapters)
                {
                    // has this adapter been disabled by quarantine actions
                    if (StringListHelper.InList(disabledAdapterIDs, list.AdapterId))
                        continue;

                    // now check whether this virtual adapter passes policy
                    AdapterEnv adapter = null;
                    if (adapters != null)
                    {
                        // The adapters array is only searched for the AdapterEnv whose id matches
                        // this BSSID list. The lists themselves come from
                        // WiFiBSSIDList.UnfilteredList, so an adapter missing from the array can
                        // still produce matches.
                        foreach (AdapterEnv env in adapters)
                        {
                            // Ids are compared case insensitively and null entries are skipped.
                            // When no entry matches, adapter stays null, the virtual adapter rule
                            // check is bypassed, and the list is still evaluated.
                            if (env != null && 0 == String.Compare(env.AdapterId, list.AdapterId, true))
                            {
                                adapter = (AdapterEnv)env;
                                break;
                            }
                        }
                    }

                    // When virtual adapter rules exist, the rule found for this adapter's type,
                    // description and permanent MAC decides whether it counts. Only adapters that
                    // the rule uses as wireless go on to matching.
                    if (adapter != null && DALTALIX.HDC.VirtualAdapterRuleList.HasRules())
                    {
                        DALTALIX.HDC.VirtualAdapter rule = DALTALIX.HDC.VirtualAdapterRuleList.FindRule(DALTALIX.HDC.vaPolicy.WiFi, adapter.eAdapterType,
                            adapter.AdapterDesc, adapter.PermanentMAC);
                        if (rule.UseAs != adapterType.wireless)
                            continue;
                    }

                    // the policy is either currently connected or not
                    if (apm.connected)
                    {
                        // lets look at the connection BSSIDInfo
                        BSSIDInfo info = list.Connection;
                        // A connected rule looks only at the adapter's current association, so an
                        // adapter with no connection adds nothing, whether or not the rule is
                        // negated.
                        if (info != null)
                        {
                            bool match1 = Match(apm, info);
                            // This is match1 XOR negate, so a negated rule succeeds when the
                            // connected access point fails Match. Example: a negated rule for one
                            // SSID matches an adapter connected to any other SSID.
                            if ((match1 && !apm.negate) ||
                                (!match1 && apm.negate))
                            {
                                // we have a match, create a family matcher
                                AccessPointMatch newFamily = new AccessPointMatch(apm);
                                // The adapter id is written onto the BSSIDInfo before it is
                                // stored, so the recorded match carries the adapter it was seen
                                // on.
                                info.AdapterId = list.AdapterId;
                                // Each success adds a fresh copy of the rule with this access
                                // point as its primary value. A rule satisfied on two adapters
                                // therefore yields two families.
                                newFamily.PrimaryMatchingValue.Add(new BSSIDMatch(apm.weight, info));
                                match.accessPointMatch.Add(newFamily);
                            }
                        }
                    }
                    else
                    {
                        // not connected
                        if (list.List != null)
                        {
                            // accumulate the accesspoints that match and those that don't
                            List<BSSIDInfo> matchIDsInfo = new List<BSSIDInfo>();
                            List<BSSIDInfo> notMatchIDsInfo = new List<BSSIDInfo>();
                            foreach (BSSIDInfo info in list.List)
                            {
                                bool match1 = Match(apm, info);
                                // Every scanned entry gets the adapter id, matched or not, because
                                // either group may become the recorded result.
                                info.AdapterId = list.AdapterId;
                                if (match1)
                                    matchIDsInfo.Add(info);
                                else
                                    notMatchIDsInfo.Add(info);
                            }
                            // check those that match for a policy match
                            if (matchIDsInfo.Count > 0)
                            {
                                // For a negated rule, any matching access point means nothing is
                                // recorded, and the else branch below is skipped.
                                if (!apm.negate)
                                {
                                    // we have a match, create a family matcher
                                    AccessPointMatch newFamily = null;
                                    foreach (BSSIDInfo ap in matchIDsInfo)
                                    {
                                        // The first matching access point becomes the family's
                                        // primary value and the rest are secondary, giving one
                                        // family per rule and adapter. Example: if three of five
                                        // scanned access points match, one family is added with
                                        // one primary and two secondary values.
                                        if (newFamily == null)
                                        {
                                            newFamily = new AccessPointMatch(apm);
                                            newFamily.PrimaryMatchingValue.Add(new BSSIDMatch(apm.weight, ap));
                                            match.accessPointMatch.Add(newFamily);
                                        }
                                        else
                                        {
                                            // we have a match to the family, but not the first
                                            newFamily.SecondaryMatchingValue.Add(new BSSIDMatch(apm.weight, ap));
                                        }
                                    }

                                }
                            }
                            // check those that don't match for a negate
                            else if (notMatchIDsInfo.Count > 0 && apm.negate)
                            {
                                // Reached only for a negated rule when no scanned access point
                                // matched. Every scanned access point is then recorded in a single
                                // family, with the first as primary, and an empty scan list
                                // records nothing.
                                AccessPointMatch newFamily = null;
                                foreach (BSSIDInfo ap in notMatchIDsInfo)
                                {
                                    if (newFamily == null)
                                    {
                                        newFamily = new AccessPointMatch(apm);
                                        newFamily.PrimaryMatchingValue.Add(new BSSIDMatch(apm.weight, ap));
                                        match.accessPointMatch.Add(newFamily);
                                    }
                                    else
                                    {
                                        // we have a match to the negated family, but not the first
                                        newFamily.SecondaryMatchingValue.Add(new BSSIDMatch(apm.weight, ap));
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
