/*
 * Exposes administrator script commands as a COM-visible object. Each call checks the caller's
 * text against tag tables, builds an XML payload, wraps it in an agent event and hands it to the
 * IScriptAction sink. The result is read back from the reply string, either as an error code or as
 * a parsed object. Most firewall calls share one pipeline: validation appends name/value pairs to
 * a list, AddTaggedStringList renders them as a VariableList under a Request root, and
 * SetFirewallRequestInternal sends them. Data-encryption policy takes a separate route:
 * CreateDEPolicy loads or builds a policy, and PostDEPolicy publishes it with a fixed start,
 * clear, add and stop sequence. Every request carries the host script's ReferenceId and Name,
 * while traffic-match groups stay in the host's in-memory list instead of being sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml;
using DALTALIX.Event;
using DALTALIX.HDC;
using DALTALIX.Interface;
using DALTALIX.Interface.Triggers;
using DALTALIX.Log;
using DALTALIX.Op;
using DALTALIX.Op.Firewall;
using DALTALIX.Triggers;
using DALTALIX.Utils;
using DALTALIX.WiFi;

namespace DALTALIX.Script
{
    /// <summary>
    /// COM-visible so the script engine can call its public methods directly. Integer returns are
    /// agent error codes, where ErrorCode.NoError means success. Void commands fire their event and
    /// discard the reply. The three private fields are assigned only in the constructor and are
    /// read by every command.
    /// </summary>
    [ComVisible(true)]
    public class ActiveScriptAction
    {
        /// <summary>
        /// Script-facing port type that stands for both transport protocols. AddPortRuleToFWSandbox
        /// and AddAclPortsToFWSandbox compare it without regard to case and expand it into two
        /// requests, one with tcp and one with udp.
        /// </summary>
        private const String PORT_TYPE_TCP_UDP = "tcp/udp"; 

        #region Firewall Definition
        /// <summary>
        /// Built-in firewalls, each tag paired with its display name. PublishFWSandbox and
        /// UnpublishFirewall refuse any argument that matches an entry here, by tag or by name.
        /// AddFWRelationRule replaces a matching display name with its tag before sending.
        /// </summary>
        static internal List<TaggedString> wellKnowFirewallNames = new List<TaggedString>
            {
                new TaggedString("877F6F2F849E4782B0E4A7C3473F2383", "all open"),
                new TaggedString("53A1EB7FF6614046B9B7DB3301CAD0D7", "default stateful"),
                new TaggedString("6693FA6F0FF647a085375019367FF34A", "all closed"),
                new TaggedString("9590CD834B454d3bA499B575B03AC193", "adapter closed"),
            };

        #endregion Firewall Definition

        #region Private Members
        /// <summary>
        /// Running script's host. It supplies ReferenceId (used as sandbox id, rule id and trigger
        /// id), Name, Version, ScriptInf, SessionId, ScriptRule, the Shutdown flag polled by Sleep,
        /// and the TrafficMatchList edited in place.
        /// </summary>
        ActiveHostThread m_host;
        /// <summary>
        /// Event sink. ThrowEvent returns the reply string, which ResponseToRequest or
        /// LocationChange_COM parses. The same object also shows messages and prompts and runs
        /// commands for the script.
        /// </summary>
        IScriptAction m_act;
        /// <summary>
        /// Log sink. Every public command traces its request before acting, and most trace their
        /// return value afterwards, so a failing script can be followed call by call.
        /// </summary>
        IScriptTrace m_trace;
        #endregion Private Members

        #region Internal Calls
        /// <summary>
        /// Returns an encryption policy for the script to edit and later pass to PostDEPolicy. It
        /// starts from the first effective TCSESPolicy if one is assigned, or from default XML if
        /// none is assigned or the store fetch fails. It sets Source to show which of the two it
        /// came from and gives Name, Id and Version the script's prefixes.
        /// </summary>
        public DEPolicy CreateDEPolicy()
        {
            // if process has been running more the 5 minutes then we don't need to sleep, otherwise add a delay
            TimeSpan procTime = DateTime.Now - System.Diagnostics.Process.GetCurrentProcess().StartTime;
            // Example: if the process started 2 minutes ago, the caller blocks for 5 s; if it
            // started 6 minutes ago, the method goes on at once.
            if ( procTime.TotalMinutes < 5 )
            {
                System.Threading.Thread.Sleep(5000);
            }

            // Takes the first effective policy whose type is TCSESPolicy. Find returns null when
            // none is in the effective list.
            PolicyName pn = Service.SessionSetting.EffectiveList().Find((pol) =>
            {
                return pol.PolicyType == "TCSESPolicy";
            });

            // A missing policy is replaced by an empty PolicyName so that DEPolicy and
            // FetchStorePolicy still receive an object. A resource policy is kept as found. Either
            // way the case is only traced and is not an error.
            if (pn == null || PolicyConst.IsResourcePolicy(pn))
            {
                pn = pn ?? new PolicyName();
                m_trace.Trace(LogSeverity.Informational, "Action: CreateDEPPolicy: No Data Encryption Policy has been assigned, using resource policy.");
            }

            DEPolicy thePol = new DEPolicy(pn);

            String rawData;
            // Any result other than NoError, including a policy that is not stored, falls back to
            // default XML built from the script's name, version and reference id. So ReadXml below
            // always gets a document.
            int retCode = PolicySetMgr.FetchStorePolicy(m_host.ScriptInf, pn, out rawData);
            if (retCode != ErrorCode.NoError)
            {
                rawData = DEPolicy.GetDefaultPolicyXml(m_host.Name, m_host.Version, m_host.ReferenceId);
            }

            thePol.ReadXml(rawData);

            // A RealID equal to the script's reference id marks XML produced from the default
            // template. If that XML came from the store, it is read again from freshly generated
            // default XML, so stored content carrying that id is replaced by the current default.
            // If the fetch failed, rawData already holds the default and no second read is needed.
            if (thePol.RealID == m_host.ReferenceId)
            {
                thePol.Source = DEPolicySource.Generated;
                // check policy data, non default policies will have different policy id
                if (retCode == ErrorCode.NoError)
                {
                    rawData = DEPolicy.GetDefaultPolicyXml(m_host.Name, m_host.Version, m_host.ReferenceId);
                    thePol.ReadXml(rawData);
                }
            }
            else
            {
                thePol.Source = DEPolicySource.Store;
            }

            // Name, Id and Version are set after every ReadXml call so they carry the script
            // prefix whatever the XML held.
            thePol.Name = "Data Encryption Script Policy: " + m_host.Name;
            SetPolicyVersion(thePol);
            return thePol;
        }

        /// <summary>
        /// Derives the posted identity from the values read from XML. Example: RealID "X" gives Id
        /// "Data Encryption Script ID: X", and Version becomes RealVersion.
        /// PostDEPolicy calls this again just before posting, so Id and Version match the Real
        /// values at that moment.
        /// </summary>
        private void SetPolicyVersion(DEPolicy pol)
        {
            pol.Id = "Data Encryption Script ID: " + pol.RealID;
            pol.Version = pol.RealVersion;
        }

        /// <summary>
        /// Opens the policy update for the source's session tag and transaction id. The event is
        /// marked external and sent without suppression. Its reply is not read, so PostDEPolicy
        /// continues whatever the start returns.
        /// </summary>
        internal void PostStartUpdate(PolicyEvent source)
        {
            // fire off start update, always external, always bypass filter
            WaitForResponseEvent startResp = new WaitForResponseEvent(LogCat.Script, "ScriptAction: StartUpdate", 120, 100);
            startResp.PostEvent(m_host.ScriptInf, new StringListEvent(71L,
                eSensitivity.important, DALTALIXFeature.Session, new String[] { source.PN.SessionTag, source.TransactionId })
                { externalEvent = true }, 0, EventSuppression.none);
        }

        /// <summary>
        /// Closes the update that PostStartUpdate opened, using the same session tag and
        /// transaction id. A negative reply is traced as an error with the reply's message. Nothing
        /// is returned to the caller.
        /// </summary>
        internal void PostStopUpdate(PolicyEvent source)
        {
            // fire off stop update,
            WaitForResponseEvent stopResp = new WaitForResponseEvent(LogCat.Script, "ScriptAction: StopUpdate", 120, 100);
            stopResp.PostEvent(m_host.ScriptInf, new StringListEvent(75L,
                eSensitivity.important, DALTALIXFeature.Session, new String[] { source.PN.SessionTag, source.TransactionId })
                { externalEvent = true }, 0, EventSuppression.none);
            if (!ResponseXML.Response(stopResp.ResponseMessage))
            {
                m_trace.Trace(m_host.ScriptInf, LogSeverity.Error, "ScriptAction: StopUpdate: {0}", ResponseXML.ResponseMessage(stopResp.ResponseMessage));
            }
        }

        /// <summary>
        /// Sends the session tag, transaction id and policy type of the policy being posted, so the
        /// clear names the TCSESPolicy type. Like the start event, its reply is not inspected.
        /// </summary>
        internal void PostClearPolicy(PolicyEvent pe)
        {
            // fire off clear policy call
            WaitForResponseEvent clrResp = new WaitForResponseEvent(LogCat.Script, "ScriptAction: ClearPolicy", 120, 100);
            clrResp.PostEvent(m_host.ScriptInf, new StringListEvent(74L,
                eSensitivity.important, DALTALIXFeature.Session, new String[] { pe.PN.SessionTag, pe.TransactionId, pe.PN.PolicyType })
                { externalEvent = true }, 0, EventSuppression.none);
        }

        /// <summary>
        /// Checks the password rules. On failure it writes a FAILED text into result and returns
        /// false. On success it leaves result as the caller passed it, which is "success" in
        /// PostDEPolicy. The method also changes the policy: when passwords are disabled, the
        /// password list is emptied so none is posted.
        /// </summary>
        internal bool ValidPolicy(DEPolicy policy,ref string result)
        {
            if (policy.EnablePolicyPassword)
            {
                // Example: an empty or 5-character AdminDecryptionPassword fails, and a
                // 6-character one passes. The check applies only while EnablePolicyPassword is
                // true.
                if (string.IsNullOrEmpty(policy.AdminDecryptionPassword) || policy.AdminDecryptionPassword.Length < 6)
                {
                    result = "FAILED: When EnablePolicyPassword is true then an AdminDecryptionPassword must be supplied that is at least 6 characters in length.";
                    return false;
                }

                // Strong user passwords can only be required when user-defined passwords are
                // allowed. The reverse combination passes.
                if (!policy.AllowUserDefinedPassword && policy.RequireStrongUserDefinedPassword)
                {
                    result = "FAILED: When RequireStrongUserDefinedPassword is true then AllowUserDefinedPassword must also be true.";
                    return false;
                }
            }
            else
            {
                // Runs only when the policy password is off. Setting the length to 0 drops any
                // passwords the script added before posting.
                policy.Passwords.length = 0;
            }
            return true;
        }

        /// <summary>
        /// Publishes a script-built encryption policy as the device's default TCSESPolicy and
        /// returns a status text. The text is "success", the add reply when that reply is negative,
        /// or the validation message, with warnings appended on new lines. Nothing is sent when
        /// ValidPolicy fails.
        /// </summary>
        public string PostDEPolicy(DEPolicy policy)
        {
            string returnValue = "success";

            if (ValidPolicy(policy, ref returnValue))
            {
                // Id, Version, conflict mode and modification time are set before the PolicyEvent
                // is built, because its PolicyName copies these fields and the XML is produced
                // from the policy at construction.
                SetPolicyVersion(policy);
                policy.ConflictResolution = PolicyConflictResolution.deviceOnly;
                policy.DateModified = DateTime.Now;
                // TransactionId "999" and SessionTag "Device" are shared by the start, clear, add
                // and stop events, which ties all four to one update of the device session.
                PolicyEvent source = new PolicyEvent(72L, eSensitivity.critical, DALTALIXFeature.Session)
                {
                    externalEvent = true,
                    TransactionId = "999",
                    PN = new PolicyName()
                    {
                        SessionTag = "Device",
                        ZoneId = Service.Settings.ZoneId,
                        Name = policy.Name,
                        Format = 4352L,
                        PolicyType = "TCSESPolicy",
                        DefaultPolicy = true,
                        Inherit = false,
                        Id = policy.Id,
                        Version = policy.Version,
                        Modification = policy.DateModified,
                        ConflictResolution = policy.ConflictResolution
                    },
                    xml = policy.ToXml(),
                };

                // Order matters: the update is opened and the type cleared before the add. The
                // stop is sent even when the add reply is negative, so the update opened here is
                // closed in both cases.
                PostStartUpdate(source);
                PostClearPolicy(source);

                // fire off post add policy call
                WaitForResponseEvent addResp = new WaitForResponseEvent(LogCat.Script, "ScriptAction: PostAddPolicy", 120, 100);
                addResp.PostEvent(m_host.ScriptInf, source, 0, EventSuppression.none);
                // Only the add reply decides the returned text. When it is negative, the raw reply
                // message replaces "success".
                if (!ResponseXML.Response(addResp.ResponseMessage))
                {
                    returnValue = addResp.ResponseMessage;
                }

                PostStopUpdate(source);

                // check if policy is active
                PolicyName keyPol = Service.SessionSetting.EffectiveList().Find((pol) =>
                {
                    return pol.PolicyType == "TCSESKeyPolicy";
                });

                if (keyPol == null || PolicyConst.IsResourcePolicy(keyPol))
                {
                    returnValue += Environment.NewLine + "WARNING: Posted policy will not take effect because no Data Encryption Keys have been assigned.";
                    // TrimStart only matters when the add reply was empty. For example, "" +
                    // NewLine + "WARNING: ..." becomes "WARNING: ...", with no leading blank line.
                    returnValue = returnValue.TrimStart();
                }

                // A policy with EnableEncryption false is still posted. The script only gets a
                // warning line.
                if (!policy.EnableEncryption)
                {
                    returnValue += Environment.NewLine + "WARNING: Posted policy will not take effect because 'EnableEncryption' is false.";
                    returnValue = returnValue.TrimStart();
                }
            }
            m_trace.Trace(m_host.ScriptInf, LogSeverity.Debug, "ScriptAction: PostDEPPolicy: {0}", returnValue);
            return returnValue;
        }
        #endregion Internal Calls

        #region Firewall Commands
        /// <summary>
        /// Appends an element named elementName under root, with one Variable child per pair and
        /// the pair's Tag and Value as attributes, in list order. Example: pairs (sandbox_id, S)
        /// and (rule_name, N) give a VariableList holding Variable Tag=sandbox_id Value=S followed
        /// by Variable Tag=rule_name Value=N.
        /// </summary>
        private XmlNode AddTaggedStringList(List<TaggedString> list, XmlNode root, string elementName)
        {
            XmlNode parentNode = XmlHelper.AddElement(elementName, null, root);
            foreach (TaggedString str in list)
            {
                XmlNode n = XmlHelper.AddElement("Variable", null, parentNode);
                XmlHelper.AddAttribute("Tag", str.Tag, n);
                XmlHelper.AddAttribute("Value", str.Value, n);
            }
            return parentNode;
        }

        /// <summary>
        /// Shared send step for sandbox, publish and relation requests. It wraps the request XML in
        /// a firewall ScriptOpEvent with the given operation code and the script's reference id,
        /// throws it, and returns the error code that ResponseToRequest parses from the reply.
        /// functionName only labels the two traces.
        /// </summary>
        private int SetFirewallRequestInternal(string functionName, long op, string data)
        {
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: {0}, request", functionName));
            ScriptOpEvent fwEvent = new ScriptOpEvent(12L, eSensitivity.important, DALTALIXFeature.Firewall,
                op, m_host.ReferenceId);
            fwEvent.data = data;
            ResponseToRequest resp = new ResponseToRequest(m_act.ThrowEvent(fwEvent));
            int ret = resp.Error;
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: {0}, return {1}", functionName, ret));
            return ret;
        }

        /// <summary>
        /// Creates the script's firewall sandbox. Both sandbox_id and rule_id are the script's
        /// ReferenceId, which later Add, Publish and Clone calls from the same script also send, so
        /// they all address this one sandbox.
        /// </summary>
        public int CreateFWSandbox(string callerBehavior)
        {
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: CreateFWSandbox, request: behavior: {0} ", callerBehavior));

            int ret;

            // The caller's text is looked up in the script-facing Firewall_COM table, and the
            // resulting value is turned back into the internal CONST tag below. none and inherit
            // are refused because a new sandbox needs a concrete behavior.
            FWBehavior behavior = (FWBehavior)TagList.Find(Firewall_COM.BehaviorTagList, callerBehavior);
            if ((behavior == FWBehavior.none) || (behavior == FWBehavior.inherit))
            {
                ret = ErrorCode.InvalidParameter;
                m_trace.Trace(LogSeverity.Informational, string.Format("Action: CreateFWSandbox, behavior is invalid: {0}, returning invalid parameter: {1}", callerBehavior, ret));
                return ret;
            }
            List<TaggedString> reqList = new List<TaggedString>();
            reqList.Add(new TaggedString("sandbox_id", m_host.ReferenceId));
            reqList.Add(new TaggedString("behavior", TagList.Find(Op.Firewall.CONST.BehaviorTagList, (int)behavior)));
            reqList.Add(new TaggedString("rule_id", m_host.ReferenceId));
            reqList.Add(new TaggedString("rule_name", m_host.Name));
            XmlDocument xmlReq;
            XmlNode root;
            XmlHelper.CreateDocument("Request", out xmlReq, out root);
            this.AddTaggedStringList(reqList, root, "VariableList");

            ret = SetFirewallRequestInternal("CreateFWSandbox", 5400L, xmlReq.OuterXml);
            return ret;
        }

        /// <summary>
        /// Fills the script's sandbox from an existing firewall named by id or name, sent as the
        /// clone value without local checks. Behavior is optional here, unlike in CreateFWSandbox.
        /// </summary>
        public int CloneFWToSandbox(string callerIdOrName, string callerBehavior)
        {
            int ret;

            FWBehavior behavior = FWBehavior.none;
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: CloneFWToSandbox, request: behavior: {0} ", callerBehavior));

            // An empty or null callerBehavior keeps behavior at none. The behavior pair is then
            // left out of the request below, and the call does not fail.
            if (!string.IsNullOrEmpty(callerBehavior))
            {
                behavior = (FWBehavior)TagList.Find(Firewall_COM.BehaviorTagList, callerBehavior);
                if ((behavior == FWBehavior.none) || (behavior == FWBehavior.inherit))
                {
                    ret = ErrorCode.InvalidParameter;
                    m_trace.Trace(LogSeverity.Informational, string.Format("Action: CloneFWToSandbox, behavior is invalid: {0}, returning invalid parameter: {1}", callerBehavior, ret));
                    return ret;
                }
            }

            List<TaggedString> reqList = new List<TaggedString>();
            reqList.Add(new TaggedString("clone", callerIdOrName));
            reqList.Add(new TaggedString("sandbox_id", m_host.ReferenceId));
            if (behavior != FWBehavior.none)
            {
                reqList.Add(new TaggedString("behavior", TagList.Find(Op.Firewall.CONST.BehaviorTagList, (int)behavior)));
            }
            reqList.Add(new TaggedString("rule_id", m_host.ReferenceId));
            reqList.Add(new TaggedString("rule_name", m_host.Name));
            XmlDocument xmlReq;
            XmlNode root;
            XmlHelper.CreateDocument("Request", out xmlReq, out root);
            this.AddTaggedStringList(reqList, root, "VariableList");

            ret = SetFirewallRequestInternal("CloneFWToSandbox", 5401L, xmlReq.OuterXml);
            return ret;
        }

        /// <summary>
        /// Common path for standard controls, standard port rules and standard ACLs. Each wrapper
        /// passes its own translation and access tables. ret stays InvalidParameter on every early
        /// return, and each valid request is sent with operation 5403.
        /// </summary>
        private int AddSettingToFWSandbox(string functionName, StringTranslation[] translation, String callerName, TagList[] accessTags, string callerAccess)
        {
            int ret = ErrorCode.InvalidParameter;

            m_trace.Trace(LogSeverity.Informational, string.Format("Action: {0}, request: name: {1}, access: {2}", functionName, callerName, callerAccess));

            // Reverse maps the script's name to its translation entry. A null entry or a ValueTag
            // of 0 means the name is not recognised. The entry's Tag1 is sent instead of the
            // caller's text.
            StringTranslation name = StringTranslation.Reverse(translation, callerName);
            if ((name == null) || (name.ValueTag == 0))
            {
                m_trace.Trace(LogSeverity.Informational, string.Format("Action: {0}, name is invalid: {1}, returning invalid parameter: {2}", functionName, callerName, ret));
                return ret;
            }

            // Access is looked up in the caller-supplied table, so each setting kind accepts its
            // own access words. A result of none is refused.
            FWSettingAccess access = (FWSettingAccess)TagList.Find(accessTags, callerAccess);
            if (access == FWSettingAccess.none)
            {
                m_trace.Trace(LogSeverity.Informational, string.Format("Action: {0}, acess is invalid: {1}, returning invalid parameter: {2}", functionName, callerAccess, ret));
                return ret;
            }

            ret = ErrorCode.NoError;

            List<TaggedString> reqList = new List<TaggedString>();
            reqList.Add(new TaggedString("sandbox_id", m_host.ReferenceId));
            reqList.Add(new TaggedString("name", name.Tag1));
            // Whatever table decoded the access, the tag sent always comes from
            // FWSetting.FWSettingAccessTags, so all three kinds share one wire format.
            reqList.Add(new TaggedString("access", TagList.Find(FWSetting.FWSettingAccessTags, (int)access)));
            reqList.Add(new TaggedString("rule_id", m_host.ReferenceId));
            reqList.Add(new TaggedString("rule_name", m_host.Name));
            XmlDocument xmlReq;
            XmlNode root;
            XmlHelper.CreateDocument("Request", out xmlReq, out root);
            this.AddTaggedStringList(reqList, root, "VariableList");

            ret = SetFirewallRequestInternal(functionName, 5403L, xmlReq.OuterXml);
            return ret;
        }

        /// <summary>
        /// Standard control: a named control from ControlTranslation with an access word from
        /// ControlTags.
        /// </summary>
        public int AddStandardControlToFWSandbox(string callerName, string callerAccess)
        {
            return this.AddSettingToFWSandbox("AddStandardControlToFWSandbox", Firewall_COM.ControlTranslation, callerName, Firewall_COM.ControlTags, callerAccess);
        }

        /// <summary>
        /// Standard port rule: a named rule from StandardPortRulesTranslation with access from
        /// StandardPortRuleAccess.
        /// </summary>
        public int AddStandardPortRuleToFWSandbox(string callerName, string callerAccess)
        {
            return this.AddSettingToFWSandbox("AddStandardPortRuleToFWSandbox", Firewall_COM.StandardPortRulesTranslation, callerName, Firewall_COM.StandardPortRuleAccess, callerAccess);
        }

        /// <summary>
        /// Validates one port range. Only on success does it append port_type, port_behavior,
        /// port_start and port_end to reqList. On failure reqList is left as it was, and callers
        /// send nothing.
        /// </summary>
        private int ProcessPortParameters(string function, string callerType, string callerBehavior, string callerStart, string callerEnd, List<TaggedString> reqList)
        {
            int ret = ErrorCode.InvalidParameter;

            FWPortType type = (FWPortType)TagList.Find(FWPort_COM.PortTypeTagList, callerType);
            if (type == FWPortType.none)
            {
                m_trace.Trace(LogSeverity.Informational, string.Format("Action: {0}, type is invalid: {1}, returning invalid parameter: {2}", function, callerType, ret));
                return ret;
            }

            // Unlike sandbox creation, inherit is accepted as a port behavior. Only none is
            // refused.
            FWBehavior behavior = (FWBehavior)TagList.Find(Firewall_COM.BehaviorTagList, callerBehavior);
            if (behavior == FWBehavior.none)
            {
                m_trace.Trace(LogSeverity.Informational, string.Format("Action: {0}, behavior is invalid: {1}, returning invalid parameter: {2}", function, callerBehavior, ret));
                return ret;
            }

            // Ports may be 0..65535, narrowed to 0..255 for the ip type. Example: start "300"
            // fails for ip but passes for tcp.
            int min = 0x000;
            int max = 0xFFFF;
            if (type == FWPortType.ip)
            {
                max = 0xFF;
            }

            int start;
            // TryParse refuses non-numeric or empty start text, so a start value is required even
            // though end is optional.
            if (!int.TryParse(callerStart, out start))
            {
                m_trace.Trace(LogSeverity.Informational, string.Format("Action: {0}, could not conver start value: {1}, returning invalid parameter: {2}", function, callerStart, ret));
                return ret;
            }
            if ((start < min) || (start > max))
            {
                m_trace.Trace(LogSeverity.Informational, string.Format("Action: {0}, port start value {1}, out of range, must be between: {2} .. {3}, returning  invalid parameter: {4}", function, callerStart, min, max, ret));
                return ret;
            }

            int end;
            // An empty end makes a single-port rule. Example: start "80" with end "" sends 80..80.
            if (string.IsNullOrEmpty(callerEnd))
            {
                end = start;
            }
            else
            {
                if (!int.TryParse(callerEnd, out end))
                {
                    m_trace.Trace(LogSeverity.Informational, string.Format("Action: {0}, could not conver end value: {1}, returning invalid parameter: {2}", function, callerEnd, ret));
                    return ret;
                }
                if ((end < min) || (end > max))
                {
                    m_trace.Trace(LogSeverity.Informational, string.Format("Action: {0}, port end value {1}, out of range, must be between: {2} .. {3}, returning  invalid parameter: {4}", function, callerEnd, min, max, ret));
                    return ret;
                }
            }
            // Reversed ranges are refused. Example: start 90 with end 80 fails, while 80 with 90
            // passes.
            if (start > end)
            {
                m_trace.Trace(LogSeverity.Informational, string.Format("Action: {0}, port start value must be less than end value: start: {1}, end: {2}, returning  invalid parameter: {3}", function, callerStart, callerEnd, ret));
                return ret;
            }

            ret = ErrorCode.NoError;

            // Validated values are re-rendered, so the request carries canonical tags from the
            // internal CONST tables and decimal text instead of the caller's strings.
            reqList.Add(new TaggedString("port_type", TagList.Find(Op.Firewall.CONST.PortTypeTagList, (int)type)));
            reqList.Add(new TaggedString("port_behavior", TagList.Find(Op.Firewall.CONST.BehaviorTagList, (int)behavior)));
            reqList.Add(new TaggedString("port_start", start.ToString()));
            reqList.Add(new TaggedString("port_end", end.ToString()));
            return ret;
        }

        /// <summary>
        /// Builds and sends one port rule for a single port type. sandbox_id comes first, then the
        /// port pairs from ProcessPortParameters, then the rule identity, all sent with operation
        /// 5402. A validation failure returns its code without sending.
        /// </summary>
        private int AddPortRuleToFWInternal(string callerType, string callerBehavior, string callerStart, string callerEnd)
        {
            int ret;

            List<TaggedString> reqList = new List<TaggedString>();
            reqList.Add(new TaggedString("sandbox_id", m_host.ReferenceId));

            m_trace.Trace(LogSeverity.Informational, string.Format("Action: AddPortsToFWSandbox, request: type: {0}, behavior: {1}, start: {2}, end: {3} ", callerType, callerBehavior, callerStart, callerEnd));
  
            ret = ProcessPortParameters("AddPortsToFWSandbox", callerType, callerBehavior, callerStart, callerEnd, reqList);
            if (ret == ErrorCode.NoError)
            {
                reqList.Add(new TaggedString("rule_id", m_host.ReferenceId));
                reqList.Add(new TaggedString("rule_name", m_host.Name));
                XmlDocument xmlReq;
                XmlNode root;
                XmlHelper.CreateDocument("Request", out xmlReq, out root);
                this.AddTaggedStringList(reqList, root, "VariableList");

                ret = SetFirewallRequestInternal("AddPortsToFWSandbox", 5402L, xmlReq.OuterXml);
            }
            return ret;
        }

        /// <summary>
        /// "tcp/udp" (any case) becomes two requests, tcp first. When tcp fails, udp is not tried.
        /// When udp fails, the tcp rule has already been sent and the udp error is returned on its
        /// own. Any other type is passed through unchanged.
        /// </summary>
        public int AddPortRuleToFWSandbox(string callerType, string callerBehavior, string callerStart, string callerEnd)
        {
            int ret;

            if (string.Compare(callerType, PORT_TYPE_TCP_UDP, true) == 0)
            {
                ret = AddPortRuleToFWInternal("tcp", callerBehavior, callerStart, callerEnd);
                if (ret == ErrorCode.NoError)
                {
                    ret = AddPortRuleToFWInternal("udp", callerBehavior, callerStart, callerEnd);
                }
            }
            else
            {
                ret = AddPortRuleToFWInternal(callerType, callerBehavior, callerStart, callerEnd);
            }
            return ret;
        }

        /// <summary>
        /// Validates an ACL's address type, behavior and value. It then appends acl_type,
        /// acl_behavior and, when they apply, acl_value and acl_mac to reqList. Subnet,
        /// ip-with-mac, dns and dns-with-mac address types are refused here, as is an unset type.
        /// </summary>
        private int ProcessACLParameters(string function, string callerType, string callerBehavior, string callerValue, List<TaggedString> reqList)
        {
            int ret = ErrorCode.InvalidParameter; ;

            FWAddressType type = (FWAddressType)TagList.Find(FWAcl_COM.FWAddressTypeTagList, callerType);
            if ((type == FWAddressType.notset) ||
                (type == FWAddressType.subnet) ||
                (type == FWAddressType.ipmac) ||
                (type == FWAddressType.dns) ||
                (type == FWAddressType.dnsmac))
            {
                m_trace.Trace(LogSeverity.Informational, string.Format("Action: {0}, type is invalid: {1}, returning invalid parameter: {2}", function, callerType, ret));
                return ret;
            }

            FWAclBehavior behavior = (FWAclBehavior)TagList.Find(FWAcl_COM.FWAclBehaviorTagList, callerBehavior);
            if (behavior == FWAclBehavior.notset)
            {
                m_trace.Trace(LogSeverity.Informational, string.Format("Action: {0}, behavior is invalid: {1}, returning invalid parameter: {2}", function, callerBehavior, ret));
                return ret;
            }

            // What is sent depends on the type. A MAC address goes only in acl_mac, leaving value
            // empty so acl_value is omitted. A macro is replaced by its tag. Any other type sends
            // the caller's value as given.
            string value = string.Empty;
            PhysicalAddress mac = PhysicalAddress.None;
            if (type == FWAddressType.mac)
            {
                mac = Helper.ConvertMacAddress(callerValue);
                if (mac == PhysicalAddress.None)
                {
                    m_trace.Trace(LogSeverity.Informational, string.Format("Action: {0}, mac address is invalid: {1}, returning invalid parameter: {2}", function, callerValue, ret));
                    return ret;
                }
            }
            else if (type == FWAddressType.macro)
            {
                uint port;
                bool isTcp;
                // The macro is found by its script-facing value in MacroMap. Macro.Find then
                // resolves the tag to a port, and a port of 0 is refused. An unknown macro is
                // traced as not supported.
                TaggedString macro = TaggedString.FindByValue(FWAcl_COM.MacroMap, callerValue, true);
                if (macro != null)
                {
                    DALTALIX.Op.Firewall.Macro.Find(macro.Tag, out port, out isTcp);
                    if (port == 0)
                    {
                        m_trace.Trace(LogSeverity.Informational, string.Format("Action: {0}, macro is invalid: {1}, returning invalid parameter: {2}", function, callerValue, ret));
                        return ret;
                    }
                }
                else
                {
                    m_trace.Trace(LogSeverity.Informational, string.Format("Action: {0}, macro is not supported: {1}, returning invalid parameter: {2}", function, callerValue, ret));
                    return ret;
                }
                value = macro.Tag;
            }
            else
            {
                // For other address types an empty callerValue produces no acl_value pair, because
                // of the IsNullOrEmpty check below.
                value = callerValue;
            }

            ret = ErrorCode.NoError;
            reqList.Add(new TaggedString("acl_type", TagList.Find(FWAcl.FWAddressTypeTags, (int)type)));
            reqList.Add(new TaggedString("acl_behavior", TagList.Find(FWAcl.FWAclBehaviorTags, (int)behavior)));
            if (!string.IsNullOrEmpty(value))
            {
                reqList.Add(new TaggedString("acl_value", value));
            }
            if (mac != PhysicalAddress.None)
            {
                reqList.Add(new TaggedString("acl_mac", Helper.PhysicalAddressToString(mac)));
            }
            return ErrorCode.NoError;
        }

        /// <summary>
        /// Standard ACL: a named ACL from StandardAclTranslation with access from
        /// StandardACLAccess, sent through the shared setting path.
        /// </summary>
        public int AddStandardAclToFWSandbox(string callerName, string callerAccess)
        {
            return this.AddSettingToFWSandbox("AddStandardAclToFWSandbox", Firewall_COM.StandardAclTranslation, callerName, Firewall_COM.StandardACLAccess, callerAccess);
        }

        /// <summary>
        /// Adds one ACL entry without port data, using operation 5404. The entry is tied to the
        /// script's sandbox and rule id.
        /// </summary>
        public int AddAclToFWSandbox(string callerType, string callerBehavior, string callerValue)
        {
            int ret = ErrorCode.InvalidParameter;

            m_trace.Trace(LogSeverity.Informational, string.Format("Action: AddAclToSandbox, request: type: {0}, behavior: {1}, value: {2}", callerType, callerBehavior, callerValue));

            List<TaggedString> reqList = new List<TaggedString>();
            reqList.Add(new TaggedString("sandbox_id", m_host.ReferenceId));

            ret = ProcessACLParameters("AddAclToSandbox", callerType, callerBehavior, callerValue, reqList);
            if (ret != ErrorCode.NoError)
            {
                return ret;
            }
            // port_defined ACLs carry port ranges and go through AddAclPortsToFWSandbox. This
            // method stops here for that behavior, before any request is sent.
            if (string.Compare(callerBehavior, "port_defined", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                ret = ErrorCode.InvalidParameter;
                m_trace.Trace(LogSeverity.Informational, string.Format("Action: {0}, behavior is invalid: {1}, returning invalid parameter: {2}", "AddAclToSandbox", callerBehavior, ret));
                return ret;
            }

            reqList.Add(new TaggedString("rule_id", m_host.ReferenceId));
            reqList.Add(new TaggedString("rule_name", m_host.Name));
            XmlDocument xmlReq;
            XmlNode root;
            XmlHelper.CreateDocument("Request", out xmlReq, out root);
            this.AddTaggedStringList(reqList, root, "VariableList");

            ret = SetFirewallRequestInternal("AddAclToSandbox", 5404L, xmlReq.OuterXml);
            return ret;
        }

        /// <summary>
        /// Builds one port-defined ACL. Behavior is forced to port_defined, then
        /// ProcessPortParameters adds the port fields to the same list. The request uses the same
        /// operation code as a plain ACL, so the port pairs are what distinguish it.
        /// </summary>
        private int AddAclPortsInternal(string callerType, string callerAclValue, string callerPortType, string callerPortBehavior, string callerPortStart, string callerPortEnd)
        {
            int ret = ErrorCode.InvalidParameter; ;

            List<TaggedString> reqList = new List<TaggedString>();
            reqList.Add(new TaggedString("sandbox_id", m_host.ReferenceId));

            ret = ProcessACLParameters("AddAclPortsToFWSandbox", callerType, "port_defined", callerAclValue, reqList);
            if (ret != ErrorCode.NoError)
            {
                return ret;
            }

            ret = ProcessPortParameters("AddAclPortsToFWSandbox", callerPortType, callerPortBehavior, callerPortStart, callerPortEnd, reqList);
            if (ret == ErrorCode.NoError)
            {
                reqList.Add(new TaggedString("rule_id", m_host.ReferenceId));
                reqList.Add(new TaggedString("rule_name", m_host.Name));
                XmlDocument xmlReq;
                XmlNode root;
                XmlHelper.CreateDocument("Request", out xmlReq, out root);
                this.AddTaggedStringList(reqList, root, "VariableList");

                ret = SetFirewallRequestInternal("AddAclPortsToFWSandbox", 5404L, xmlReq.OuterXml);
            }
            return ret;
        }

        /// <summary>
        /// Same tcp/udp split as AddPortRuleToFWSandbox: two ACL entries, tcp first, with udp
        /// skipped when tcp fails. The ACL part is validated again on each pass.
        /// </summary>
        public int AddAclPortsToFWSandbox(string callerType, string callerAclValue, string callerPortType, string callerPortBehavior, string callerPortStart, string callerPortEnd)
        {
            int ret = ErrorCode.InvalidParameter;

            m_trace.Trace(LogSeverity.Informational, string.Format("Action: AddAclPortsToFWSandbox, request: ACL: type: {0}, acl value: {1}", callerType, callerAclValue));
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: AddAclPortsToFWSandbox, request: PORTS: type: {0}, behavior: {1}, start: {2}, end: {3}", callerPortType, callerPortBehavior, callerPortStart, callerPortEnd));

            if (string.Compare(callerPortType, PORT_TYPE_TCP_UDP, true) == 0)
            {
                ret = AddAclPortsInternal(callerType, callerAclValue, "tcp", callerPortBehavior, callerPortStart, callerPortEnd);
                if (ret == ErrorCode.NoError)
                {
                    ret = AddAclPortsInternal(callerType, callerAclValue, "udp", callerPortBehavior, callerPortStart, callerPortEnd);
                }
            }
            else
            {
                ret = AddAclPortsInternal(callerType, callerAclValue, callerPortType, callerPortBehavior, callerPortStart, callerPortEnd);
            }
            return ret;
        }

        /// <summary>
        /// Publishes the script's sandbox as a firewall with a caller-chosen id and name. Every
        /// check runs and traces even after an earlier one has failed, so one call logs all
        /// problems. Any failure leaves ret at InvalidParameter, and nothing is sent.
        /// </summary>
        public int PublishFWSandbox(string id, string name)
        {
            int ret = ErrorCode.NoError;

            m_trace.Trace(LogSeverity.Informational, string.Format("Action: PublishFWSandbox, id: {0}, name: {1}", id, name));

            if (string.IsNullOrEmpty(id))
            {
                ret = ErrorCode.InvalidParameter;
                m_trace.Trace(LogSeverity.Informational, string.Format("Action: PublishFWSandbox, id must be provided and unique, return invalid parameter, {0}", ret));
            }
            // The name must not equal a well-known display name, and the id must not equal a
            // well-known tag. This keeps scripts from shadowing the built-in firewalls.
            if (TaggedString.FindByValue(wellKnowFirewallNames, name) != null)
            {
                ret = ErrorCode.InvalidParameter;
                m_trace.Trace(LogSeverity.Informational, string.Format("Action: PublishFWSandbox, name conflicts with well known firewall, return invalid parameter, {0}", ret));
            }
            IList<TaggedString> nameConflict = TaggedString.FindByTag(wellKnowFirewallNames, id);
            if ((nameConflict != null) && (nameConflict.Count > 0))
            {
                ret = ErrorCode.InvalidParameter;
                m_trace.Trace(LogSeverity.Informational, string.Format("Action: PublishFWSandbox, id conflicts with well known firewall, return invalid parameter, {0}", ret));
            }

            if (ret == ErrorCode.NoError)
            {
                List<TaggedString> reqList = new List<TaggedString>();
                reqList.Add(new TaggedString("id", id));
                reqList.Add(new TaggedString("name", name));
                reqList.Add(new TaggedString("sandbox_id", m_host.ReferenceId));
                reqList.Add(new TaggedString("rule_id", m_host.ReferenceId));
                reqList.Add(new TaggedString("rule_name", m_host.Name));
                XmlDocument xmlReq;
                XmlNode root;
                XmlHelper.CreateDocument("Request", out xmlReq, out root);
                this.AddTaggedStringList(reqList, root, "VariableList");

                ret = SetFirewallRequestInternal("PublishFWSandbox", 5405L, xmlReq.OuterXml);
            }
            return ret;
        }

        /// <summary>
        /// The argument may be an id or a name, so it is checked against both the tags and the
        /// display names of the built-in firewalls. Those cannot be unpublished from a script.
        /// Other firewalls are named in the firewall pair, with operation 5407.
        /// </summary>
        public int UnpublishFirewall(string idOrName)
        {
            int ret = ErrorCode.NoError;

            m_trace.Trace(LogSeverity.Informational, string.Format("Action: UnpublishFirewall, {0}", idOrName));

            if (string.IsNullOrEmpty(idOrName))
            {
                ret = ErrorCode.InvalidParameter;
                m_trace.Trace(LogSeverity.Informational, string.Format("Action: UnpublishFirewall, id must be provided and unique, return invalid parameter, {0}", ret));
            }
            if (TaggedString.FindByValue(wellKnowFirewallNames, idOrName) != null)
            {
                ret = ErrorCode.InvalidParameter;
                m_trace.Trace(LogSeverity.Informational, string.Format("Action: UnpublishFirewall, well known firewall can not be unpublished, return invalid parameter, {0}", ret));
            }
            IList<TaggedString> nameConflict = TaggedString.FindByTag(wellKnowFirewallNames, idOrName);
            if ((nameConflict != null) && (nameConflict.Count > 0))
            {
                ret = ErrorCode.InvalidParameter;
                m_trace.Trace(LogSeverity.Informational, string.Format("Action: UnpublishFirewall, well known firewall can not be unpublished, return invalid parameter, {0}", ret));
            }

            if (ret == ErrorCode.NoError)
            {
                List<TaggedString> reqList = new List<TaggedString>();
                reqList.Add(new TaggedString("firewall", idOrName));
                reqList.Add(new TaggedString("rule_id", m_host.ReferenceId));
                reqList.Add(new TaggedString("rule_name", m_host.Name));
                XmlDocument xmlReq;
                XmlNode root;
                XmlHelper.CreateDocument("Request", out xmlReq, out root);
                this.AddTaggedStringList(reqList, root, "VariableList");

                ret = SetFirewallRequestInternal("UnpublishFirewall", 5407L, xmlReq.OuterXml);
            }
            return ret;
        }

        /// <summary>
        /// Binds a firewall to adapters matched by type, adapter id, friendly name or MAC, under a
        /// caller tag that RemoveFWRelationRule later uses. All checks run before a single decision
        /// to send. level is passed on as rule_level.
        /// </summary>
        public int AddFWRelationRule(string tag, int level, string firewallIdorName, string callerHardwareType, string callerAdapterId, string callerFriendlyName, string callerMacAddress)
        {
            int ret = ErrorCode.NoError;

            // hardwareType stays any when no type is given. A rule matched only by adapter id or
            // friendly name therefore sends the any adapter type.
            HardwareType hardwareType = HardwareType.any;
            PhysicalAddress macAddress = PhysicalAddress.None;

            m_trace.Trace(LogSeverity.Informational, string.Format("Action: AddRelationRule, firewall: {0}, adapter type: {1}, adapter Id: {2}, friendly Name: {3}", firewallIdorName, callerHardwareType, callerAdapterId, callerFriendlyName));

            if (string.IsNullOrEmpty(tag))
            {
                ret = ErrorCode.InvalidParameter;
                m_trace.Trace(LogSeverity.Informational, string.Format("Action: AddRelationRule, tag must be provided, return invalid parameter, {0}", ret));
            }
            if (string.IsNullOrEmpty(firewallIdorName))
            {
                ret = ErrorCode.InvalidParameter;
                m_trace.Trace(LogSeverity.Informational, string.Format("Action: AddRelationRule, firewallIdorName must be provided, return invalid parameter, {0}", ret));
            }
            // At least one of type, adapter id or friendly name is required. A MAC address alone
            // does not satisfy this check.
            if (string.IsNullOrEmpty(callerHardwareType) && string.IsNullOrEmpty(callerAdapterId) && string.IsNullOrEmpty(callerFriendlyName))
            {
                ret = ErrorCode.InvalidParameter;
                m_trace.Trace(LogSeverity.Informational, string.Format("Action: AddRelationRule, at least one of adapter type, adapter id or friendly name must be given, return invalid parameter, {0}", ret));
            }

            if (!string.IsNullOrEmpty(callerHardwareType))
            {
                hardwareType = (HardwareType)TagList.Find(CONST.AdapterTypeTags, callerHardwareType);
                if (hardwareType == HardwareType.none)
                {
                    ret = ErrorCode.InvalidParameter;
                    m_trace.Trace(LogSeverity.Informational, string.Format("Action: AddRelationRule, hardware type be a valid type, {0}, return invalid parameter, {1}", callerHardwareType, ret));
                }
            }
            // 0 is accepted as a level despite the trace wording. Only negative levels fail.
            if (level < 0)
            {
                ret = ErrorCode.InvalidParameter;
                m_trace.Trace(LogSeverity.Informational, string.Format("Action: AddRelationRule, level must be greater than 0, {0}, return invalid parameter, {1}", level, ret));
            }
            if (!string.IsNullOrEmpty(callerMacAddress))
            {
                macAddress = Helper.ConvertMacAddress(callerMacAddress);
                if (macAddress == PhysicalAddress.None)
                {
                    ret = ErrorCode.InvalidParameter;
                    m_trace.Trace(LogSeverity.Informational, string.Format("Action: AddRelationRule, Mac Address {0} could not be converted, return invalid parameter, {1}", callerMacAddress, ret));
                 }
            }
            
            if (ret == ErrorCode.NoError)
            {
                // A well-known display name is swapped for its tag. Example: "all closed" is sent
                // as that entry's tag. Any other text, including a tag, is sent unchanged.
                TaggedString conflict = TaggedString.FindByValue(wellKnowFirewallNames, firewallIdorName);
                if (conflict != null)
                {
                    firewallIdorName = conflict.Tag;
                }

                List<TaggedString> reqList = new List<TaggedString>();
                reqList.Add(new TaggedString("tag", tag));
                reqList.Add(new TaggedString("firewall_name_or_id", firewallIdorName));
                reqList.Add(new TaggedString("adapter_type", TagList.Find(HDCPolicy.HardwareTypeTags, (int)hardwareType)));
                // Adapter id, friendly name and MAC are optional and are added only when present.
                // The MAC is sent in the form Helper.PhysicalAddressToString gives, not the
                // caller's spelling.
                if (!string.IsNullOrEmpty(callerAdapterId))
                {
                    reqList.Add(new TaggedString("adapter_id", callerAdapterId));
                }
                if (!string.IsNullOrEmpty(callerFriendlyName))
                {
                    reqList.Add(new TaggedString("friendly_name", callerFriendlyName));
                }
                if (macAddress != PhysicalAddress.None)
                {
                    reqList.Add(new TaggedString("mac_address", Helper.PhysicalAddressToString(macAddress)));
                }
                reqList.Add(new TaggedString("rule_id", m_host.ReferenceId));
                reqList.Add(new TaggedString("rule_name", m_host.Name));
                reqList.Add(new TaggedString("rule_level", level.ToString()));
                XmlDocument xmlReq;
                XmlNode root;
                XmlHelper.CreateDocument("Request", out xmlReq, out root);
                this.AddTaggedStringList(reqList, root, "VariableList");

                ret = SetFirewallRequestInternal("AddRelationRule", 5406L, xmlReq.OuterXml);
            }
            return ret;
        }

        /// <summary>
        /// Removes relation rules registered under tag with operation 5408. An empty tag is refused
        /// without sending. Whether the tag exists is not checked here.
        /// </summary>
        public int RemoveFWRelationRule(string tag)
        {
            int ret = ErrorCode.NoError;

            m_trace.Trace(LogSeverity.Informational, string.Format("Action: RemoveFWRelationRule, removing tag: {0}", tag));

            if (string.IsNullOrEmpty(tag))
            {
                ret = ErrorCode.InvalidParameter;
                m_trace.Trace(LogSeverity.Informational, string.Format("Action: RemoveFWRelationRule, tag must be provided, return invalid parameter, {0}", ret));
            }

            if (ret == ErrorCode.NoError)
            {
                List<TaggedString> reqList = new List<TaggedString>();
                reqList.Add(new TaggedString("tag", tag));
                reqList.Add(new TaggedString("rule_id", m_host.ReferenceId));
                reqList.Add(new TaggedString("rule_name", m_host.Name));
                XmlDocument xmlReq;
                XmlNode root;
                XmlHelper.CreateDocument("Request", out xmlReq, out root);
                this.AddTaggedStringList(reqList, root, "VariableList");

                ret = SetFirewallRequestInternal("RemoveFWRelationRule", 5408L, xmlReq.OuterXml);
            }
            return ret;
        }

        /// <summary>
        /// Sets traffic monitoring enforcement. -1 is passed to TagList.Find as the result for an
        /// unmatched tag, and a setting equal to badValue is refused before anything is built. The
        /// setting is wrapped in a ScriptEnforcementValue carrying the script's id and name.
        /// </summary>
        public int SetTrafficMonitor(string enforcement)
        {
            ScriptEnforcement setting = (ScriptEnforcement)TagList.Find(ScriptEnforcementValue.EnforcementTags, enforcement, -1);
            if (setting == ScriptEnforcement.badValue)
            {
                m_trace.Trace(LogSeverity.Error, string.Format("Action: SetTrafficMonitor, enforcement of {0}, not supported returning invalid parameter: {1}", enforcement, ErrorCode.InvalidParameter));
                return ErrorCode.InvalidParameter;
            }
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: SetTrafficMonitor, request {0}", TagList.Find(ScriptEnforcementValue.EnforcementTags, (int)setting)));

            ScriptOpEvent fwEvent = new ScriptOpEvent(12L, eSensitivity.important, DALTALIXFeature.Firewall,
                                                        5409L, m_host.ReferenceId);

            ScriptEnforcementValue data = new ScriptEnforcementValue();
            data.Update(setting, m_host.ReferenceId, m_host.Name);
            data.Name = "Traffice Monitor";
            fwEvent.data = data.ToXml();

            ResponseToRequest resp = new ResponseToRequest(m_act.ThrowEvent(fwEvent));
            int ret = resp.Error;
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: SetTrafficMonitor, return {0}", ret));
            return ret;
        }

        /// <summary>
        /// Example: 4 or 1441 returns InvalidParameter without sending. Any value from 5 to 1440
        /// minutes is wrapped in a ScriptIntValue and sent with operation 5410.
        /// </summary>
        public int SetTrafficMonitorTimeout(int timeOutMinutes)
        {
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: SetTrafficMonitorTimeout, request {0}", timeOutMinutes));

            if ((timeOutMinutes < 5) || (timeOutMinutes > 1440))
            {
                m_trace.Trace(LogSeverity.Error, string.Format("Action: SetTrafficMonitor, timeout of {0}, is out of range (5..1440), returning, invalid parameter: {1}", timeOutMinutes, ErrorCode.InvalidParameter));
                return ErrorCode.InvalidParameter;
            }

            ScriptOpEvent fwEvent = new ScriptOpEvent(12L, eSensitivity.important, DALTALIXFeature.Firewall,
                                                        5410L, m_host.ReferenceId);

            ScriptIntValue data = new ScriptIntValue();
            data.Update(timeOutMinutes, m_host.ReferenceId, m_host.Name);
            data.Name = "Traffice Monitor Timeout";
            fwEvent.data = data.ToXml();

            ResponseToRequest resp = new ResponseToRequest(m_act.ThrowEvent(fwEvent));
            int ret = resp.Error;
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: SetTrafficMonitorTimeout, return {0}", ret));
            return ret;
        }

        /// <summary>
        /// Works only on the host's in-memory list; no event is sent. The first group whose id
        /// matches without regard to case is removed. An unknown id still returns NoError.
        /// </summary>
        public int DeleteTrafficMatchGroup(string id)
        {
            FWTrafficMatchGroup deleteGroup = null;
            foreach (FWTrafficMatchGroup group in m_host.TrafficMatchList)
            {
                if (string.Compare(id, group.Id, StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    deleteGroup = group;
                    break;
                }
            }
            if (deleteGroup != null)
            {
                m_host.TrafficMatchList.Remove(deleteGroup);
            }
            return ErrorCode.NoError;
        }

        /// <summary>
        /// Adds one match to the named group in m_host.TrafficMatchList, creating the group on
        /// first use. The match is stored, not sent. All checks run and trace before the single
        /// decision. -1 is accepted for etherType, ipProtocol and port and is stored as is.
        /// </summary>
        public int AddTrafficMatch(string groupId, int withinSeconds, string callerHardwareType, string callerAdapterId, string callerMacAddress, int etherType, string ipAddress, int ipProtocol, int port)
        {
            int ret = ErrorCode.NoError;

            HardwareType hardwareType = HardwareType.none;
            PhysicalAddress macAddress = PhysicalAddress.None;

            m_trace.Trace(LogSeverity.Informational, string.Format("Action: AddTrafficMatch, group: {0}, adapter type: {1}, adapter Id: {2}, mac Address: {3}, etherType: {4}, ipAddress(Range): {5}, ipProtocol: {6}, ipPort: {7}", groupId, callerHardwareType, callerAdapterId, callerMacAddress, etherType, ipAddress, ipProtocol, port));

            // Example: 0 or 86401 fails. The window is one second up to 86400 seconds.
            if ((withinSeconds < 1) || (withinSeconds > 86400))
            {
                ret = ErrorCode.InvalidParameter;
                m_trace.Trace(LogSeverity.Informational, string.Format("Action: AddTrafficMatch, withinSeconds is out of bounds, {0}, range (1- 86400) return invalid parameter, {1}", withinSeconds, ret));
            }
            // Only any, wireless and wired pass. An empty type leaves hardwareType at none, which
            // the mapping below turns into adapterType.all.
            if (!string.IsNullOrEmpty(callerHardwareType))
            {
                hardwareType = (HardwareType)TagList.Find(CONST.AdapterTypeTags, callerHardwareType);
                if ((hardwareType != HardwareType.any) && (hardwareType != HardwareType.wireless) && (hardwareType != HardwareType.wired))
                {
                    ret = ErrorCode.InvalidParameter;
                    m_trace.Trace(LogSeverity.Informational, string.Format("Action: AddRelationRule, hardware type be a valid type, {0}, return invalid parameter, {1}", callerHardwareType, ret));
                }
            }

            if (!string.IsNullOrEmpty(callerMacAddress))
            {
                macAddress = Helper.ConvertMacAddress(callerMacAddress);
                if (macAddress == PhysicalAddress.None)
                {
                    ret = ErrorCode.InvalidParameter;
                    m_trace.Trace(LogSeverity.Informational, string.Format("Action: AddRelationRule, Mac Address {0} could not be converted, return invalid parameter, {1}", callerMacAddress, ret));
                }
            }

            // Except for -1, etherType must be above 1500 and at most 65535. Example: 1500 fails
            // and 1536 passes.
            if (etherType != -1)
            {
                if ((etherType <= 1500) || (etherType > 65535))
                {
                    ret = ErrorCode.InvalidParameter;
                    m_trace.Trace(LogSeverity.Informational, string.Format("Action: AddTrafficMatch, etherType is out of bounds, {0}, range ({1}- {2}) return invalid parameter, {3}", etherType, (ushort)1500, 65535, ret));
                }
            }
            // ipProtocol allows -1..255 and port allows -1..65535, one step wider than the ranges
            // shown in the traces.
            if ((ipProtocol < -1) || (ipProtocol > 255))
            {
                ret = ErrorCode.InvalidParameter;
                m_trace.Trace(LogSeverity.Informational, string.Format("Action: AddTrafficMatch, ipProtocol is out of bounds, {0}, range ({1}- {2}) return invalid parameter, {3}", ipProtocol, 0, 255, ret));
            }
            if ((port < -1) || (port > 65535))
            {
                ret = ErrorCode.InvalidParameter;
                m_trace.Trace(LogSeverity.Informational, string.Format("Action: AddTrafficMatch, port is out of bounds, {0}, range ({1}- {2}) return invalid parameter, {3}", port, 0, 65535, ret));
            }
            if (ret == ErrorCode.NoError)
            {
                TrafficMatch match = new TrafficMatch();
                match.within = withinSeconds;
                // Maps the hardware type onto the match's adapter type. Any other value, including
                // any and none, becomes adapterType.all.
                if (hardwareType == HardwareType.wired)
                {
                    match.AdapterType = adapterType.wired;
                }
                else if (hardwareType == HardwareType.wireless)
                {
                    match.AdapterType= adapterType.wireless;
                }
                else if (hardwareType == HardwareType.virtualAdapter)
                {
                    match.AdapterType = adapterType.virtualAdapter;
                }
                else
                {
                    match.AdapterType = adapterType.all;
                }
                match.AdapterId = callerAdapterId;
                match.macAddress = macAddress;
                match.ethertype = etherType;
                match.ipAddress = ipAddress;
                match.ipProtocol = ipProtocol;
                match.port = port;

                // Group ids compare without regard to case, so "Home" and "home" feed the same
                // group. A new group keeps the spelling of the call that created it.
                FWTrafficMatchGroup group = null;
                foreach (FWTrafficMatchGroup grp in m_host.TrafficMatchList)
                {
                    if (string.Compare(groupId, grp.Id, StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        group = grp;
                        break;
                    }
                }
                if (group == null)
                {
                    group = new FWTrafficMatchGroup(groupId);
                    m_host.TrafficMatchList.Add(group);
                }
                group.MatchList.Add(match);
            }
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: AddTrafficMatch, returning: {0}", ret));

            return ret;
        }

        /// <summary>
        /// Wi-Fi setters share one shape: look up the setting, wrap it with the script identity
        /// under a fixed Name, send it with the Wi-Fi feature and an operation code, and return the
        /// reply's error code. Ad hoc uses operation 5200.
        /// </summary>
        public int SetAdHocEnforcement(String enforcement)
        {
            ScriptEnforcement setting = (ScriptEnforcement)TagList.Find(ScriptEnforcementValue.EnforcementTags, enforcement);
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: SetAdHocEnforcement, request {0}", TagList.Find(ScriptEnforcementValue.EnforcementTags, (int)setting)));

            ScriptOpEvent wifiEvent = new ScriptOpEvent(12L, eSensitivity.important, DALTALIXFeature.WiFi,
                5200L, m_host.ReferenceId);

            ScriptEnforcementValue data = new ScriptEnforcementValue();
            data.Update(setting, m_host.ReferenceId, m_host.Name);
            data.Name = "AdHoc";
            wifiEvent.data = data.ToXml();

            ResponseToRequest resp = new ResponseToRequest(m_act.ThrowEvent(wifiEvent));
            int ret = resp.Error;
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: SetAdHocEnforcement, return {0}", ret));
            return ret;
        }

        /// <summary>
        /// Connection blocking uses operation 5201 and the same enforcement tags as the ad hoc
        /// setting.
        /// </summary>
        public int SetBlockWiFiConnectionsEnforcement(string enforcement)
        {
            ScriptEnforcement setting = (ScriptEnforcement)TagList.Find(ScriptEnforcementValue.EnforcementTags, enforcement);
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: SetWiFiBlockConnectionsEnforcement, request {0}", TagList.Find(ScriptEnforcementValue.EnforcementTags, (int)setting)));

            ScriptOpEvent wifiEvent = new ScriptOpEvent(12L, eSensitivity.important, DALTALIXFeature.WiFi,
                5201L, m_host.ReferenceId);

            ScriptEnforcementValue data = new ScriptEnforcementValue();
            data.Update(setting, m_host.ReferenceId, m_host.Name);
            data.Name = "Block Connections";
            wifiEvent.data = data.ToXml();

            ResponseToRequest resp = new ResponseToRequest(m_act.ThrowEvent(wifiEvent));
            int ret = resp.Error;
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: SetWiFiBlockConnectionsEnforcement, return {0}", ret));
            return ret;
        }

        /// <summary>
        /// Signal level uses its own SignalLevel tag table and operation 5204.
        /// </summary>
        public int SetMinimumWiFiSignalLevelEnforcement(string enforcement)
        {
            SignalLevel setting = (SignalLevel)TagList.Find(ScriptSignalLevelValue.SignalLevelTagList, enforcement);
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: SetMinimumWiFiSignalLevelEnforcement, request {0}", TagList.Find(ScriptSignalLevelValue.SignalLevelTagList, (int)setting)));

            ScriptOpEvent wifiEvent = new ScriptOpEvent(12L, eSensitivity.important, DALTALIXFeature.WiFi,
                5204L, m_host.ReferenceId);

            ScriptSignalLevelValue data = new ScriptSignalLevelValue();
            data.Update(setting, m_host.ReferenceId, m_host.Name);
            data.Name = "Signal Level";
            wifiEvent.data = data.ToXml();

            ResponseToRequest resp = new ResponseToRequest(m_act.ThrowEvent(wifiEvent));
            int ret = resp.Error;
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: SetMinimumWiFiSignalLevelEnforcement, return {0}", ret));
            return ret;
        }

        /// <summary>
        /// Security level uses the SecurityLevel tag table and operation 5203.
        /// </summary>
        public int SetMinimumWiFiSecurityLevelEnforcement(string enforcement)
        {
            SecurityLevel setting = (SecurityLevel)TagList.Find(ScriptSecurityLevelValue.SecurityLevelTagList, enforcement);
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: SetMinimumWiFiSecurityLevelEnforcement, request {0}", TagList.Find(ScriptSecurityLevelValue.SecurityLevelTagList, (int)setting)));

            ScriptOpEvent wifiEvent = new ScriptOpEvent(12L, eSensitivity.important, DALTALIXFeature.WiFi,
                5203L, m_host.ReferenceId);

            ScriptSecurityLevelValue data = new ScriptSecurityLevelValue();
            data.Update(setting, m_host.ReferenceId, m_host.Name);
            data.Name = "Security Level";
            wifiEvent.data = data.ToXml();

            ResponseToRequest resp = new ResponseToRequest(m_act.ThrowEvent(wifiEvent));
            int ret = resp.Error;
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: SetMinimumWiFiSecurityLevelEnforcement, return {0}", ret));
            return ret;
        }

        /// <summary>
        /// Sets removable-volume access for one volume type with operation 5300. Types whose tag is
        /// 0 or 1 throw ArgumentOutOfRangeException, so the script sees an exception rather than an
        /// error code.
        /// </summary>
        public int SetVolumeEnforcement(string userType, string enforcement)
        {
            int userTag = TagList.Find(ScriptVolumeAccessValue.VolumeTypeTags, userType);

            if (userTag == 0 || userTag == 1)
            {
                throw new ArgumentOutOfRangeException("userType");
            }

            // -1 is the result TagList.Find returns when the enforcement text is unmatched.
            VolumeAccess setting = (VolumeAccess)TagList.Find(ScriptVolumeAccessValue.VolumeAccessTags, enforcement, -1);

            // The type text is rebuilt from its tag, so logs and XML use the table's spelling
            // instead of the caller's.
            string vTag = TagList.Find(ScriptVolumeAccessValue.VolumeTypeTags, userTag);

            m_trace.Trace(LogSeverity.Informational, string.Format("Action: SetVolumeEnforcement, {0}, request {1}", vTag, TagList.Find(ScriptVolumeAccessValue.VolumeAccessTags, (int)setting)));

            ScriptOpEvent volumeEvent = new ScriptOpEvent(12L, eSensitivity.important, DALTALIXFeature.Volume,
                5300L, m_host.ReferenceId);

            ScriptVolumeAccessValue data = new ScriptVolumeAccessValue(userTag, vTag);
            data.Update(setting, m_host.ReferenceId, m_host.Name);
            volumeEvent.data = data.ToXml();

            ResponseToRequest resp = new ResponseToRequest(m_act.ThrowEvent(volumeEvent));
            int ret = resp.Error;
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: SetVolumeEnforcement, {0}, return {1}", vTag, ret));
            return ret;
        }


        /// <summary>
        /// Sets the autoplay policy with operation 5301 under the volume feature. The -1 argument
        /// is TagList.Find's result for an unmatched tag.
        /// </summary>
        public int SetAutoPlayEnforcement(string enforcement)
        {
            AutoPlayAccess setting = (AutoPlayAccess)TagList.Find(ScriptAutoPlayValue.AutoPlayTags, enforcement, -1);

            m_trace.Trace(LogSeverity.Informational, string.Format("Action: SetAutoPlayEnforcement, request {0}", TagList.Find(ScriptAutoPlayValue.AutoPlayTags, (int)setting)));

            ScriptOpEvent volumeEvent = new ScriptOpEvent(12L, eSensitivity.important, DALTALIXFeature.Volume,
                5301L, m_host.ReferenceId);

            ScriptAutoPlayValue data = new ScriptAutoPlayValue();
            data.Update(setting, m_host.ReferenceId, m_host.Name);
            volumeEvent.data = data.ToXml();

            ResponseToRequest resp = new ResponseToRequest(m_act.ThrowEvent(volumeEvent));
            int ret = resp.Error;
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: SetAutoPlayEnforcement, return {0}", ret));
            return ret;
        }


        /// <summary>
        /// Sets the USB/CD pairing enforcement with operation 5302, using the common enforcement
        /// tags.
        /// </summary>
        public int SetPairUSBCDEnforcement(string enforcement)
        {
            ScriptEnforcement setting = (ScriptEnforcement)TagList.Find(ScriptEnforcementValue.EnforcementTags, enforcement);

            m_trace.Trace(LogSeverity.Informational, string.Format("Action: SetPairUSBCDEnforcement, request {0}", TagList.Find(ScriptEnforcementValue.EnforcementTags, (int)setting)));

            ScriptOpEvent volumeEvent = new ScriptOpEvent(12L, eSensitivity.important, DALTALIXFeature.Volume,
                5302L, m_host.ReferenceId);

            ScriptEnforcementValue data = new ScriptEnforcementValue();
            data.Update(setting, m_host.ReferenceId, m_host.Name);
            volumeEvent.data = data.ToXml();

            ResponseToRequest resp = new ResponseToRequest(m_act.ThrowEvent(volumeEvent));
            int ret = resp.Error;
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: SetPairUSBCDEnforcement, return {0}", ret));
            return ret;
        }

        /// <summary>
        /// PnP volume rules go in a plain OpEvent with operation 3003. A one-rule list is written
        /// under the base document's last child. Add, remove and clear differ only in the rule's
        /// operation and access.
        /// </summary>
        public int AddVolumePnPPolicy(string pnpId, string enforcement)
        {
            m_trace.Trace(LogSeverity.Informational, String.Format("Action: AddVolumePnpPolicy, request {0} - {1} ", enforcement, pnpId));

            VolumeAccess setting = (VolumeAccess)TagList.Find(ScriptVolumeAccessValue.VolumeAccessTags, enforcement, -1);

            VolumePnPRule rule = new VolumePnPRule(m_host.ReferenceId, m_host.Name, RuleOperation.add, pnpId, setting);

            OpEvent volumeEvent = new OpEvent(19L, eSensitivity.important, DALTALIXFeature.Volume,
                3003L, m_host.ReferenceId);

            XmlDocument xdoc = OpEvent.BaseXmlDoc();

            VolumePnPRule.AddXml(new List<VolumePnPRule>() { rule }, xdoc.LastChild);

            volumeEvent.data = xdoc.OuterXml;

            ResponseToRequest resp = new ResponseToRequest(m_act.ThrowEvent(volumeEvent));
            int ret = resp.Error;
            m_trace.Trace(LogSeverity.Informational, String.Format("Action: AddVolumePnpPolicy, return {0}", ret));
            return ret;
        }

        public int RemoveVolumePnPPolicy(string pnpId)
        {
            m_trace.Trace(LogSeverity.Informational, String.Format("Action: RemoveVolumePnpPolicy, request {0}", pnpId));

            // A remove needs no access of its own, so Inherit fills that slot. Only the PnP id
            // picks the rule.
            VolumePnPRule rule = new VolumePnPRule(m_host.ReferenceId, m_host.Name, RuleOperation.remove, pnpId, VolumeAccess.Inherit);

            OpEvent volumeEvent = new OpEvent(19L, eSensitivity.important, DALTALIXFeature.Volume,
                3003L, m_host.ReferenceId);

            XmlDocument xdoc = OpEvent.BaseXmlDoc();

            VolumePnPRule.AddXml(new List<VolumePnPRule>() { rule }, xdoc.LastChild);

            volumeEvent.data = xdoc.OuterXml;

            ResponseToRequest resp = new ResponseToRequest(m_act.ThrowEvent(volumeEvent));
            int ret = resp.Error;
            m_trace.Trace(LogSeverity.Informational, String.Format("Action: RemoveVolumePnpPolicy, return {0}", ret));
            return ret;
        }

        public int ClearVolumePnPPolicy()
        {
            m_trace.Trace(LogSeverity.Informational, String.Format("Action: ClearVolumePnpPolicy, request"));

            // A clear names no PnP id. Only the operation and the script's rule identity are set
            // on an otherwise default rule.
            VolumePnPRule rule = new VolumePnPRule();
            rule.Operation =  RuleOperation.clear;
            rule.RuleId = m_host.ReferenceId;
            rule.RuleName = m_host.Name;

            OpEvent volumeEvent = new OpEvent(19L, eSensitivity.important, DALTALIXFeature.Volume,
                3003L, m_host.ReferenceId);

            XmlDocument xdoc = OpEvent.BaseXmlDoc();

            VolumePnPRule.AddXml(new List<VolumePnPRule>() { rule }, xdoc.LastChild);
            volumeEvent.data = xdoc.OuterXml;

            ResponseToRequest resp = new ResponseToRequest(m_act.ThrowEvent(volumeEvent));
            int ret = resp.Error;
            m_trace.Trace(LogSeverity.Informational, String.Format("Action: ClearVolumePnpPolicy, return {0}", ret));
            return ret;
        }

        /// <summary>
        /// Routes network adapter types (wired, wireless, modem, bridge) to the adapter feature
        /// with operation 5000, and every other type to the hardware feature with 5100. An unknown
        /// type throws ArgumentOutOfRangeException.
        /// </summary>
        public int SetHardwareEnforcement(string userType, string enforcement)
        {
            HardwareType tType = (HardwareType)TagList.Find(ScriptHardwareAccessValue.HardwareTypeTags, userType);
            if (tType == HardwareType.none)
            {
                throw new ArgumentOutOfRangeException("userType");
            }

            long eventId;
            DALTALIXFeature feature;

            if (tType == HardwareType.wired || tType == HardwareType.wireless || tType == HardwareType.modem || tType == HardwareType.bridge)
            {
                feature = DALTALIXFeature.Adapter;
                eventId = 5000L;
            }
            else
            {
                feature = DALTALIXFeature.Hardware;
                eventId = 5100L;
            }

            int ret;
            // ports is expanded into serial then parallel. Parallel is skipped when serial fails,
            // and the first failing code is returned.
            if (tType == HardwareType.ports)
            {
                ret = SendSetHardwareEnf(enforcement, eventId, feature, HardwareType.serialPort);
                if (ret == ErrorCode.NoError)
                {
                    ret = SendSetHardwareEnf(enforcement, eventId, feature, HardwareType.parallelPort);
                }
            }
            else
            {
                ret = SendSetHardwareEnf(enforcement, eventId, feature, tType);
            }
            return ret;
        }

        /// <summary>
        /// Sends one hardware access setting. The access is decoded from the script's access tags,
        /// but the trace names it through HDCPolicy's tags. The value is wrapped with the hardware
        /// type, its tag and the script identity.
        /// </summary>
        private int SendSetHardwareEnf(string enforcement, long op, DALTALIXFeature feature, HardwareType hType)
        {
            HardwareAccess type = (HardwareAccess)TagList.Find(ScriptHardwareAccessValue.HardwareAccessTags, enforcement);

            String hTag = TagList.Find(HDCPolicy.HardwareTypeTags, (int)hType);

            m_trace.Trace(LogSeverity.Informational, string.Format("Action: SetHardwareEnforcement, {0}, request {1}", hTag, TagList.Find(HDCPolicy.HardwareAccessTags, (int)type)));

            ScriptOpEvent hdcEvent = new ScriptOpEvent(12L, eSensitivity.important, feature, op, m_host.ReferenceId);

            ScriptHardwareAccessValue data = new ScriptHardwareAccessValue(hType, hTag);
            data.Update(type, m_host.ReferenceId, m_host.Name);
            hdcEvent.data = data.ToXml();

            ResponseToRequest resp = new ResponseToRequest(m_act.ThrowEvent(hdcEvent));
            int ret = resp.Error;
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: SetHardwareEnforcement, {0}, return {1}", hTag, ret));
            return ret;
        }

        /// <summary>
        /// Requires a device class. The class becomes a GUID when it parses as one; otherwise
        /// devClassGuid stays Empty and callers store the text as a class name. The interface is
        /// optional, but when given it must be a GUID, or ArgumentException is thrown with the
        /// parse error inside.
        /// </summary>
        private void ValidateDeviceClass(string deviceClass, string deviceInterface, out Guid devClassGuid, out Guid devClassInfGuid)
        {
            devClassInfGuid = Guid.Empty;
            devClassGuid = Guid.Empty;
            if (string.IsNullOrEmpty(deviceClass))
            {
                throw new ArgumentException("Cannot be null or empty", "deviceClass");
            }
            try
            {
                if (!string.IsNullOrEmpty(deviceInterface))
                {
                    devClassInfGuid = new Guid(deviceInterface);
                }
            }
            catch (FormatException ex)
            {
                throw new ArgumentException("Invalid argument", "deviceInterface", ex);
            }
            try
            {
                devClassGuid = new Guid(deviceClass);
            }
            catch (FormatException)
            {
                // can't convert that means it's a name
            }
        }

        /// <summary>
        /// Adds a PnP id to the device-disable rules with operation 2005 under the framework
        /// feature. The reply is discarded and nothing is returned.
        /// </summary>
        public void DisableDeviceAddByPNP(string pnpId)
        {
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: DisableDeviceAddByPNP, request {0}", pnpId));

            List<PnPRule> rules = new List<PnPRule>();
            PnPRule pnpRule = new PnPRule(m_host.ReferenceId, m_host.Name, pnpId, string.Empty);
            pnpRule.Operation =  RuleOperation.add;
            rules.Add(pnpRule);

            XmlDocument xdoc = OpEvent.BaseXmlDoc();

            PnPRule.AddXml(rules, DALTALIXFeature.All, xdoc.LastChild);

            OpEvent pnpEvent = new OpEvent(19L, eSensitivity.important, DALTALIXFeature.Framework,
                2005L, m_host.ReferenceId);
            pnpEvent.data = xdoc.OuterXml;

            m_act.ThrowEvent(pnpEvent);
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: DisableDeviceAddByPNP, return {0}", pnpId));
        }

        /// <summary>
        /// Same request as the add, with the remove operation for that PnP id.
        /// </summary>
        public void DisableDeviceRemoveByPNP(string pnpId)
        {
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: DisableDeviceRemoveByPNP, request {0}", pnpId));

            List<PnPRule> rules = new List<PnPRule>();
            PnPRule pnpRule = new PnPRule(m_host.ReferenceId, m_host.Name, pnpId, string.Empty);
            pnpRule.Operation =  RuleOperation.remove;
            rules.Add(pnpRule);

            XmlDocument xdoc = OpEvent.BaseXmlDoc();

            PnPRule.AddXml(rules, DALTALIXFeature.All, xdoc.LastChild);

            OpEvent pnpEvent = new OpEvent(19L, eSensitivity.important, DALTALIXFeature.Framework,
                2005L, m_host.ReferenceId);
            pnpEvent.data = xdoc.OuterXml;

            m_act.ThrowEvent(pnpEvent);
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: DisableDeviceRemoveByPNP, return {0}", pnpId));
        }

        /// <summary>
        /// Clear rule with no PnP id. It carries only the script's rule identity.
        /// </summary>
        public void DisableDeviceClearPolicy()
        {
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: DisableDeviceClearPolicy, request"));

            List<PnPRule> rules = new List<PnPRule>();
            PnPRule pnpRule = new PnPRule(m_host.ReferenceId, m_host.Name, string.Empty, string.Empty);
            pnpRule.Operation =  RuleOperation.clear;
            rules.Add(pnpRule);

            XmlDocument xdoc = OpEvent.BaseXmlDoc();

            PnPRule.AddXml(rules, DALTALIXFeature.All, xdoc.LastChild);

            OpEvent pnpEvent = new OpEvent(19L, eSensitivity.important, DALTALIXFeature.Framework,
                2005L, m_host.ReferenceId);
            pnpEvent.data = xdoc.OuterXml;

            m_act.ThrowEvent(pnpEvent);
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: DisableDeviceClearPolicy, return"));
        }

        /// <summary>
        /// Adds a device-class disable rule with operation 2008. A GUID class goes in
        /// osDeviceClass. A non-GUID class leaves that field Empty and is sent as
        /// osDeviceClassName. startsWith is passed through without checks, and ValidateDeviceClass
        /// may throw before anything is sent.
        /// </summary>
        public void DisableDeviceClassAdd(string deviceClass, string deviceInterface, string startsWith)
        {
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: DisableDeviceClassAdd, request class {0}, interface: {1}, startsWith", deviceClass, deviceInterface, startsWith));

            Guid infGuid;
            Guid classGuid;
            ValidateDeviceClass(deviceClass, deviceInterface, out classGuid, out infGuid);

            List<DeviceClassRule> rules = new List<DeviceClassRule>();
            DeviceClassRule deviceClassRule = new DeviceClassRule(m_host.ReferenceId, m_host.Name, string.Empty);
            deviceClassRule.osDeviceInterface = infGuid;
            deviceClassRule.osDeviceClass = classGuid;
            // An Empty class GUID means ValidateDeviceClass could not parse the text, so the text
            // itself is kept as the name.
            if (classGuid == Guid.Empty)
            {
                deviceClassRule.osDeviceClassName = deviceClass;
            }
            deviceClassRule.StartsWith = startsWith;
            deviceClassRule.Operation = RuleOperation.add;
            rules.Add(deviceClassRule);

            XmlDocument xdoc = OpEvent.BaseXmlDoc();

            DeviceClassRule.AddXml(rules, xdoc.LastChild);

            OpEvent pnpEvent = new OpEvent(19L, eSensitivity.important, DALTALIXFeature.Framework,
                2008L, m_host.ReferenceId);
            pnpEvent.data = xdoc.OuterXml;

            m_act.ThrowEvent(pnpEvent);
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: DisableDeviceClassAdd, return"));
        }

        /// <summary>
        /// Mirror of DisableDeviceClassAdd with the remove operation. Rules are identified by the
        /// same class, interface and startsWith fields.
        /// </summary>
        public void DisableDeviceClassRemove(string deviceClass, string deviceInterface, string startsWith)
        {
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: DisableDeviceClassRemove, request class {0}, interface: {1}, startsWith", deviceClass, deviceInterface, startsWith));

            Guid infGuid;
            Guid classGuid;
            ValidateDeviceClass(deviceClass, deviceInterface, out classGuid, out infGuid);

            List<DeviceClassRule> rules = new List<DeviceClassRule>();
            DeviceClassRule deviceClassRule = new DeviceClassRule(m_host.ReferenceId, m_host.Name, string.Empty);
            deviceClassRule.osDeviceInterface = infGuid;
            deviceClassRule.osDeviceClass = classGuid;
            if (classGuid == Guid.Empty)
            {
                deviceClassRule.osDeviceClassName = deviceClass;
            }
            deviceClassRule.StartsWith = startsWith;
            deviceClassRule.Operation = RuleOperation.remove;
            rules.Add(deviceClassRule);

            XmlDocument xdoc = OpEvent.BaseXmlDoc();

            DeviceClassRule.AddXml(rules,xdoc.LastChild);

            OpEvent pnpEvent = new OpEvent(19L, eSensitivity.important, DALTALIXFeature.Framework,
                2008L, m_host.ReferenceId);
            pnpEvent.data = xdoc.OuterXml;

            m_act.ThrowEvent(pnpEvent);
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: DisableDeviceClassRemove, return"));
        }

        /// <summary>
        /// Clear rule naming no class or interface, sent with operation 2008.
        /// </summary>
        public void DisableDeviceClassClearPolicy()
        {
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: DisableDeviceClassClearPolicy, request"));

            List<DeviceClassRule> rules = new List<DeviceClassRule>();

            DeviceClassRule deviceClassRule = new DeviceClassRule(m_host.ReferenceId, m_host.Name, string.Empty);
            deviceClassRule.Operation = RuleOperation.clear;
            rules.Add(deviceClassRule);

            XmlDocument xdoc = OpEvent.BaseXmlDoc();

            DeviceClassRule.AddXml(rules, xdoc.LastChild);

            OpEvent pnpEvent = new OpEvent(19L, eSensitivity.important, DALTALIXFeature.Framework,
                2008L, m_host.ReferenceId);
            pnpEvent.data = xdoc.OuterXml;

            m_act.ThrowEvent(pnpEvent);
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: DisableDeviceClassClearPolicy, return"));
        }

        #endregion

        #region Script Commands exposed to scripts
        /// <summary>
        /// Keeps the host, sink and trace for the object's lifetime. Every command depends on all
        /// three being non-null.
        /// </summary>
        public ActiveScriptAction(ActiveHostThread host, IScriptAction action, IScriptTrace trace)
        {
            this.m_host = host;
            this.m_act = action;
            this.m_trace = trace;
        }

        /// <summary>
        /// Writes the script's text to the log at Debug level and always returns 0.
        /// </summary>
        [SkipStack]
        public int Trace(string msg)
        {
            m_trace.Trace(LogSeverity.Debug, string.Format("Action: Trace: {0}", msg));
            return 0;
        }

        /// <summary>
        /// Waits in 250 ms steps until the deadline passes or the host begins shutting down, so a
        /// stopping agent is not held by a long script sleep. Example: 1000 ms takes about four
        /// steps, 100 ms still waits one full 250 ms step, and zero or negative returns at once.
        /// Always returns 0.
        /// </summary>
        public int Sleep(int millisec)
        {
            m_trace.Trace(LogSeverity.Informational, String.Format("Action: Sleep: {0} ms", millisec));
            DateTime then = DateTime.Now.AddMilliseconds(millisec);
            while ((then > DateTime.Now) && !m_host.Shutdown)
            {
                System.Threading.Thread.Sleep(250);
            }
            return 0;
        }
        /// <summary>
        /// Asks the agent to run another script, giving its name and the reason as attributes of a
        /// Script root. Operation 1008 here versus 1007 in TerminateScript is the only difference
        /// between the two.
        /// </summary>
        public int TriggerScript(string scriptToTrigger, string reason)
        {
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: TriggerScript, request {0}, reason: {1}", scriptToTrigger, reason));

            ScriptOpEvent script = new ScriptOpEvent(12L, eSensitivity.important, DALTALIXFeature.Script,
                1008L, m_host.ReferenceId);

            XmlDocument xdoc;
            XmlNode root;
            XmlHelper.CreateDocument("Script", out xdoc, out root);
            XmlHelper.AddAttribute("Value", scriptToTrigger, root);

            XmlHelper.AddAttribute("Reason", reason, root);

            script.data = xdoc.OuterXml;
            ResponseToRequest resp = new ResponseToRequest(m_act.ThrowEvent(script));
            int ret = resp.Error;
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: TriggerScript, {0}, return {1}", scriptToTrigger, ret));

            return ret;
        }

        public int TerminateScript(string scriptToTerminate, string reason)
        {
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: TerminateScript, request {0}, reason: {1}", scriptToTerminate, reason));

            ScriptOpEvent script = new ScriptOpEvent(12L, eSensitivity.important, DALTALIXFeature.Script,
                1007L, m_host.ReferenceId);

            XmlDocument xdoc;
            XmlNode root;
            XmlHelper.CreateDocument("Script", out xdoc, out root);
            XmlHelper.AddAttribute("Value", scriptToTerminate, root);

            XmlHelper.AddAttribute("Reason", reason, root);

            script.data = xdoc.OuterXml;

            ResponseToRequest resp = new ResponseToRequest(m_act.ThrowEvent(script));
            int ret = resp.Error;
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: TerminateScript, {0}, return {1}", scriptToTerminate, ret));

            return ret;
        }

        /// <summary>
        /// Removes the triggers registered under name. The raw name is the event data, and the
        /// reply is discarded. A name equal to the script's reference id throws ArgumentException,
        /// the same rule the trigger-adding methods apply.
        /// </summary>
        public void ClearTrigger(String name)
        {

            m_trace.Trace(LogSeverity.Informational, string.Format("Action: ClearTrigger, request name: {0}", name));

            if (Helper.IdEqual(name, m_host.ReferenceId))
            {
                throw new ArgumentException("cannot clear triggers with same name as script id", "name");
            }

            // send event to clear triggers
            ScriptOpEvent update = new ScriptOpEvent(12L, eSensitivity.important, DALTALIXFeature.Script,
                        4101L, m_host.ReferenceId);
            update.data = name;
            m_act.ThrowEvent(update);
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: ClearTrigger, request name: {0}", name));
        }

        /// <summary>
        /// Registers an event trigger with DALTALIXFeature.All through TriggerAddEventInternal,
        /// which throws when the name or event is refused.
        /// </summary>
        public void TriggerAddEvent(String name, String eventName, String feature)
        {
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: TriggerAddEvent, request name: {0}, event: {1}", name, eventName));

            TriggerAddEventInternal(name, eventName, DALTALIXFeature.All);

            m_trace.Trace(LogSeverity.Informational, string.Format("Action: TriggerAddEvent, name: {0}, event: {1}, complete", name, eventName));
        }

        public void TriggerAddEventWithFeature(string name, string eventName, string requestedFeature)
        {
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: TriggerAddEventWithFeature, request name: {0}, event: {1}, feature: {2}", name, eventName, requestedFeature));

            // Count is the not-found value passed to TagList.Find. An unknown feature therefore
            // falls back to All with a trace instead of an error.
            DALTALIXFeature feature = (DALTALIXFeature)TagList.Find(Helper.FeatureList, requestedFeature, (int)DALTALIXFeature.Count);
            if (feature == DALTALIXFeature.Count)
            {
                m_trace.Trace(LogSeverity.Informational, string.Format("Action: TriggerAddEventWithFeature, request feature {0}, not found: will be using all", requestedFeature));
                feature = DALTALIXFeature.All;
            }

            TriggerAddEventInternal(name, eventName, feature);

            m_trace.Trace(LogSeverity.Informational, string.Format("Action: TriggerAddEventWithFeature, request name: {0}, event: {1}, feature: {2}, complete", name, eventName, requestedFeature));
        }

        /// <summary>
        /// Looks up eventName in DataEvents.EventList and registers an OnEvent trigger for it with
        /// operation 4100. A numeric text is matched against eType; anything else is matched by
        /// name without regard to case. Example: " 42 " is trimmed and matched by number. No match
        /// throws ArgumentException.
        /// </summary>
        public void TriggerAddEventInternal(String name, String eventName, DALTALIXFeature feature)
        {

            if (Helper.IdEqual(name, m_host.ReferenceId))
            {
                throw new ArgumentException("cannot use scripts id as name", "name");
            }

            EventType evType  = null;
            long eType;

            if (Int64.TryParse(eventName.Trim(), out eType))
            {
                foreach (EventType et in DataEvents.EventList)
                {
                    if (et.eType == eType)
                    {
                        evType = et;
                        break;
                    }
                }
            }
            else
            {
                foreach (EventType et in DataEvents.EventList)
                {
                    if (string.Compare(et.Name, eventName, true) == 0)
                    {
                        evType = et;
                        break;
                    }
                }
            }
            if (evType == null)
            {
                throw new ArgumentException("event name cannot be found", "eventName");
            }

            // Each trigger carries the script's rule, session, reference id, version and name, the
            // same fields the timer, once and within triggers set. Name is the key ClearTrigger
            // later uses.
            Trigger trigger = new Trigger
            {
                Name = name,
                Tag = (uint)m_host.ScriptRule,
                SessionId = m_host.SessionId,
                TriggerId = m_host.ReferenceId,
                ScriptVersion = m_host.Version,
                ScriptName = m_host.Name,
                tType = TriggerType.OnEvent
                                };
            TriggerEvent trgEvent = new TriggerEvent
            {
                Feature = feature,
                DataEvent = evType.eType,
            };
            trigger.Data = trgEvent;

            ScriptOpEvent ev = new ScriptOpEvent(12L, eSensitivity.important, DALTALIXFeature.Script,
                4100L, m_host.ReferenceId);
            XmlDocument xdoc;
            XmlNode root;
            XmlHelper.CreateDocument("Script", out xdoc, out root);
            trigger.AddXml(root);
            ev.data = xdoc.OuterXml;
            m_act.ThrowEvent(ev);
        }

        /// <summary>
        /// Registers a Timer trigger whose data is a TriggerInt holding minutes. minutes is sent
        /// without a range check. The reply to operation 4100 is discarded.
        /// </summary>
        public void TriggerAddInterval(string name, int minutes)
        {
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: TriggerAddInterval, request name: {0}, minutes: {1}", name, minutes));

            if (Helper.IdEqual(name, m_host.ReferenceId))
            {
                throw new ArgumentException("cannot use scripts id as name", "name");
            }

            Trigger trigger = new Trigger
            {
                Name = name,
                Tag = (uint)m_host.ScriptRule,
                SessionId = m_host.SessionId,
                TriggerId = m_host.ReferenceId,
                ScriptVersion = m_host.Version,
                ScriptName = m_host.Name,
                tType = TriggerType.Timer
            };
            DALTALIX.Triggers.TriggerInt min = new DALTALIX.Triggers.TriggerInt();
            min.Value = minutes;
            trigger.Data = min;

            ScriptOpEvent ev = new ScriptOpEvent(12L, eSensitivity.important, DALTALIXFeature.Script,
                4100L, m_host.ReferenceId);
            XmlDocument xdoc;
            XmlNode root;
            XmlHelper.CreateDocument("Script", out xdoc, out root);
            trigger.AddXml(root);
            ev.data = xdoc.OuterXml;
            m_act.ThrowEvent(ev);

            m_trace.Trace(LogSeverity.Informational, string.Format("Action: AddMinuteTrigger, name: {0}, minutes: {1}, complete", name, minutes));
        }

        /// <summary>
        /// Same as TriggerAddInterval, except the trigger type is Once.
        /// </summary>
        public void TriggerOnce(string name, int minutes)
        {
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: Trigger Once, request name: {0}, minutes: {1}", name, minutes));

            if (Helper.IdEqual(name, m_host.ReferenceId))
            {
                throw new ArgumentException("cannot use scripts id as name", "name");
            }

            Trigger trigger = new Trigger
            {
                Name = name,
                Tag = (uint)m_host.ScriptRule,
                SessionId = m_host.SessionId,
                TriggerId = m_host.ReferenceId,
                ScriptVersion = m_host.Version,
                ScriptName = m_host.Name,
                tType = TriggerType.Once
            };
            DALTALIX.Triggers.TriggerInt min = new DALTALIX.Triggers.TriggerInt();
            min.Value = minutes;
            trigger.Data = min;

            ScriptOpEvent ev = new ScriptOpEvent(12L, eSensitivity.important, DALTALIXFeature.Script,
                4100L, m_host.ReferenceId);
            XmlDocument xdoc;
            XmlNode root;
            XmlHelper.CreateDocument("Script", out xdoc, out root);
            trigger.AddXml(root);
            ev.data = xdoc.OuterXml;
            m_act.ThrowEvent(ev);

            m_trace.Trace(LogSeverity.Informational, string.Format("Action: TriggerOnce, name: {0}, minutes: {1}, complete", name, minutes));
        }

        /// <summary>
        /// Same build, with trigger type WithinTime and minutes as the window.
        /// </summary>
        public void TriggerAddWithin(string name, int minutes)
        {
            m_trace.Trace(LogSeverity.Informational, string.Format("Action: TriggerAddWithin, request name: {0}, minutes: {1}", name, minutes));

            if (Helper.IdEqual(name, m_host.ReferenceId))
            {
                throw new ArgumentException("cannot use scripts id as name", "name");
            }

            Trigger trigger = new Trigger
            {
                Name = name,
                Tag = (uint)m_host.ScriptRule,
                SessionId = m_host.SessionId,
                TriggerId = m_host.ReferenceId,
                ScriptVersion = m_host.Version,
                ScriptName = m_host.Name,
                tType = TriggerType.WithinTime
            };
            DALTALIX.Triggers.TriggerInt min = new DALTALIX.Triggers.TriggerInt();
            min.Value = minutes;
            trigger.Data = min;

            ScriptOpEvent ev = new ScriptOpEvent(12L, eSensitivity.important, DALTALIXFeature.Script,
                4100L, m_host.ReferenceId);
            XmlDocument xdoc;
            XmlNode root;
            XmlHelper.CreateDocument("Script", out xdoc, out root);
            trigger.AddXml(root);
            ev.data = xdoc.OuterXml;
            m_act.ThrowEvent(ev);

            m_trace.Trace(LogSeverity.Informational, string.Format("Action: TriggerAddWithin, name: {0}, minutes: {1}, complete", name, minutes));
        }

        [SkipStack]
        public void DisplayMessage(string title, string message, string icon, int timeout)
        {

            // Each call gets a new id, 32 hex digits with no hyphens from the "N" format. Separate
            // messages practically never share an id; DisplayMessageById lets a script choose and
            // reuse one.
            string id = Guid.NewGuid().ToString("N");
            m_trace.Trace(LogSeverity.Informational, String.Format("Action: DisplayMessage: id: {0}, title: {1}, message: {2}, icon: {3}, timeout: {4}", id, title, message, icon, timeout));
            m_act.DisplayMessage(id, title, message, icon, timeout, String.Empty, String.Empty, null);
        }

        [SkipStack]
        public void DisplayMessageWithLink(string title, string message, string icon, int timeout, string linkName, string linkCommand, string linkParameters)
        {

            string id = Guid.NewGuid().ToString("N");

            // Link parameters are passed as a one-item list, or an empty list when none are given.
            // The variants without a link pass null instead.
            List<String> parms = new List<string>();
            if (!String.IsNullOrEmpty(linkParameters))
            {
                parms.Add(linkParameters);
            }

            m_trace.Trace(LogSeverity.Informational, String.Format("Action: DisplayMessage: id: {0}, title: {1}, message: {2}, icon: {3}, timeout: {4}, linkName: {5}, linkCommand: {6}, linkParameters: {7}",
                id, title, message, icon, timeout, linkName, linkCommand, linkParameters));

            m_act.DisplayMessage(id, title, message, icon, timeout, linkName, linkCommand, parms);
        }

        [SkipStack]
        public void DisplayMessageById(string id, string title, string message, string icon, int timeout)
        {

            // The caller's id is passed through unchanged, so repeated calls with one id refer to
            // the same message on the sink's side.
            m_trace.Trace(LogSeverity.Informational, String.Format("Action: DisplayMessageById: id: {0}, title: {1}, message: {2}, icon: {3}, timeout: {4}", id, title, message, icon, timeout));
            m_act.DisplayMessage(id, title, message, icon, timeout, String.Empty, String.Empty, null);
        }

        [SkipStack]
        public void DisplayMessageByIdWithLink(string id, string title, string message, string icon, int timeout, string linkName, string linkCommand, string linkParameters)
        {

            // Same link handling as DisplayMessageWithLink, with the caller's id instead of a
            // generated one.
            List<String> parms = new List<string>();
            if (!String.IsNullOrEmpty(linkParameters))
            {
                parms.Add(linkParameters);
            }
            m_trace.Trace(LogSeverity.Informational, String.Format("Action: DisplayMessageByIdWithLink: id: {0}, title: {1}, message: {2}, icon: {3}, timeout: {4}, linkName: {5}, linkCommand: {6}, linkParameters: {7}",
                id, title, message, icon, timeout, linkName, linkCommand, linkParameters));
            m_act.DisplayMessage(id, title, message, icon, timeout, linkName, linkCommand, parms);
        }

        [SkipStack]
        public void DisplayBalloon(string title, string message, string icon, int timeout)
        {

            m_trace.Trace(LogSeverity.Informational, String.Format("Action: DisplayBallon: title: {0}, message: {1}, icon: {2}, timeout: {3}", title, message, icon, timeout));
            // Balloons take no id or link; the call goes straight to the sink's balloon method.
            m_act.DisplayBalloon(title, message, icon, timeout);
        }

        [SkipStack]
        public string Prompt(string title, string message, string icon, int timeout, string buttons)
        {
            m_trace.Trace(LogSeverity.Informational, String.Format("Action: Prompt: title: {0}, message: {1}, icon: {2}, timeout: {3}, buttons: {4}", title, message, icon, timeout, buttons));
            // Returns the sink's reply unchanged. The plain prompt passes empty link fields, a
            // null parameter list, an empty timer message and 0 seconds.
            string ret = m_act.Prompt(title, message, icon, timeout, buttons, String.Empty, String.Empty, null, String.Empty, 0);
            m_trace.Trace(LogSeverity.Informational, String.Format("Action: Prompt: returned: {0}", ret));
            return ret;
        }

        [SkipStack]
        public string PromptWithLink(string title, string message, string icon, int timeout, string buttons,
            string linkName, string linkCommand, string linkParameters)
        {

            // The link parameter becomes a one-item list, as in DisplayMessageWithLink. The timer
            // slots stay empty and 0.
            List<String> parms = new List<string>();
            if (!String.IsNullOrEmpty(linkParameters))
            {
                parms.Add(linkParameters);
            }

            m_trace.Trace(LogSeverity.Informational, String.Format("Action: Prompt with link: title: {0}, message: {1}, icon: {2}, timeout: {3}, buttons: {4}, linkName: {5}, linkCommand: {6}, linkParameters: {7}",
                title, message, icon, timeout, buttons, linkName, linkCommand, linkParameters));

            string ret = m_act.Prompt(title, message, icon, timeout, buttons, linkName, linkCommand, parms, String.Empty, 0);
            m_trace.Trace(LogSeverity.Informational, String.Format("Action: Prompt with link: returned: {0}", ret));
            return ret;
        }

        [SkipStack]
        public string PromptWithTimer(string title, string message, string icon, int timeout, string buttons, string timerMsg, int seconds)
        {
            m_trace.Trace(LogSeverity.Informational, String.Format("Action: Prompt: title: {0}, message: {1}, icon: {2}, timeout: {3}, buttons: {4}, timer: {5}/{6}", title,
                message, icon, timeout, buttons, timerMsg, seconds));
            // timerMsg and seconds fill the sink's timer slots. The link slots are left empty.
            string ret = m_act.Prompt(title, message, icon, timeout, buttons, String.Empty, String.Empty, null, timerMsg, seconds);
            m_trace.Trace(LogSeverity.Informational, String.Format("Action: Prompt: returned: {0}", ret));
            return ret;
        }

        /// <summary>
        /// Maps the context tag to a ScriptContext, using the script's own context when the tag is
        /// unmatched, and converts timeout from seconds to milliseconds for m_act.Execute.
        /// </summary>
        private int ExecuteCall(string context, bool hide, string command, string parameters, int timeout)
        {
            ScriptContext cont = (ScriptContext)TagList.Find(CONST.ContextTags, context, (int)m_host.ScriptInf.Context);
            List<String> parms = new List<string>();
            if (!String.IsNullOrEmpty(parameters))
            {
                parms.Add(parameters);
            }

            int to = 0;
            // Multiplying anything above 2147483 by 1000 would overflow Int32, so such values
            // clamp. Example: 2147483 gives 2147483000 ms, while 2147484 gives 2147483647.
            if (timeout > 2147483)
            {
                to = Int32.MaxValue;
            }
            else
            {
                to = timeout * 1000;
            }
            return m_act.Execute(cont, hide, command, parms, to);
        }

        public int Launch(string context, bool hide, string command, string parameters)
        {
            m_trace.Trace(LogSeverity.Informational, String.Format("Action: Launch: context: {0}, hide: {1}, command: {2}, parameters: {3}",
                context, hide, command, parameters));
            // Passes 0 seconds, which ExecuteCall keeps as 0 ms.
            int ret = ExecuteCall(context, hide, command, parameters, 0);
            m_trace.Trace(LogSeverity.Informational, String.Format("Action: Launch: return {0}", ret));
            return ret;
        }

        public int Execute(string context, bool hide, string command, string parameters)
        {

            m_trace.Trace(LogSeverity.Informational, String.Format("Action: Execute: context: {0}, hide: {1}, command: {2}, parameters: {3}",
                context, hide, command, parameters));
            // Int32.MaxValue seconds is above the clamp threshold, so it reaches m_act.Execute as
            // Int32.MaxValue ms.
            int ret = ExecuteCall(context, hide, command, parameters, Int32.MaxValue);
            m_trace.Trace(LogSeverity.Informational, String.Format("Action: Execute: return {0}", ret));
            return ret;
        }

        public int ExecuteWithTimeout(String context, bool hide, String command, String parameters, int timeout)
        {
            m_trace.Trace(LogSeverity.Informational, String.Format("Action: ExecuteWithTimeout: context: {0}, hide: {1}, command: {2}, parameters: {3}, timeout: {4}",
                context, hide, command, parameters, timeout));
            // The caller's seconds go through the same conversion. Example: 30 becomes 30000 ms.
            int ret = ExecuteCall(context, hide, command, parameters, timeout);
            m_trace.Trace(LogSeverity.Informational, String.Format("Action: ExecuteWithTimeout: return {0}", ret));
            return ret;
        }

        /// <summary>
        /// Location changes send a document from LocationBase.LocationChangeDoc with operation
        /// 4000. The document holds the change type, the source, the target, a level and the host.
        /// The reply is parsed into a LocationChange_COM whose current location name is traced and
        /// returned. This form passes an empty source and level 0.
        /// </summary>
        public LocationChange_COM ManualLocationChange(string toLocation)
        {
            m_trace.Trace(LogSeverity.Informational, String.Format("Action: ManualLocationChange, request move to: {0}", toLocation));

            OpEvent ev = new OpEvent(19L, eSensitivity.important, DALTALIXFeature.LocationAware, 4000L);
            XmlDocument xdoc = LocationBase.LocationChangeDoc(LocationChangeType.Manual, String.Empty, toLocation, 0, m_host);
            ev.data = xdoc.OuterXml;
            LocationChange_COM lcc = LocationChange_COM.Read(m_act.ThrowEvent(ev));

            m_trace.Trace(LogSeverity.Informational, String.Format("Action: ManualLocationChange, request move to {0} -> current location: {1}", toLocation, lcc.SecurityLocation.Name));
            return lcc;
        }

        /// <summary>
        /// Manual change with an explicit source location. Level stays 0.
        /// </summary>
        public LocationChange_COM ManualLocationChangeWithSource(string fromLocation, string toLocation)
        {

            m_trace.Trace(LogSeverity.Informational, String.Format("Action: ManualLocationChange, request from: {0} to {1}", fromLocation, toLocation));
            OpEvent ev = new OpEvent(19L, eSensitivity.important, DALTALIXFeature.LocationAware, 4000L);
            XmlDocument xdoc = LocationBase.LocationChangeDoc(LocationChangeType.Manual, fromLocation, toLocation, 0, m_host);
            ev.data = xdoc.OuterXml;
            LocationChange_COM lcc = LocationChange_COM.Read(m_act.ThrowEvent(ev));

            m_trace.Trace(LogSeverity.Informational, String.Format("Action: ManualLocationChange, request from: {0} to {1}, returned {2}", fromLocation, toLocation, lcc.SecurityLocation.Name));
            return lcc;
        }

        /// <summary>
        /// Same request with the Rule change type and no source.
        /// </summary>
        public LocationChange_COM RuleLocationChange(string toLocation)
        {
            m_trace.Trace(LogSeverity.Informational, String.Format("Action: RuleLocationChange, request move to: {0}", toLocation));

            OpEvent ev = new OpEvent(19L, eSensitivity.important, DALTALIXFeature.LocationAware, 4000L);
            XmlDocument xdoc = LocationBase.LocationChangeDoc(LocationChangeType.Rule, String.Empty, toLocation, 0, m_host);
            ev.data = xdoc.OuterXml;
            LocationChange_COM lcc = LocationChange_COM.Read(m_act.ThrowEvent(ev));

            m_trace.Trace(LogSeverity.Informational, String.Format("Action: RuleLocationChange, request move to {0} -> current location: {1}", toLocation, lcc.SecurityLocation.Name));
            return lcc;
        }

        /// <summary>
        /// Rule change with an explicit source. Level stays 0.
        /// </summary>
        public LocationChange_COM RuleLocationChangeWithSource(string fromLocation, string toLocation)
        {
            m_trace.Trace(LogSeverity.Informational, String.Format("Action: RuleLocationChange, request from: {0} to {1}", fromLocation, toLocation));

            OpEvent ev = new OpEvent(19L, eSensitivity.important, DALTALIXFeature.LocationAware, 4000L);
            XmlDocument xdoc = LocationBase.LocationChangeDoc(LocationChangeType.Rule, fromLocation, toLocation, 0, m_host);
            ev.data = xdoc.OuterXml;
            LocationChange_COM lcc = LocationChange_COM.Read(m_act.ThrowEvent(ev));

            m_trace.Trace(LogSeverity.Informational, String.Format("Action: RuleLocationChange, request from: {0} to {1}, returned {2}", fromLocation, toLocation, lcc.SecurityLocation.Name));
            return lcc;
        }

        /// <summary>
        /// Permanent changes are the only ones that pass the caller's level.
        /// </summary>
        public LocationChange_COM PermanentLocationChange(string toLocation, int level)
        {

            m_trace.Trace(LogSeverity.Informational, String.Format("Action: PermanentLocationChange, request move to: {0}, Level: {1}", toLocation, level));

            OpEvent ev = new OpEvent(19L, eSensitivity.important, DALTALIXFeature.LocationAware, 4000L);
            XmlDocument xdoc = LocationBase.LocationChangeDoc(LocationChangeType.Permanent, String.Empty, toLocation, level, m_host);
            ev.data = xdoc.OuterXml;
            LocationChange_COM lcc = LocationChange_COM.Read(m_act.ThrowEvent(ev));

            m_trace.Trace(LogSeverity.Informational, String.Format("Action: PermanentLocationChange, request move to {0}, Level: {1} -> current location: {2}", toLocation, level, lcc.SecurityLocation.Name));
            return lcc;
        }

        /// <summary>
        /// Permanent change with both source and level from the caller.
        /// </summary>
        public LocationChange_COM PermanentLocationChangeWithSource(string fromLocation, string toLocation, int level)
        {
            m_trace.Trace(LogSeverity.Informational, String.Format("Action: PermanentLocationChange, request from: {0} to {1}, Level: {2}", fromLocation, toLocation, level));

            OpEvent ev = new OpEvent(19L, eSensitivity.important, DALTALIXFeature.LocationAware, 4000L);
            XmlDocument xdoc = LocationBase.LocationChangeDoc(LocationChangeType.Permanent, fromLocation, toLocation, level, m_host);
            ev.data = xdoc.OuterXml;
            LocationChange_COM lcc = LocationChange_COM.Read(m_act.ThrowEvent(ev));

            m_trace.Trace(LogSeverity.Informational, String.Format("Action: PermanentLocationChange, request from: {0} to {1}, level: {2} -> curLocation: {3}",
                fromLocation, toLocation, level, lcc.SecurityLocation.Name));
            return lcc;
        }

        /// <summary>
        /// Builds its own Location document with the script's id, name and level, and sends it with
        /// operation 4001 instead of 4000. The reply is parsed as a LocationChange_COM so the
        /// script learns the location now in force.
        /// </summary>
        public LocationChange_COM ReenableLocationDecider(int level)
        {

            m_trace.Trace(LogSeverity.Informational, String.Format("Action: ReenableLocationDecider, request requestUnknown: level: {0}", level));
            XmlDocument xdoc;
            XmlNode root;
            XmlHelper.CreateDocument("Location", out xdoc, out root);
            XmlHelper.AddAttribute("RuleID", m_host.ReferenceId, root);
            XmlHelper.AddAttribute("RuleName", m_host.Name, root);
            XmlHelper.AddAttributeAsInt("Level", level, root);
            // Producer records whether the script runs in the user context. Every other context is
            // reported as a system script.
            if (m_host.ScriptInf.Context == ScriptContext.User)
            {
                XmlHelper.AddAttribute("Producer", "User Script", root);
            }
            else
            {
                XmlHelper.AddAttribute("Producer", "System Script", root);
            }

            OpEvent ev = new OpEvent(19L, eSensitivity.important, DALTALIXFeature.LocationAware, 4001L);
            ev.data = xdoc.OuterXml;
            string resp = m_act.ThrowEvent(ev);
            ResponseToRequest ret = new ResponseToRequest(resp);

            LocationChange_COM lcc = LocationChange_COM.Read(resp);

            m_trace.Trace(LogSeverity.Informational, String.Format("Action: ReenableLocationDecider, level: {0} -> curLocation: {1}", level, lcc.SecurityLocation.Name));
            return lcc;
        }

        /// <summary>
        /// Requests a reboot attributed to the Script feature at the given level. It uses an
        /// XmlEvent with a RequestReboot root rather than an op event and returns the error code
        /// from the reply.
        /// </summary>
        public int Reboot(int level)
        {
            m_trace.Trace(LogSeverity.Informational, String.Format("Action: Reboot: {0} -> {1}", DALTALIXFeature.Script, level));
            XmlEvent rebootEvent = new XmlEvent(20L, eSensitivity.important, DALTALIXFeature.All);
            XmlDocument xdoc;
            XmlNode root;
            XmlHelper.CreateDocument("RequestReboot", out xdoc, out root);
            XmlHelper.AddAttributeAsTag(Helper.FeatureList, "Feature", (int)DALTALIXFeature.Script, root);
            XmlHelper.AddAttributeAsInt("Level", level, root);
            rebootEvent.xml = xdoc.OuterXml;
            ResponseToRequest resp = new ResponseToRequest(m_act.ThrowEvent(rebootEvent));
            m_trace.Trace(LogSeverity.Informational, String.Format("Action: RequestReboot: returned: {0}", resp.Error));
            return resp.Error;
        }
        #endregion Script Commands exposed to scripts
    }
}
