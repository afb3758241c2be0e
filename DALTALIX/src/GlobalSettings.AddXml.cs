/*
 * Serializes the agent's shared global state as child elements of a node supplied by the caller.
 * AddXml holds the m_monitor lock for the whole write and emits sections in a fixed order. The
 * order runs from version and general data, logs, overrides, locations, policies and identity,
 * through diagnostics, passwords, adapters and operations, to the feature lists. AddFeatureList
 * and FeatureRecordInfo.AddXml write the feature lists. Many sections and attributes appear only
 * when their value differs from a default (empty string, DateTime.MinValue, NOT_SET, zero,
 * Progress.None, empty list), so a missing node means the default. The bFullDoc flag decides
 * whether the ISAT and ZoneKMK values are included.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using DALTALIX.Abstract;
using DALTALIX.Caching;

namespace DALTALIX
{
    public sealed partial class GlobalSettings : ILogSource
    {
        /// <summary>
        /// Always creates the element named elemName, even for an empty list, so readers can tell
        /// an empty list from a missing one; the list must be non-null. For example, two features
        /// with a set modTime and syncTime of DateTime.MinValue give one element with DateModified,
        /// no Sync, and two Feature children.
        /// </summary>
        void AddFeatureList(XmlNode parent, String elemName, List<DALTALIXFeature> list, DateTime modTime, DateTime syncTime)
        {
            XmlNode list_node = XmlHelper.AddElement(elemName, null, parent);
            // DateTime.MinValue is the unset marker, so unknown times leave no attribute instead
            // of writing a minimum date.
            if (modTime != DateTime.MinValue)
                XmlHelper.AddAttributeAsDate("DateModified", modTime, list_node, false);
            if (syncTime != DateTime.MinValue)
                XmlHelper.AddAttributeAsDate("Sync", syncTime, list_node, false);

            // Each feature's enum value is cast to int and written as the Type attribute through
            // the Helper.FeatureList tag table; list order is kept.
            foreach (DALTALIXFeature feature in list)
            {
                XmlNode xmlNode = XmlHelper.AddElement("Feature", null, list_node);
                XmlHelper.AddAttributeAsTag(Helper.FeatureList, "Type", (int)feature, xmlNode);
            }

        }

        #region AddXml
        /// <summary>
        /// Appends every section as a direct child of parentNode; with bFullDoc false, the ISAT and
        /// Kmk attributes are left out, and everything else is written the same way.
        /// </summary>
        public void AddXml(XmlNode parentNode, bool bFullDoc)
        {
            // Held until the last feature list is written, so a second caller on the same object
            // waits rather than interleaving its output.
            lock (m_monitor)
            {
                XmlNode xmlNode = XmlHelper.AddElement(XML_VERSION, null, parentNode);

                XmlHelper.AddAttributeAsLong("Value", 5L, xmlNode);

                XmlHelper.AddAttributeAsDate(XML_ATTR_CREATION_DATE, CreationDate, xmlNode, false);
                XmlHelper.AddAttributeAsDate(XML_ATTR_VERSION_DATE, VersionDate, xmlNode, false);
                // xmlNode is reused for each new section; every AddElement returns a fresh child
                // of parentNode, so attributes go to the most recently created element.
                xmlNode = XmlHelper.AddElement(XML_GENERAL, null, parentNode);
                XmlHelper.AddAttributeAsInt(XML_ATTR_SESSION_MANAGEMENT, SessionManagement, xmlNode);
                XmlHelper.AddAttributeAsInt(XML_ATTR_DISTRIBUTION_TYPE, DistributionType, xmlNode);
                XmlHelper.AddAttributeAsUInt(XML_ATTR_POLICY_CSD_ALLOWED, PolicyCSDAllowed, xmlNode);
                XmlHelper.AddAttributeAsUInt(XML_ATTR_LOCAL_CSD_ALLOWED, LocalCSDAllowed, xmlNode);
                XmlHelper.AddAttributeAsUInt(XML_ATTR_LOCAL_CSD_DENIED, LocalCSDDenied, xmlNode);

                XmlHelper.AddAttributeAsBool(XML_ATTR_POLICY_WSC_REGISTER, PolicyWSCRegistration, xmlNode);
                // The int is written as a tag taken from the static EnabledTagList table, not as a
                // number.
                XmlHelper.AddAttributeAsTag(EnabledTagList, XML_ATTR_LOCAL_WSC_REGISTER, LocalWSCRegistration, xmlNode);

                XmlHelper.AddAttribute<string>(XML_ATTR_CLIENT_VERSION, ClientVersion, xmlNode);
                // Each of these flags is added only when true, keeping false values out of the
                // document.
                if (Obfuscated)
                    XmlHelper.AddAttributeAsBool(XML_ATTR_OBFUSCATED, Obfuscated, xmlNode);
                if (Release)
                    XmlHelper.AddAttributeAsBool(XML_ATTR_RELEASE, Release, xmlNode);
                if (Debug)
                    XmlHelper.AddAttributeAsBool(XML_ATTR_DEBUG, Debug, xmlNode);
                if (ShowNotifyIcon)
                    XmlHelper.AddAttributeAsBool(XML_ATTR_SHOW_NOTIFY_ICON, ShowNotifyIcon, xmlNode);
                
                XmlHelper.AddAttributeAsBool(XML_ATTR_FIRST_RUN, FirstRun, xmlNode);
                XmlHelper.AddAttributeAsDate(XML_ATTR_FIRST_RUN_DATE, FirstRunDate, xmlNode, false);
                XmlHelper.AddAttributeAsBool(XML_ATTR_REBOOT_READY, RebootReady, xmlNode);

                // Both conditions must hold; a full document with an empty ISAT still gets no
                // attribute.
                if (bFullDoc && !String.IsNullOrEmpty(ISAT))
                    XmlHelper.AddAttribute("ISAT", ISAT, xmlNode);

                if (AdminUninstall != DateTime.MinValue)
                    XmlHelper.AddAttributeAsDate(XML_ATTR_ADMIN_UNINSTALL, AdminUninstall, xmlNode, false);

                // Written on every call, including when its value is zero.
                XmlHelper.AddAttributeAsInt(XML_ATTR_NEW_OPERATION_NUMBER, this.NewOperationNumber, xmlNode);

                XmlHelper.AddAttribute(XML_ATTR_BOOT_ID, BootId, xmlNode);
                XmlHelper.AddAttributeAsDate(XML_ATTR_BOOT_TIME, this.BootTime, xmlNode, false);

                XmlHelper.AddAttribute(XML_ATTR_LOAD_ID, LoadId, xmlNode);
                XmlHelper.AddAttributeAsDate(XML_ATTR_LOAD_TIME, this.LoadTime, xmlNode, false);

                XmlHelper.AddAttributeAsInt(XML_ATTR_TRANSITION_COUNT, TransitionCount, xmlNode);

                // The reason is written only when a validation time exists, so a reason set
                // without a time is never written.
                if (LastStoreValidation != DateTime.MinValue)
                {
                    XmlHelper.AddAttributeAsDate(XML_ATTR_STORE_VALIDATION, LastStoreValidation, xmlNode, false);
                    XmlHelper.AddAttribute(XML_ATTR_STORE_VALIDATION_REASON, LastStoreValidationReason, xmlNode);
                }

                // Created unconditionally; each log path below is added only when non-empty.
                xmlNode = XmlHelper.AddElement("Logs", null, parentNode);
                if (!String.IsNullOrEmpty(EngineLogFile))
                    XmlHelper.AddAttribute("Engine", EngineLogFile, xmlNode);
                if (!String.IsNullOrEmpty(UserLogFile))
                    XmlHelper.AddAttribute("User", UserLogFile, xmlNode);
                if (!String.IsNullOrEmpty(ZIDLogFile))
                    XmlHelper.AddAttribute("ZID", ZIDLogFile, xmlNode);

                // Skipping the element for an empty list means a missing PolicyHandlers element
                // stands for no handlers.
                if (m_policyHandlerList.Count > 0)
                {
                    xmlNode = XmlHelper.AddElement("PolicyHandlers", null, parentNode);
                    foreach (String entry in m_policyHandlerList)
                    {
                        // Each handler is an Element node with empty text, and the handler string
                        // is stored in its Tag attribute.
                        XmlNode node = XmlHelper.AddElement("Element", String.Empty, xmlNode);
                        XmlHelper.AddAttribute("Tag", entry, node);
                    }
                }

                if (m_overrides.Count > 0) 
                {
                    xmlNode = XmlHelper.AddElement("OverrideList", null, parentNode);
                    // Every override writes both times, even when either one is DateTime.MinValue.
                    foreach (OverrideItem item in m_overrides)
                    {
                        XmlNode subNode = XmlHelper.AddElement("Element", String.Empty, xmlNode);
                        XmlHelper.AddAttribute("Tag", item.tag, subNode);
                        XmlHelper.AddAttributeAsDate(XML_ATTR_START_TIME, item.startTime, subNode, false);
                        XmlHelper.AddAttributeAsDate("EndTime", item.endTime, subNode, false);
                    }
                }

                // Each location writes its own element under parentNode; a null location throws
                // here while the lock is still held, and is released by the lock statement.
                SecurityLocation.ToXml(XML_SECURITY_LOCATION, parentNode, false);
                AssignedLocation.ToXml(XML_ASSIGNED_LOCATION, parentNode, false);
                ConfigLocation.ToXml(XML_CONFIG_LOCATION, parentNode, false);

                // PolicyList() and PolicyTagList() are evaluated inside the lock, so they run
                // while other lockers of m_monitor wait.
                PolicyName.AddPolicyListXml(parentNode, "PolicyList", PolicyList());
                TaggedVersion.AddListToXml(parentNode, "PolicyTagList", PolicyTagList());

                if (!String.IsNullOrEmpty(UserSID))
                {
                    xmlNode = XmlHelper.AddElement(XML_USER_INFO, null, parentNode);
                    XmlHelper.AddAttribute(XML_ATTR_SID, UserSID, xmlNode);
                    if (!String.IsNullOrEmpty(UserName))
                        XmlHelper.AddAttribute(XML_ATTR_NAME, UserName, xmlNode);
                    if (!String.IsNullOrEmpty(UserDomain))
                        XmlHelper.AddAttribute(XML_ATTR_DOMAIN, UserDomain, xmlNode);
                    if (NDAPAvailable)
                        XmlHelper.AddAttributeAsBool(XML_ATTR_NDAP_LIB_AVAILABLE, NDAPAvailable, xmlNode);
                    if (!String.IsNullOrEmpty(UserNDAPName))
                        XmlHelper.AddAttribute(XML_ATTR_NDAP_NAME, UserNDAPName, xmlNode);
                    if (!String.IsNullOrEmpty(UserLDAPName))
                        XmlHelper.AddAttribute(XML_ATTR_LDAP_NAME, UserLDAPName, xmlNode);
                }

                // ZoneInfo is always written, unlike UserInfo; ZoneID and DeviceID are added only
                // when non-empty.
                xmlNode = XmlHelper.AddElement(XML_ZONE_INFO, null, parentNode);
                if (!String.IsNullOrEmpty(ZoneId))
                    XmlHelper.AddAttribute("ZoneID", ZoneId, xmlNode);
                if (!String.IsNullOrEmpty(DeviceId))
                    XmlHelper.AddAttribute("DeviceID", DeviceId, xmlNode);

                // Only full documents carry the Kmk attribute, so a document written with bFullDoc
                // false lacks it even when ZoneKMK is set.
                if (bFullDoc && !String.IsNullOrEmpty(ZoneKMK))
                    XmlHelper.AddAttribute("Kmk", ZoneKMK, xmlNode);

                // ComputerInfo is always present; each of its three attributes is skipped when
                // empty.
                xmlNode = XmlHelper.AddElement(XML_COMPUTER_INFO, null, parentNode);
                if (!String.IsNullOrEmpty(ComputerName))
                    XmlHelper.AddAttribute(XML_ATTR_NAME, ComputerName, xmlNode);
                if (!String.IsNullOrEmpty(ComputerLocalSID))
                    XmlHelper.AddAttribute(XML_ATTR_LOCAL_SID, ComputerLocalSID, xmlNode);
                if (!String.IsNullOrEmpty(ComputerDomain))
                    XmlHelper.AddAttribute(XML_ATTR_DOMAIN, ComputerDomain, xmlNode);

                if (!String.IsNullOrEmpty(ZENID))
                {
                    xmlNode = XmlHelper.AddElement(XML_ZEN_INFO, null, parentNode);
                    XmlHelper.AddAttribute("ID", ZENID, xmlNode);
                    if (!String.IsNullOrEmpty(ZENName))
                        XmlHelper.AddAttribute(XML_ATTR_NAME, ZENName, xmlNode);
                    if (ZENAdmin)
                        XmlHelper.AddAttributeAsBool(XML_ATTR_ZEN_ADMIN, ZENAdmin, xmlNode);
                    // NOT_SET is the marker for a missing terminal id, so any other value,
                    // including zero, is written.
                    if (ZENTerminalID != NOT_SET)
                        XmlHelper.AddAttributeAsInt(XML_ATTR_TERMINAL_ID, ZENTerminalID, xmlNode);
                }

                if (DiagnosticsProgress != DALTALIX.Diagnostics.Progress.None)
                {
                    xmlNode = XmlHelper.AddElement(XML_DIAGNOSTICS, null, parentNode);
                    XmlHelper.AddAttributeAsInt("State", (int)DiagnosticsProgress, xmlNode);
                    XmlHelper.AddAttributeAsInt(XML_ATTR_COUNT, DiagnosticsCount, xmlNode);
                    XmlHelper.AddAttributeAsInt(XML_ATTR_MAX_COUNT, DiagnosticsMaxCount, xmlNode);
                }
                if (TestProgress != DALTALIX.Diagnostics.Progress.None)
                {
                    xmlNode = XmlHelper.AddElement("Testing", null, parentNode);
                    XmlHelper.AddAttributeAsInt("State", (int)TestProgress, xmlNode);
                    XmlHelper.AddAttributeAsInt(XML_ATTR_COUNT, TestCount, xmlNode);
                    XmlHelper.AddAttributeAsInt(XML_ATTR_MAX_COUNT, TestMaxCount, xmlNode);
                }

                // The Support element exists only with a key; flags alone are not enough to
                // produce it.
                if (!String.IsNullOrEmpty(SupportKey))
                {
                    xmlNode = XmlHelper.AddElement(XML_SUPPORT, null, parentNode);
                    XmlHelper.AddAttributeAsInt(XML_ATTR_FLAGS, SupportFlags, xmlNode);
                    XmlHelper.AddAttribute(XML_ATTR_KEY, SupportKey, xmlNode);
                }

                if (WindowsFirewallState != 0)
                {
                    xmlNode = XmlHelper.AddElement(XML_WINDOWS_FIREWALL, null, parentNode);
                    XmlHelper.AddAttributeAsInt("State", WindowsFirewallState, xmlNode);
                }

                // The password list and the password version list are both written under this one
                // check on m_pwdList.
                if (m_pwdList.Count > 0)
                {
                    xmlNode = XmlHelper.AddElement(XML_PASSWORD_LIST, null, parentNode);
                    foreach (TaggedString entry in m_pwdList)
                    {
                        // The password string becomes element text and its tag an attribute of the
                        // same Password node.
                        XmlNode subNode = XmlHelper.AddElement("Password", entry.Value, xmlNode);
                        XmlHelper.AddAttribute("Tag", entry.Tag, subNode);
                    }
                    xmlNode = XmlHelper.AddElement(XML_PASSWORD_VERSION_LIST, null, parentNode);
                    foreach (TaggedString entry in m_pwdVersionList)
                    {
                        XmlNode subNode = XmlHelper.AddElement(XML_VERSION, entry.Value, xmlNode);
                        XmlHelper.AddAttribute("Tag", entry.Tag, subNode);
                    }
                }

                // Each entry writes its Password text, its override type as an int and its use
                // count.
                if (m_overridePasswordList.Count > 0)
                {
                    xmlNode = XmlHelper.AddElement(XML_OVERRIDE_PWD_LIST, null, parentNode);
                    foreach (OverridePasswordItem entry in m_overridePasswordList)
                    {
                        XmlNode subNode = XmlHelper.AddElement("Password", entry.Password, xmlNode);
                        XmlHelper.AddAttributeAsInt("Type", (int)entry.OverrideType   , subNode);
                        XmlHelper.AddAttributeAsInt(XML_ATTR_USECOUNT, entry.UseCount  , subNode);
                    }
                }

                // Nothing is written when the list is empty; otherwise each entry becomes a
                // Password node carrying a Tag attribute.
                if (m_policyUninstallPwdList.Count > 0)
                {
                    xmlNode = XmlHelper.AddElement("PolicyUninstallPwdList", null, parentNode);
                    foreach (TaggedString entry in m_policyUninstallPwdList)
                    {
                        XmlNode subNode = XmlHelper.AddElement("Password", entry.Value, xmlNode);
                        XmlHelper.AddAttribute("Tag", entry.Tag, subNode);
                    }
                }
                // The adapter list is passed on unchanged; this method does not check it for null.
                DALTALIX.NetworkEnv.AddXml(NetworkAdapterDefinitions, parentNode);
                // Operation and ActivePolicies are both written by OpID.AddList from their own
                // lists.
                OpID.AddList(parentNode, "Operation", m_opIDList);
                OpID.AddList(parentNode, "ActivePolicies", m_ActivePolicyList);

                xmlNode = XmlHelper.AddElement("DataEncryption", null, parentNode);
                XmlHelper.AddAttributeAsBool("Enable", this.SESEnabled, xmlNode);

                // All three validation flags are always written, true or false.
                XmlNode validateNode = XmlHelper.AddElement(XML_VALIDATE, null, parentNode);
                XmlHelper.AddAttributeAsBool(XML_ATTR_XSD_PRESENT, this.XSDPresent, validateNode);
                XmlHelper.AddAttributeAsBool(XML_ATTR_XSD_VALIDATE, this.ValidateWithXSD, validateNode);
                XmlHelper.AddAttributeAsBool("Validation", this.ValidateXML, validateNode);

                // The loaded and driver-loaded lists pass DateTime.MinValue for both times, so
                // they never carry DateModified or Sync; dynamic lists carry only DateModified,
                // and the others carry both when set.
                AddFeatureList(parentNode, "LoadedFeatures", m_loadedFeatures, DateTime.MinValue, DateTime.MinValue);
                AddFeatureList(parentNode, "DriverLoadedFeatures", m_driverLoadedFeatures, DateTime.MinValue, DateTime.MinValue);
                AddFeatureList(parentNode, "ConfiguredFeatures", m_configFeatures, m_configFeaturesModTime, m_configFeaturesSyncTime);
                AddFeatureList(parentNode, "DynamicFeatures", m_dynamicFeatures, m_dynamicFeaturesModTime, DateTime.MinValue);
                AddFeatureList(parentNode, "RequiredDynamicFeatures", m_requiredDynamicFeatures, m_requiredDynamicFeaturesModTime, m_requiredDynamicFeaturesSyncTime);
                AddFeatureList(parentNode, "LockedFeatures", m_lockedFeatures, m_lockedFeaturesModTime, m_lockedFeaturesSyncTime);

                // Write the externalblocklist
                XmlNode externalBlockNode = XmlHelper.AddElement("ExternalLockedFeatures", null, parentNode);
                // Each block list element is always created, even when empty; every record writes
                // itself as a Block child.
                foreach (FeatureRecordInfo fri in m_externalBlockList)
                    fri.AddXml(externalBlockNode, "Block", false);

                // Write the reboot list
                XmlNode rebootNode = XmlHelper.AddElement("RebootLockedFeatures", null, parentNode);
                // Only the reboot list passes true as the third argument to
                // FeatureRecordInfo.AddXml; the external and driver lists pass false.
                foreach (FeatureRecordInfo fri in m_rebootList)
                    fri.AddXml(rebootNode, "Block", true);

                // Write the driver block list
                XmlNode driverNode = XmlHelper.AddElement("DriverLockedFeatures", null, parentNode);
                foreach (FeatureRecordInfo fri in m_driverBlockList)
                    fri.AddXml(driverNode, "Block", false);

                // Write the Pass list
                XmlNode passNode = XmlHelper.AddElement("FeaturePreCheck", null, parentNode);
                // Records that passed the pre-check are written as Passed children of
                // FeaturePreCheck.
                foreach (FeatureRecordInfo fri in m_passedFeatures)
                    fri.AddXml(passNode, "Passed", false);

                // The transition list carries only a modification time, so no Sync attribute is
                // ever written for it.
                AddFeatureList(parentNode, XML_FEATURE_TRANSITION_LIST, m_transitionFeatures, m_transitionFeaturesModTime, DateTime.MinValue);
                // Client history is written last, under the ClientHistory element.
                TaggedVersion.AddListToXml(parentNode, "ClientHistory", m_clientHistory);

            } // lock
        } // AddXml
        #endregion
    }
}
