/*
 * Checks passwords supplied to the client against the override and policy uninstall password
 * lists. It also keeps those lists, the per-tag password version strings and the per-key use
 * counts up to date. Lookups keep only entries whose tag appears in the caller's filter list. They
 * try plain stored passwords first, then generated keys validated through OverridePassword against
 * each stored password, and last an empty-password case gated by support flags. Generated-key
 * checks record uses through Service.Settings, so limited keys run out. The other members are
 * property pairs that take m_monitor, store only real changes and then call Changed with a
 * category name; some also request a ForeignKeys refresh after the lock is released.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO.Pipes;
using System.Security.Principal;
using DALTALIX.Auth;
using DALTALIX.Location;
using DALTALIX.Reporting;

namespace DALTALIX
{
    public sealed partial class GlobalSettings : ILogSource
    {
        /// <summary>
        /// See if the password is in the list
        /// </summary>
        /// <param name="bAuthOnly">do not modify key use count if true</param>
        /// <param name="pwd">The password</param>
        /// <param name="filterList">There must be at least one filter in the list</param> 
		public void InPwdList( bool bAuthOnly, int supportKeyFlags, string pwd, List<string> filterList, out bool found, out string filter, out DateTime expireTime )
        {
            // filterList must be non-empty. A null list throws here, before anything else runs.
            Service.Assert(filterList.Count > 0, this, "empty filterList in InPwdList");
            found = false;
			filter = string.Empty;
			// The outputs start as not found, no tag and a MaxValue expiry, so every path leaves
			// them defined.
			expireTime = DateTime.MaxValue;

            // The whole search runs under m_monitor, including generated-key checks that may
            // record a use.
            lock (m_monitor)
            {
                // first check the pwd list
                foreach (TaggedString str in m_pwdList)
                {
                    // Entries tagged E0ED3A34-… are never compared as plain passwords; only the
                    // empty-password stage below can report that tag. Every other entry must carry
                    // a tag named in filterList.
                    if (string.Compare(str.Tag, "E0ED3A34-4E5F-4CC7-ABED-7B7F52642032", true) != 0 && 
						  StringListHelper.InList(filterList, str.Tag))
                    {
                        // This is an exact, case-sensitive match. A plain stored password has no
                        // expiry, so expireTime stays at MaxValue.
                        if (string.Compare(str.Value, pwd, false) == 0)
                        {
							found = true;
							filter = str.Tag;
							expireTime = DateTime.MaxValue;
							Service.Log.Write( Log.LogSeverity.Info, this, "InPwdList: Compared to password tag {0}: result is true", str.Tag );
                            break;
                        }

						Service.Log.Write( Log.LogSeverity.Info, this, "InPwdList: Compared to password tag {0}: result is false", str.Tag );
					}
					else
					{
						Service.Log.Write( Log.LogSeverity.Info, this, "InPwdList: Didn't compare to password tag {0}", str.Tag );
                    }
                }

                // Reached only when no plain stored password matched.
                if (!found)
                {
                    // check the 11.0 generated password
                    if (StringListHelper.InList(filterList, "F831CAA6-4291-4AC8-A092-F4A37BC8A599"))
                    {
                        // ValidGeneratedKey only checks that pwd splits as a generated key. If it
                        // does, pwd is tried as a key against each filtered stored password, which
                        // serves as the key's policy password.
                        if (ValidGeneratedKey(pwd))
                        {
                            foreach (TaggedString str in m_pwdList)
                            {
                                if (string.Compare(str.Tag, "E0ED3A34-4E5F-4CC7-ABED-7B7F52642032", true) != 0 && 
								    StringListHelper.InList(filterList, str.Tag))
                                {
                                    // ZENName is tried first. UserName is tried only when it
                                    // differs from ZENName ignoring case, so the same check never
                                    // runs twice. A success with bAuthOnly false records one use
                                    // of the key. The reported filter is the F831CAA6-… tag, not
                                    // the matching entry's own tag.
                                    if (Check110GeneratedPassword(bAuthOnly, pwd, str.Value, ZENName, out expireTime))
                                    {
                                        filter = "F831CAA6-4291-4AC8-A092-F4A37BC8A599";
                                        found = true;
                                        break;
                                    }
                                    if (String.Compare(ZENName, UserName, true) != 0 &&
                                        Check110GeneratedPassword(bAuthOnly, pwd, str.Value, UserName, out expireTime))
                                    {
                                        filter = "F831CAA6-4291-4AC8-A092-F4A37BC8A599";
                                        found = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    // check the default generated password
					if( !found && StringListHelper.InList( filterList, "E0ED3A34-4E5F-4CC7-ABED-7B7F52642032" ) && 
					     ( Service.Settings.SupportFlags & supportKeyFlags ) != 0 && string.IsNullOrEmpty( pwd ) )
					{
						// Reached only when no earlier stage matched, filterList names E0ED3A34-…,
						// pwd is null or empty and SupportFlags shares a bit with supportKeyFlags.
						// For example, SupportFlags 0x6 with supportKeyFlags 0x2 passes, while 0x4
						// with 0x2 does not. The expiry comes from SupportPassword applied to
						// Settings.SupportKey.
						found = true;
						filter = "E0ED3A34-4E5F-4CC7-ABED-7B7F52642032";
						var defaultPassword = new SupportPassword( new KeyHelper() );
						expireTime = defaultPassword.ExpireTime( Service.Settings.SupportKey );
                    }
				}
            }
            // A failed generated-key check leaves expireTime at MinValue or at a computed time. A
            // miss is therefore reset to an empty filter and a MaxValue expiry here.
            if (!found)
            {
                filter = string.Empty;
				expireTime = DateTime.MaxValue;
            }
        }

        /// <summary>
        /// Drops all override passwords. Only if there were any, it bumps m_lastPwdVersion and
        /// writes the new number into every existing version entry. For example, with
        /// m_lastPwdVersion 4 and version entries for tags A and B, both read "5" afterwards. Tags
        /// without a version entry still get none.
        /// </summary>
        public void ClearPwdList()
        {
            lock (m_monitor)
            {
                if (m_pwdList.Count > 0)
                {
                    m_pwdList = new List<TaggedString>();
                    m_lastPwdVersion++;
                    foreach (TaggedString pwd in m_pwdVersionList)
                    {
                        pwd.Value = m_lastPwdVersion.ToString();
                    }

                    Changed("Password", true);
                }
            }
        }

        /// <summary>
        /// Removes every override password with this tag. If any existed, it bumps m_lastPwdVersion
        /// and records the new number as that tag's version only, leaving other tags' versions
        /// unchanged. Nothing changes and nothing is notified when the tag has no entries.
        /// </summary>
        public void ClearPwdList(string filter)
        {
            lock (m_monitor)
            {
                var pwdList = TaggedString.FindByTag(m_pwdList, filter);
                foreach (TaggedString ts in pwdList)
                {
                    m_pwdList.Remove(ts);
                }
                if (pwdList.Count > 0)
                {
                    m_lastPwdVersion++;
                    AddPasswordVersion(filter, m_lastPwdVersion.ToString());
                    Changed("Password", true);
                }
            }
        }

        /// <summary>
        /// Each filter takes the lock in its own ClearPwdList call, so the version number rises
        /// once for each filter that had entries. For example, two such filters starting from
        /// version 7 record versions 8 and 9.
        /// </summary>
        public void ClearPwdList(List<string> filterList)
        {
            foreach (string filter in filterList)
            {
                ClearPwdList(filter);
            }
        }

        /// <summary>
        /// Check to see if the passed in tag/version pair is in the pwdVersionList
        /// </summary>
        public bool InPasswordVersionList(string tag, string version)
        {
            // Only the first entry whose tag matches ignoring case is consulted, and its value
            // must equal version exactly, case included. A tag with no entry yields false.
            bool bRet = false;
            lock (m_monitor)
            {
                foreach (TaggedString pv in m_pwdVersionList)
                {
                    if (string.Compare(pv.Tag, tag, true) == 0)
                    {
                        if (string.Compare(pv.Value, version, false) == 0)
                        {
                            bRet = true;
                        }
                        break;
                    }
                }
            }
            return bRet;
        }

        /// <summary>
        /// Returns the version string of the first entry whose tag matches ignoring case, or an
        /// empty string when the tag has no entry.
        /// </summary>
        public string PasswordVersion(string tag)
        {
            lock (m_monitor)
            {
                foreach (TaggedString pv in m_pwdVersionList)
                {
                    if (string.Compare(pv.Tag, tag, true) == 0)
                    {
                        return pv.Value;
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// A null filterList returns every entry. Entries are returned as Clone() results rather
        /// than as the stored objects.
        /// </summary>
        public List<TaggedString> PasswordVersionList(List<string> filterList)
        {
            List<TaggedString> tsList = new List<TaggedString>();
            lock (m_monitor)
            {
                foreach (TaggedString str in m_pwdVersionList)
                {
                    if (filterList == null || StringListHelper.InList(filterList, str.Tag))
                    {
                        tsList.Add((TaggedString)str.Clone());
                    }
                }
            }
            return tsList;
        }

        /// <summary>
        /// The caller must hold m_monitor; ClearPwdList(string) calls this under the lock.
        /// Afterwards tag has exactly one entry. One is added if the tag is absent, and nothing
        /// happens if a single entry already holds value ignoring case. Otherwise every entry for
        /// the tag, duplicates included, is removed before a fresh one is added.
        /// </summary>
        private void AddPasswordVersion(string tag, string value)
        {
            var tsList = TaggedString.FindByTag(m_pwdVersionList, tag);
            if (tsList.Count == 0)
            {
                TaggedString ts = new TaggedString(tag, value);
                m_pwdVersionList.Add(ts);
                Changed("Password", true);
            }
            else if (tsList.Count == 1 && string.Compare(tsList[0].Value, value, true) == 0)
            {
                return;
            }
            else
            {
                foreach (TaggedString foundTS in tsList)
                {
                    m_pwdVersionList.Remove(foundTS);
                }

                TaggedString newTS = new TaggedString(tag, value);
                m_pwdVersionList.Add(newTS);
                Changed("Password", true);
            }
        }

        /// <summary>
        /// The password matches ignoring case, within the given type. Both an unknown key and a key
        /// with no stored item return 0. Check110GeneratedPassword treats 0 as not yet stored and
        /// adds a new item instead of incrementing.
        /// </summary>
        public int OverrideKeyUseCount(OverridePasswordType type, string password)
        {
            lock (m_monitor)
            {
                foreach (OverridePasswordItem item in m_overridePasswordList)
                {
                    if (item.OverrideType == type && String.Compare(item.Password, password, ignoreCase: true) == 0)
                    {
                        return item.UseCount;
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Only the first matching item is changed. An unknown key is ignored and raises no
        /// notification.
        /// </summary>
        public void IncrementOverrideKeyUseCount(OverridePasswordType type, string password)
        {
            lock (m_monitor)
            {
                foreach (OverridePasswordItem item in m_overridePasswordList)
                {
                    if (item.OverrideType == type && String.Compare(item.Password, password, ignoreCase: true) == 0)
                    {
                        item.UseCount++;
                        Changed("Password", true);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// New items start at a use count of 1 because they are added on a key's first successful
        /// use. There is no duplicate check; Check110GeneratedPassword calls this only when the
        /// stored count is 0.
        /// </summary>
        public void AddOverrideKey(OverridePasswordType type, string password)
        {
            var item = new OverridePasswordItem(type, password, 1);
            lock (m_monitor)
            {
                m_overridePasswordList.Add(item);
                Changed("Password", true);
            }
        }

        /// <summary>
        /// Each read consumes a number: the getter increments the counter and returns the new
        /// value, so two reads give two different numbers. For example, after
        /// ClearNewOperationNumber sets -1, the next read returns 0 and the one after returns 1.
        /// </summary>
        public int NextNewOperationNumber
        {
            get
            {
                lock (m_monitor)
                {
                    Changed("OperationNumber", true);
                    m_newOperationyNumber++;
                    return m_newOperationyNumber;
                }
            }
        }

        /// <summary>
        /// Reads the counter without advancing it; the private setter notifies only when the value
        /// actually changes.
        /// </summary>
        public int NewOperationNumber
        {
            get
            {
                lock (m_monitor)
                {
                    return m_newOperationyNumber;
                }
            }

            private set
            {
                lock (m_monitor)
                {
                    if (m_newOperationyNumber != value)
                    {
                        m_newOperationyNumber = value;
                        Changed("OperationNumber", true);
                    }
                }
            }
        }

        /// <summary>
        /// Sets the counter to -1 and notifies even if it already held -1.
        /// </summary>
        public void ClearNewOperationNumber()
        {
            lock (m_monitor)
            {
                m_newOperationyNumber = -1;
                Changed("OperationNumber", true);
            }
        }

        public int SessionManagement
        {
            get 
            {
                lock (m_monitor)
                {
                    return m_sessionManagement;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    if (m_sessionManagement != value)
                    {
                        m_sessionManagement = value;
                        Changed(XML_ATTR_SESSION_MANAGEMENT, true);
                    }
                }
            }
        }

        public int DistributionType
        {
            get 
            {
                lock (m_monitor) return m_distributionType;
            }
            set
            {
                lock (m_monitor)
                {
                    if (m_distributionType != value)
                    {
                        m_distributionType = value;
                        Changed(XML_ATTR_DISTRIBUTION_TYPE, true);
                    }
                }
            }
        }

        /// <summary>
        /// Indicates whether the passed CSD attribute is allowed
        /// </summary>
        public bool CSD(uint flag)
        {
            return (CSDFlags & flag) != 0;
        }

        /// <summary>
        /// The effective flags are the bits allowed locally or by policy, minus any bits denied
        /// locally. For example, policy 0x5, local allowed 0x2 and local denied 0x4 give 0x7 &amp;
        /// ~0x4 = 0x3. A local deny always wins over both allow sources.
        /// </summary>
        public uint CSDFlags
        {
            get
            {
                lock (m_monitor)
                {
                    return (m_localCSDAllowed | m_policyCSD) & ~m_localCSDDenied;
                }
            }
        }

        /// <summary>
        /// The policy, local-allow and local-deny setters all notify under the same "CSD" category,
        /// so the name alone does not say which part changed.
        /// </summary>
        public uint PolicyCSDAllowed
        {
            get
            {
                lock (m_monitor)
                {
                    return m_policyCSD;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    if (m_policyCSD != value)
                    {
                        m_policyCSD = value;
                        Changed("CSD", true);
                    }
                }
            }
        }

        public uint LocalCSDAllowed
        {
            get
            {
                lock (m_monitor)
                {
                    return m_localCSDAllowed;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    if (m_localCSDAllowed != value)
                    {
                        m_localCSDAllowed = value;
                        Changed("CSD", true);
                    }
                }
            }
        }

        public uint LocalCSDDenied
        {
            get
            {
                lock (m_monitor)
                {
                    return m_localCSDDenied;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    if (m_localCSDDenied != value)
                    {
                        m_localCSDDenied = value;
                        Changed("CSD", true);
                    }
                }
            }
        }

        public bool FirstRun
        {
            get
            {
                lock (m_monitor)
                {
                    return m_bFirstRun;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    // Setting true stamps FirstRunDate with the current local time. Setting false
                    // leaves the earlier stamp in place, so FirstRunDate can still hold a time
                    // after FirstRun turns false.
                    if (m_bFirstRun != value)
                    {
                        m_bFirstRun = value;
                        if (value)
                        {
                            m_FirstRunDate = DateTime.Now;
                        }
                        Changed(XML_ATTR_FIRST_RUN, true);
                    }
                }
            }
        }

        public DateTime FirstRunDate
        {
            get
            {
                lock (m_monitor)
                {
                    return m_FirstRunDate;
                }
            }
        }

        public string ISAT
        {
            get
            {
                lock (m_monitor)
                {
                    return m_isat;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    if (m_isat != value)
                    {
                        m_isat = value;
                        Changed("ISAT", true);
                    }
                }
            }
        }

        /// <summary>
        /// Holds the time that IsAdminUninstall compares with the current time; only a different
        /// value triggers the "UninstallPassword" notification.
        /// </summary>
        public DateTime AdminUninstall
        {
            get 
            {
                return m_adminUninstall; 
            }
            set 
            {
                if (m_adminUninstall != value)
                {
                    Changed("UninstallPassword", true);
                    m_adminUninstall = value;
                }
            }
        }

        /// <summary>
        /// True while Helper.DateCompare(AdminUninstall, DateTime.Now) is zero or more. While this
        /// holds, HasUninstallPassword returns false whatever the policy list contains.
        /// </summary>
        public bool IsAdminUninstall
        {
            get 
            {
                if (Helper.DateCompare(AdminUninstall, DateTime.Now) >= 0)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Looks only at the policy uninstall list, not at override passwords. Any entry whose tag
        /// is in filterList counts, whatever its value.
        /// </summary>
        public bool HasUninstallPassword(List<string> filterList)
        { 
            if (IsAdminUninstall)
            {
                return false;
            }

            lock (m_monitor)
            {
                foreach (TaggedString ts in m_policyUninstallPwdList)
                {
                    if (StringListHelper.InList(filterList, ts.Tag))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Policy entries come first, followed by override entries when includeOverride is true. A
        /// null filterList takes every entry, and a password present in both lists appears twice.
        /// All entries are clones.
        /// </summary>
        public List<TaggedString> UninstallPwdList(List<string> filterList, bool includeOverride)
        {
            List<TaggedString> tsList = new List<TaggedString>();
            lock (m_monitor)
            {
                foreach (TaggedString str in m_policyUninstallPwdList)
                {
                    if (filterList == null || StringListHelper.InList(filterList, str.Tag))
                    {
                        tsList.Add((TaggedString)str.Clone());
                    }
                }
                if (includeOverride)
                {
                    foreach (TaggedString str in m_pwdList)
                    {
                        if (filterList == null || StringListHelper.InList(filterList, str.Tag))
                        {
                            tsList.Add((TaggedString)str.Clone());
                        }
                    }
                }
            }
            return tsList;
        }

        /// <summary>
        /// Returns the tag of the first entry whose value equals password under string.Compare's
        /// default case-sensitive, culture-sensitive rules. Policy entries are searched before
        /// override entries, so a password held in both reports the policy tag. Unlike InPwdList,
        /// entries tagged E0ED3A34-… are not skipped. Returns an empty string when nothing matches.
        /// </summary>
        public string UninstallPwdFilterMatch(List<string> filterList, bool includeOverride, string password)
        {
            lock (m_monitor)
            {
                foreach (TaggedString str in m_policyUninstallPwdList)
                {
                    if (filterList == null || StringListHelper.InList(filterList, str.Tag))
                    {
                        if (string.Compare(str.Value, password) == 0)
                        {
                            return str.Tag;
                        }
                    }
                }
                if (includeOverride)
                {
                    foreach (TaggedString str in m_pwdList)
                    {
                        if (filterList == null || StringListHelper.InList(filterList, str.Tag))
                        {
                            if (string.Compare(str.Value, password) == 0)
                            {
                                return str.Tag;
                            }
                        }
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// An entry already present with the same tag and value is skipped. Otherwise the given
        /// object itself is stored, so later changes the caller makes to it show up in the list.
        /// </summary>
        public void AddPolicyUninstallPassword(TaggedString pwd)
        {
            lock (m_monitor)
            {
                if (!TaggedString.InList(m_policyUninstallPwdList, pwd.Tag, pwd.Value, false))
                {
                    m_policyUninstallPwdList.Add(pwd);
                    Changed("UninstallPassword", true);
                }
            }
        }

        /// <summary>
        /// Treats key as a generated key only if OverridePassword.SplitKey accepts it without
        /// throwing; the split results are discarded. Any exception from SplitKey, of whatever
        /// kind, yields false.
        /// </summary>
        private bool ValidGeneratedKey(string key)
        {
            bool retVal = true;
            var ks = new OverridePassword(new KeyHelper());
            try
            {
                string pwd;
                List<string> users;
                ks.SplitKey(key, out pwd, out users);
            }
            catch (Exception e)
            {
                e.ToString();
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Validates key against policyPassword for this machine and userName. It then rejects the
        /// key if its expiry has passed, its use limit is reached or it lacks the
        /// disengageWhNotInAC flag. expiretime starts at MinValue and keeps whatever was computed
        /// when a later check fails.
        /// </summary>
        private bool Check110GeneratedPassword(bool bAuthOnly, string key, string policyPassword, string userName, out DateTime expiretime)
        {
            var ks = new OverridePassword(new KeyHelper());
            expiretime = DateTime.MinValue;

            // Only whether the policy password is empty is logged, never its value.
            Service.Log.Write(Log.LogSeverity.Verbose, this, eSensitivity.Private, "Checking 11.0 Generated Password: Password: {0}", string.IsNullOrEmpty(policyPassword) ? "<empty>" : "<set>");
            Service.Log.Write(Log.LogSeverity.Verbose, this, "Checking 11.0 Generated Password: userName: {0}, machine: {1}", userName, Machine.Name);

            if( ks.ValidateKey( 3, key, policyPassword, null, null, Machine.Name, userName ) )
            {
                // A nonzero OverrideMinutes makes the key valid for that many minutes from this
                // check; for example, 30 at 10:00 gives 10:30. Zero uses the key's own ExpireTime
                // instead.
                int minutes = ks.OverrideMinutes(key);
                if (minutes == 0)
                {
                    expiretime = ks.ExpireTime(key);
                }
                else
                {
                    // need to compute expire time ourselves
                    expiretime = DateTime.Now.AddMinutes(minutes);
                }

                if (Helper.DateCompare(expiretime, DateTime.Now) < 0)
                {
                    Service.Log.Write(Log.LogSeverity.Verbose, this, "11.0 Generated Password: Failed, time expired: {0}", expiretime.ToLocalTime());
                    return false;
                }

                // Use counts are looked up by the full key string, ignoring case. A maximum of 0
                // means no limit is enforced. Otherwise, a maximum of 3 with 3 recorded uses
                // fails, while 2 recorded uses passes.
                int uses = Service.Settings.OverrideKeyUseCount(OverridePasswordType.version110, key);
                int maxUsesKeyConfig = ks.UseCount(key);
                if (maxUsesKeyConfig != 0 && uses >= maxUsesKeyConfig)
                {
                    Service.Log.Write(Log.LogSeverity.Verbose, this, "11.0 Generated Password: Maximum use count exceeded, {0} - {1}", uses, maxUsesKeyConfig);
                    return false;
                }

                // The key must carry the disengageWhNotInAC bit; other flags alone do not pass.
                int flags = ks.Flags(key);
                if ((flags & (int)OverridePassword.Features.disengageWhNotInAC) == 0)
                {
                    Service.Log.Write(Log.LogSeverity.Verbose, this, "11.0 Generated Password: Failed, flag do not include full override: 0x{0:x}", flags);
                    return false;
                }

				// A use is recorded only after every check passes and only when bAuthOnly is
				// false. The first use adds an item with count 1, and later uses increment it.
				// InUninstallPwdList always passes true, so uninstall checks never consume uses.
				if( !bAuthOnly )
				{
					if( uses == 0 )
					{
						Service.Settings.AddOverrideKey( OverridePasswordType.version110, key );
					}
					else
					{
						Service.Settings.IncrementOverrideKeyUseCount( OverridePasswordType.version110, key );
					}
				}

                Service.Log.Write(Log.LogSeverity.Verbose, this, "11.0 Generated Password: Succeeded until {0}", expiretime);
                return true;
            }
            else
            {
                Service.Log.Write(Log.LogSeverity.Verbose, this, "11.0 Generated Password: key failed to validate");
            }
            return false;
        }

   
        /// <summary>
        /// Runs the same three stages as InPwdList, but against the policy uninstall list.
        /// Generated keys are checked without recording a use, no expiry is reported, and the
        /// empty-password stage is gated by the Uninstall support flag rather than a
        /// caller-supplied mask.
        /// </summary>
        public void InUninstallPwdList(string pwd, List<string> filterList, out bool found, out string filter)
        {
            Service.Assert(filterList.Count > 0, this, "empty filterList in InUninstallPwdList");
            found = false;
            filter = string.Empty;
            lock (m_monitor)
            {
                // first check the pwd list
                foreach (TaggedString str in m_policyUninstallPwdList)
                {
                    if (string.Compare(str.Tag, "E0ED3A34-4E5F-4CC7-ABED-7B7F52642032", true) != 0 && 
					   StringListHelper.InList(filterList, str.Tag) &&
                       string.Compare(str.Value, pwd, false) == 0)
                    {
                        found = true;
                        filter = str.Tag;
                        break;
                    }
                }

                if (!found)
                {
                    // check the 11.0 generated password
                    if (StringListHelper.InList(filterList, "F831CAA6-4291-4AC8-A092-F4A37BC8A599"))
                    {
                        if (ValidGeneratedKey(pwd))
                        {
                            foreach (TaggedString str in m_policyUninstallPwdList)
                            {
                                if (string.Compare(str.Tag, "E0ED3A34-4E5F-4CC7-ABED-7B7F52642032", true) != 0 &&
                                    StringListHelper.InList(filterList, str.Tag))
                                {
                                    DateTime expireTime;
                                    // Each filtered stored password is tried with ZENName, then
                                    // with UserName when it differs ignoring case. The computed
                                    // expiry is discarded.
                                    if (Check110GeneratedPassword(true, pwd, str.Value, ZENName, out expireTime))
                                    {
                                        filter = "F831CAA6-4291-4AC8-A092-F4A37BC8A599";
                                        found = true;
                                        break;
                                    }
                                    if (String.Compare(ZENName, UserName, true) != 0 && 
                                        Check110GeneratedPassword(true, pwd, str.Value, UserName, out expireTime))
                                    {
                                        filter = "F831CAA6-4291-4AC8-A092-F4A37BC8A599";
                                        found = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    // check the default generated password
					if(    !found && 
					        StringListHelper.InList( filterList, "E0ED3A34-4E5F-4CC7-ABED-7B7F52642032" ) && 
					      ( Service.Settings.SupportFlags & (int)SupportPassword.Features.Uninstall ) != 0 && 
					        string.IsNullOrEmpty( pwd ) )
					{
						found = true;
						filter = "E0ED3A34-4E5F-4CC7-ABED-7B7F52642032";
					}
                }
			}
            if (!found)
            {
                filter = string.Empty;
            }
        }

        /// <summary>
        /// Replaces the list only when it has entries, so clearing an already empty list raises no
        /// notification.
        /// </summary>
        public void ClearPolicyUninstallPwdList()
        {
            lock (m_monitor)
            {
                if (m_policyUninstallPwdList.Count > 0)
                {
                    m_policyUninstallPwdList = new List<TaggedString>();
                    Changed("UninstallPassword", true);
                }
            }
        }

        public void ClearPolicyUninstallPwdList(List<string> filterList)
        {
            lock (m_monitor)
            {
                // Matches for every tag are collected first and removed afterwards, so the list is
                // never changed while FindByTag searches it. A tag listed twice collects the same
                // entries twice; the second Remove simply returns false.
                var pwdList = new List<TaggedString>();
                foreach (string tag in filterList)
                {
                    var foundList = TaggedString.FindByTag(m_policyUninstallPwdList, tag);
                    pwdList.AddRange(foundList);
                }
                foreach (TaggedString ts in pwdList)
                {
                    m_policyUninstallPwdList.Remove(ts);
                }
                if (pwdList.Count > 0)
                {
                    Changed("UninstallPassword", true);
                }
            }
        }

        /// <summary>
        /// Indicates whether the passed policy handler is installed on the client.
        /// </summary>
        public bool PolicyHandlerInstalled(string tag)
        {
            // Matches the tag ignoring case.
            lock (m_monitor)
            {
                foreach (string ins in m_policyHandlerList)
                {
                    if (string.Compare(ins, tag, true) == 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public void AddPolicyHandler(string tag)
        {
            lock (m_monitor)
            {
                // Duplicates are judged by StringListHelper.InList, and the tag is stored exactly
                // as given.
                if (StringListHelper.InList(m_policyHandlerList, tag))
                    return;

                m_policyHandlerList.Add(tag);
                Changed("PolicyHandler", true);
            }
        }

        public void RemovePolicyHandler(string tag)
        {
            lock (m_monitor)
            {
                // Removes the first handler equal to tag ignoring case. The break right after
                // Remove ends the foreach before the changed list is enumerated again, which a
                // List<T> enumerator would reject with an exception.
                foreach (string ins in m_policyHandlerList)
                {
                    if (string.Compare(tag, ins, true) == 0)
                    {
                        m_policyHandlerList.Remove(ins);
                        Changed("PolicyHandler", true);
                        break;
                    }
                }
            }
        }
        
        public LocationInfo SecurityLocation
        {
            get
            {
                lock (m_monitor)
                {
                    return m_securityLocation;
                }
            }
			set
			{
                // LocationInfo.Match decides whether the location changed. The flag carries that
                // result out of the lock, so ForeignKeys.RequestFKRefresh is called only after
                // m_monitor is released.
                bool foreignKeysMayBeAffected = false;
				lock (m_monitor)
				{
				    if (!m_securityLocation.Match(value))
				    {
                        foreignKeysMayBeAffected = true;
                        m_securityLocation = value;
                        Changed(XML_SECURITY_LOCATION, false);
                    }
                }
                // If the value we just calculated was different to the previous value then
                // refresh our foreign-keys table
                if (foreignKeysMayBeAffected)
                {
                    ForeignKeys.RequestFKRefresh();
                }
			}
        }

        /// <summary>
        /// Uses the same Match-based change test as SecurityLocation, but requests no foreign-key
        /// refresh; ConfigLocation below works the same way.
        /// </summary>
        public LocationInfo AssignedLocation
        {
            get
            {
                lock (m_monitor)
                {
                    return m_assignedLocation;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    if (!m_assignedLocation.Match(value))
                    {
                        m_assignedLocation = value;
                        Changed(XML_ASSIGNED_LOCATION, false);
                    }
                }
            }
        }

        public LocationInfo ConfigLocation
        {
            get
            {
                lock (m_monitor)
                {
                    return m_configLocation;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    if (!m_configLocation.Match(value))
                    {
                        m_configLocation = value;
                        Changed(XML_CONFIG_LOCATION, false);
                    }
                }
            }
        }

        /// <summary>
        /// The network adapter definitions
        /// </summary>
        public List<NetworkEnv.NetworkAdapterDefinitionSettingsNIC> NetworkAdapterDefinitions
        {
            // The getter returns the stored list itself, not a copy, so the lock covers only the
            // read of the reference.
            get { lock (m_monitor) { return m_networkAdapterDefinitions; } }
            // A null value is stored as an empty list, so the getter returns a list after any set.
            // Every set notifies, even when the new list equals the old one.
            set { lock (m_monitor) { m_networkAdapterDefinitions = value ?? new List<NetworkEnv.NetworkAdapterDefinitionSettingsNIC>(); Changed(NETWORK_ADAPTER_DEFINITIONS_CHANGE, false); } }
        }

        public int UserProcessPID
        {
            get 
            { 
                lock (m_monitor) 
                { 
                    return m_userPID; 
                }
            }
            set
            {
                lock (m_monitor)
                {
                    if (m_userPID != value)
                    {
                        m_userPID = value;
                        // PID, session ID, SID, name and domain all notify under the shared "User"
                        // category.
                        Changed("User", false);
                    }
                }
            }
        }

        public int UserSessionID
        {
            get
            {
                lock (m_monitor)
                {
                    return m_userSessionID;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    if (m_userSessionID != value)
                    {
                        m_userSessionID = value;
                        Changed("User", false);
                    }
                }
            }
        }

        public string UserSID
        {
            get
            {
                lock (m_monitor)
                {
                    return m_userSID;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    // string.Compare treats two nulls as equal, so setting null over null raises
                    // no notification.
                    if (string.Compare(m_userSID, value) != 0)
                    {
                        m_userSID = value;
                        Changed("User", false);
                    }
                }
            }
        }

        public string UserName
        {
            get 
            { 
                lock (m_monitor) 
                { 
                    return m_userName; 
                } 
            }
            set
            {
                // A changed UserName also requests a foreign-key refresh once m_monitor is
                // released. UserDomain does the same, while UserSID, UserProcessPID and
                // UserSessionID do not.
                bool parameterChanged = false;
                lock (m_monitor)
                {
                    if (string.Compare(m_userName, value) != 0)
                    {
                        parameterChanged = true;
                        m_userName = value;
                        Changed("User", false);
                    }
                }
                if (parameterChanged)
                {
                    ForeignKeys.RequestFKRefresh();
                }
            }
        }

        public string UserDomain
        {
            get
            {
                lock (m_monitor)
                {
                    return m_userDomain;
                }
            }
            set
            {
                bool parameterChanged = false;
                lock (m_monitor)
                {
                    if (string.Compare(m_userDomain, value) != 0)
                    {
                        parameterChanged = true;
                        m_userDomain = value;
                        Changed("User", false);
                    }
                }
                if (parameterChanged)
                {
                    ForeignKeys.RequestFKRefresh();
                }
            }
        }

        public bool NDAPAvailable
        {
            get 
            {
                lock (m_monitor)
                {
                    return m_NDAPLibraryAvailable;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    if (m_NDAPLibraryAvailable != value)
                    {
                        m_NDAPLibraryAvailable = value;
                        // NDAPAvailable and UserNDAPName share the "NDAP" category.
                        Changed("NDAP", false);
                    }
                }
            }
        }

        public string UserNDAPName
        {
            get
            {
                lock (m_monitor)
                {
                    return m_userNDAPName;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    if (string.Compare(m_userNDAPName, value) != 0)
                    {
                        m_userNDAPName = value;
                        Changed("NDAP", false);
                    }
                }
            }
        }

        public string UserLDAPName
        {
            get
            {
                lock (m_monitor)
                {
                    return m_userLDAPName;
                }
            }
            set
            {
                lock (m_monitor)
                {
                    // Compared case-sensitively, so a name differing only in case counts as a
                    // change and notifies under "LDAP".
                    if (string.Compare(m_userLDAPName, value) != 0)
                    {
                        m_userLDAPName = value;
                        Changed("LDAP", false);
                    }
                }
            }
        }

        public string ZoneKMK
        {
            get 
            {   
                lock (m_monitor) 
                { 
                    return m_zoneKMK; 
                } 
            }
            set
            {
                lock (m_monitor)
                {
                    // Compared case-sensitively; any change is stored and notified under the
                    // "Zone" category.
                    if (string.Compare(m_zoneKMK, value) != 0)
                    {
                        m_zoneKMK = value;
                        Changed("Zone", true);
                    }
                }
            }
        }
    }
}
