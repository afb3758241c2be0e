/*
 * Defines the XML framing for messages between the service and its dialog clients, and the
 * bookkeeping around them. PortalTransportMsg holds the fields of one message and converts to and
 * from a single element whose root name, PortalRequest, PortalResponse or PortalAck, marks its
 * kind; the PortalRequest, PortalResponse and PortalAck classes wrap that with the matching root.
 * A caller that expects a reply keeps a ResponseListItem. Incoming acks and responses are matched
 * to it by ackId or responseId through TestAckList and TestResponseList, and FailResponseList
 * answers every pending item of a dropped connection. RequestHandlerList routes incoming requests
 * by function name to subscribed delegates.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using DALTALIX.Collections.Generic;
using DALTALIX.Event;
using DALTALIX.Interfaces;
using DALTALIX.Utils;

namespace DALTALIX
{
    /// <summary>
    /// Collect all the strings for the message between Console and the Srever, also define
    /// the protocol for this communications.  The protocol is a xml string with Request or
    /// Response attributes, the Request is implied, the response is specified.  The xml
    /// message is:
    /// <XmlMessage [Request="FunctionName" Response="FunctionName"] [CData][CustomMsg]/>
    /// The message is assume to be a simple request
    /// Modifications:
    ///     - Response attribute specifies what response function to return when the
    ///         message is returned
    ///     - Response attribute specifies what function to return when response is
    ///         received.
    /// </summary>
    /// 

    public class PortalMsgConst
    {
        public const string ChannelRegKey = "portal";

        /// <summary>
        /// Root element names that mark a message's kind; the same PortalTransportMsg fields are
        /// written under each of them.
        /// </summary>
        public const string PORTAL_RESPONSE = "PortalResponse";
        public const string PORTAL_REQUEST = "PortalRequest";
        public const string PORTAL_ACK = "PortalAck";

        /// <summary>
        /// Attribute names used by ToXml and the parsing constructor; data travels in an attribute
        /// named CData, not in an XML CDATA section.
        /// </summary>
        public const string PORTAL_FUNCTION = "Function";
        public const string PORTAL_RESPONSE_ID = "Response";
        public const string PORTAL_ACK_ID = "AckId";
        public const string PORTAL_CUST_MSG = "CustomMsg";
        public const string PORTAL_CDATA = "CData";
        public const string PORTAL_SENSITIVE = "Sensitive";
        public const string PORTAL_COMPLETE = "Complete";
        public const string PORTAL_LAST_APPLY = "LastApply";


        /// <summary>
        /// The remaining constants are function names carried in the Function attribute and used as
        /// keys in RequestHandlerList, so a sender and its handler must use the same string.
        /// </summary>
        public const string LOG_EVENT = "LogEvent";
        /// <summary>
        /// SHOW_SES_ABOUT and SES_ABOUT carry the same string, so both name one function.
        /// </summary>
        public const string SHOW_SES_ABOUT = "sesAbout";
        public const string SES_ABOUT = "sesAbout";


        public const string LOG_WATCHER_ENABLED = "LogWatcherEnabled";
        public const string LOG_WATCHER_DISABLED = "LogWatcherDisabled";
        public const string GARBAGE_COLLECTOR_RUN = "RunGarbageCollector";
        public const string SES_NEW_DEVICE = "SesNewDeviceDetected";
        public const string SES_SAFE_HARBOR = "SesSafeHarbor";
        public const string SES_PASSWORD_AUTHENTICATE = "SesPasswordAuthenticate";
        public const string GET_CURRENT_USER = "GetCurrentUser";

        public const string SES_DECRYPT_PW_BUTTON = "SesDecryptPWButton";
        public const string SES_COPY_DECRYPT_TOOL_BUTTON = "SesCopyDecryptToolButton";
        public const string SES_ENCRYPTION_PROGRESS = "SesEncryptionProgress";
        public const string SES_INVALID_KEY = "InvalidPolicyKey";
        public const string SES_RSD_PASSWORD_CONFIG = "SesRsdPasswordConfig";
        public const string SES_RSD_PASSWORD_TEXT = "SesRsdPasswordText";
        public const string SES_RSD_HINT_TEXT = "SesRsdHintText";
        public const string SES_RSD_RETURN_VALUE = "SesRsdReturnValue";
        public const string SES_USER_PW_CONFIG = "SesUserPwConfig";
        public const string SES_RSD_PASSWORD_DELETE = "SesRsdPasswordDelete";
        public const string SES_ENCRYPT_RSDS_NOW_BUTTON = "SesEncryptRsdsNow";
        public const string SES_ENCRYPT_SAFE_HARBORS_NOW_BUTTON = "SesEncryptSafeHarborsNow";
        public const string SES_USER_PASSWORD_DELETE = "SesUserPasswordDelete";
        public const string SES_SAFE_HARBOR_LIST = "SafeHarborList";
        public const string SES_SAVE_SAFE_HARBOR_LIST = "SaveSafeHarborList";
        public const string SES_RSD_DECRYPT_PASSWORD = "RsdDecryptPassword";
        public const string SES_ENCRYPT_FILE_NAME = "SesEncryptFileName";
        public const string SES_NEW_DEVICE_READY = "SesNewDeviceReady";
        public const string SES_HASH = "SesHash";
        public const string SES_STATS = "SESStatistics";
        public const string SES_STATS_ENABLE = "SESStatisticsEnable";
        public const string SES_STATS_DISABLE = "SESStatisticsDisable";
        public const string SES_ACK = "SESAck";

        public const string FDE_CLIENT_STATUS_FUNC = "FDEClientStatus";
        public const string CLIENT_STATUS_FUNC      = "ClientStatus";
        public const string CLIENT_STATUS_XML       = "ClientStatusXml";
 
        public const string DIAGNOSTICS_XML         = "DiagnosticsXml";
        public const string DIAGNOSTICS_FILES_XML   = "DiagnosticsFilesXml";
 
        public const string SESSION_XML             = "SessionXml";
        public const string POLICY_XML              = "PolicyXml";
        public const string EFFECTIVE_XML           = "EffectiveXml";
        public const string EFFECTIVE_SETTINGS_XML  = "EffectiveSettingsXml";
        public const string SHOW_ZID_STORE          = "ShowZIDStore";

        public const string LOG_COMMENT_FUNC        = "LogComment";
        public const string LOG_READ_REGISTRY       = "LogReadRegistry";
        public const string LOG_READ_SETTINGS       = "LogReadSettings";
        public const string LOG_APPLY_SETTING       = "LogApplySettings";
        public const string LOG_CLEAR_FILES         = "LogClearFiles";

        public const string REPORT_READ_REGISTRY    = "ReportReadRegistry";
        public const string REPORT_READ_SETTINGS    = "ReportReadSettings";
        public const string REPORT_APPLY_SETTING    = "ReportApplySettings";
 
        public const string USER_DEVELOPMENT        = "UserDevelopment";
        public const string USER_ENVIRONMENT        = "UserEnvironment";
        public const string COMPUTER_ENVIRONMENT    = "ComputerEnvironment";

        public const string SHOW_ABOUT_DIALOG       = "ShowAbout";
        public const string SHOW_MSENCRYPTIONFOLDERDIALOGS = "ShowMSEncryptionFolderDialogs";
        public const string SHOW_MSENCRYPTIONFOLDERADMINDIALOGS = "ShowMSEncryptionFolderAdminDialogs";
        public const string SHOW_TERMINATE_PROCESS_FORM = "ShowTerminateProcessForm";
        public const string SHOW_TERMINATE_NET_ACCESS_FORM = "ShowTerminateNetAccessForm";
        public const string CLOSE_TERMINATE_PROCESS_FORM = "CloseTerminateProcessForm";
        public const string DELAY_PROCESS_TERMINATION = "DelayProcessTermination";
        public const string DELAY_NETWORK_ACCESS_TERMINATION = "DelayNetworkAccessTermination";
        public const string KILL_ALL_APPS_NOW = "KillAllAppsNow";
        public const string KILL_ALL_NET_ACCESS_NOW = "KillAllNetAccessNow";
        public const string SHOW_CLIENT_STATUS      = "ShowClientStatus";
        public const string SHOW_FDE_CLIENT_STATUS  = "ShowFDEClientStatus";
        public const string SHOW_PAUSE_OVERRIDE     = "ShowPauseOverride";
        public const string SHOW_HELP               = "ShowHelp";
        public const string SHOW_POLICY             = "ShowPolicy";
        public const string SHOW_UNINSTALL          = "ShowUninstallDialog";
        public const string SHOW_ENCRYPTION_MGMT_DIALOG = "encryptionMgmt";
        public const string SHOW_FOLDER_ENCRYPTION_DIALOG = "folderEncryption";
        
        public const string SHOW_FDE_ABOUT_DIALOG   = "ShowFDEAbout";
        public const string SHOW_FDE_HELP           = "ShowFDEHelp";
        public const string REQUEST_FDE_ABOUT_MODULE_INFO    = "RequestFDEAboutModuleInfo";

        public const string SHOW_SUPPORT            = "ShowSupport";
        public const string SUPPORT_PASSWORD        = "SupportPassword";
        public const string CANCEL_SUPPORT_PASSWORD = "CancelSupportPassword";
        public const string REMOVE_SUPPORT_PASSWORD = "RemoveSupportPassword";

        public const string REQUEST_UNINSTALL       = "RequestUninstallCheck";
        public const string CANCEL_OVERRIDE         = "CancelOverride";
        public const string REQUEST_OVERRIDE        = "RequestOverride";
        public const string REQUEST_SERVICE_PAUSE    = "RequestServicePause";
        public const string REQUEST_SERVICE_STOP     = "RequestStop";
        public const string REQUEST_RESET            = "Reset";
        public const string REQUEST_POLICY          = "RequestPolicy";

        public const string REQUEST_LOCATION        = "RequestLocation";
        public const string REQUEST_ABOUT_MODULE_INFO = "RequestAboutModuleInfo";
        public const string NEW_POLICY              = "NewPolicy";
        public const string REQUEST_SETTINGS        = "RequestSettings";
        public const string SETTINGS                = "Settings";
        public const string FDE_REQUEST_SETTINGS    = "FDERequestSettings";
        public const string FDE_SETTINGS            = "FDESettings";
        public const string FDE_SETTINGS_CHANGED    = "FDESettingsChanged";

        public const string REQUEST_SESSION_INFO    = "RequestSession";
        public const string SESSION_CHANGED         = "SessionChanged";
        public const string SESSION_SETTINGS        = "SessionSettings";

        public const string SHOW_CUSTOM_MESSAGE     = "ShowCustomMessage";
        public const string CLOSE_CUSTOM_MESSAGE    = "CloseCustomMessage";
        public const string EXECUTE_CUSTOM_MESSAGE  = "ExecuteLaunchLink";
        public const string EXECUTE_COMMAND         = "ExecuteCommand";
        public const string RESET_POLICY            = "ResetPolicy";
        public const string SET_CSD                 = "SetCSD";
        public const string CLEAR_CSD_FILES         = "ClearCSDFiles";
        public const string SET_WSC_REGISTRATION    = "SetWSCRegistration";
        
        public const string VIEW_POLICY             = "ViewPolicy";
        public const string FDE_VIEW_POLICY         = "FDEViewPolicy";
        public const string PROVIDER_POLICY         = "ProviderPolicy";
        public const string ARBITRATOR_POLICY       = "ArbitratorPolicy";
        public const string ENFORCER_POLICY         = "EnforcerPolicy";
        public const string VIEW_SETTINGS           = "ViewSettings";
        public const string LOG_WATCHER             = "LogWatcher";
        public const string DIAGNOSTICS_PACKAGE     = "DiagnosticsPackage";
        public const string CANCEL_DIAGNOSTICS_PACKAGE     = "CancelDiagnosticsPackage";
        public const string FDE_DIAGNOSTICS_PACKAGE     = "FDEDiagnosticsPackage";
        public const string FDE_CANCEL_DIAGNOSTICS_PACKAGE = "FDECancelDiagnosticsPackage";

        public const string DIAGNOSTICS_READ_SETTINGS = "DiagnosticsReadSettings";
        public const string DIAGNOSTICS_APPLY_SETTINGS = "DiagnosticsApplySettings";

        public const string SHOW_POLICY_LIST        = "ShowPolicyList";
        public const string CLOSE_DIALOG            = "CloseDialog";
        public const string PROCESS_FILEINFO        = "ProcessFileInfo";

        public const string SCRIPT_NEW_POLICY       = "ScriptPolicy";
        /// <summary>
        /// SCRIPT_RUN_SCRIPT and SCRIPT_RUN share the value ScriptRun, so a handler subscribed
        /// under either one receives requests sent with both.
        /// </summary>
        public const string SCRIPT_RUN_SCRIPT       = "ScriptRun";
        public const string SHOW_SCRIPT_DEVELOPMENT = "ShowScriptDevelopment";
        public const string SHOW_SCRIPT_TRACE       = "ShowScriptTrace";
        public const string SHOW_SCRIPT_VIEW        = "ShowScript";
        public const string SCRIPT_RUN              = "ScriptRun";
        public const string SCRIPT_TERMINATE        = "ScriptTerminate";
        public const string SCRIPT_TRACE_EVENT      = "ScriptTraceEvent";
        public const string SCRIPT_STATE_CHANGE     = "ScriptStateChange";

        public const string EVENT_REQUEST           = "EventRequest";
        public const string LOCATION_CHANGE         = "LocationChanged";
        public const string TRIGGER_REPORT_INTERVAL = "TriggerReportInterval";
        public const string SYNC_TAGGED_DATA_STORE  = "SyncTaggedDataStore";
        public const string SYNC_REPORT_TRIGGER     = "ReportTrigger";
        public const string SYNC_REPORT             = "Report";

        public const string MSENCRYPTION_USER_NOTIFY = "MSEncryptionUserNotify";
        public const string MSENCRYPTED_FOLDERS_USER_NOTIFY = "MSEncryptedFoldersUserNotify";
    }

    /// <summary>
    /// Template Xml for the message between the client and server
    /// The function transports all the Portal Transport messages.  It includes the command to
    /// execute, the command's parameters as a CData or, for an Ack handler, the data to be
    /// returned in the Ack message.  It also includes a message to display on screen.  This
    /// message is intended to be an Launch Link to open a web site with a detailed explination
    /// of the message received.  The Response command is also in the message, this is not a
    /// complete message, just the framework for all messages.
    /// </summary>
    public class PortalTransportMsg
    {
        /// <summary>
        /// Message specifies if there are more messages to follow, in the case of certain requests
        /// </summary>
        public bool complete { get; set; }

        /// <summary>
        /// Indicates if the connection is secure, false is secure, true is insecure.  This feature
        /// was used during init of the server or client.
        /// </summary>
        public eSensitivity slevel { get; set; }

        /// <summary>
        /// Function to be executed as a string with the prifix of Request or Response, Request is by
        /// default a request.  The procol is that the Portal receives a request or response and handles
        /// it.  Portal Transport Messages come from the console which is either a client or remote server,
        /// the console is a remote on http.  Or from those two remotes, the Notification server, which is
        /// also a remote, and the DALTALIX Service which is a unique remote with its own connID
        /// </summary>
        public string function { get; set; }

        /// <summary>
        /// An identifier if a callback is required.  All instances of the ClientAPI, the only one that
        /// currently uses this is the Dialog Server, will have a unique connection ID to identify
        /// where the response is to be returned.  If this string is empty, the response is assumed to
        /// be a server initiated request, only apple to the DALTALIX Service.
        /// </summary>
        public string responseId { get; set; }

        /// <summary>
        /// An identifier if a response is needed, in response to the request.  This is an identifier in the
        /// Portal with a callback function and a connId to uniquely identify the function that initiated the
        /// request.  Normally this is used to tell the Portal to send a response back when the request is
        /// received.  This is used for a certian set of notifications from the Service.  The ackId, and the
        /// conn for that id, is set to false initially and this return message sets it to true, indicating
        /// that another send of the Ack may be ignored and the AckID removed from memory.
        /// </summary>
        public string ackId { get; set; }

        /// <summary>
        /// When the message is sent to a user, this specifys the markup text for the user.  Any event that
        /// is passed between the Service and the Transport Server will be passed to the Client if this text
        /// is present.  In addition it is displayed on the console if a dialog is up.
        /// </summary>
        public string message { get; set; }

        /// <summary>
        /// Specific XML message to between client and server on Request and Response, and Ack
        /// </summary>
        public string data { get; set; }

        /// <summary>
        /// This specifies if this is the last request for this responstId for the Transport Handler
        /// in the Portal server, if false, then leave in the responseList.
        /// </summary>
        public bool lastApply { get; set; }

        /// <summary>
        /// These defaults are what ToXml treats as absent: empty strings are left out. lastApply
        /// starts true, so a response clears its waiting item unless the sender marks it otherwise.
        /// </summary>
        public PortalTransportMsg()
        {
            complete = false;
            slevel = eSensitivity.Secure;
            function = string.Empty;
            responseId = string.Empty;
            ackId = string.Empty;
            message = string.Empty;
            data = string.Empty;
            lastApply = true;
        }
        /// <summary>
        /// Copies every field; FailResponse uses this to build a failure reply without altering the
        /// stored request.
        /// </summary>
        public PortalTransportMsg(PortalTransportMsg source)
        {
            complete = source.complete;
            slevel = source.slevel;
            function = source.function;
            responseId = source.responseId;
            ackId = source.ackId;
            message = source.message;
            data = source.data;
            lastApply = source.lastApply;
        }
        /// <summary>
        /// The fallbacks passed for Complete, Sensitive and LastApply match the parameterless
        /// constructor. If no element named rootName is found, nothing is assigned, so the strings
        /// stay null and both flags stay false rather than taking the values the parameterless
        /// constructor sets.
        /// </summary>
        public PortalTransportMsg(string rootName, string xml)
        {
            bool found;
            using (XmlReader reader = XmlHelper.FindElement(xml, rootName, out found))
            {
                if (found)
                {
                    complete    = XmlHelper.ReadAttributeAsBool(reader, PortalMsgConst.PORTAL_COMPLETE, false);
                    // Sensitivity is written as an integer by ToXml but read here through the
                    // eSensitivityTagList lookup, with Secure as the fallback.
                    slevel      = (eSensitivity)XmlHelper.ReadAttributeAsTag(reader, ZESCONST.eSensitivityTagList,
                                             PortalMsgConst.PORTAL_SENSITIVE, (int)eSensitivity.Secure);
                    function    = XmlHelper.ReadAttributeAsString(reader, PortalMsgConst.PORTAL_FUNCTION, string.Empty);
                    responseId  = XmlHelper.ReadAttributeAsString(reader, PortalMsgConst.PORTAL_RESPONSE_ID, string.Empty);
                    ackId       = XmlHelper.ReadAttributeAsString(reader, PortalMsgConst.PORTAL_ACK_ID, string.Empty);
                    message     = XmlHelper.ReadAttributeAsString(reader, PortalMsgConst.PORTAL_CUST_MSG, string.Empty);
                    data        = XmlHelper.ReadAttributeAsString(reader, PortalMsgConst.PORTAL_CDATA, string.Empty);
                    lastApply = XmlHelper.ReadAttributeAsBool(reader, PortalMsgConst.PORTAL_LAST_APPLY, true);
                }
            }
        }

        /// <summary>
        /// Complete, Sensitive, Function and LastApply are always written. Response, AckId,
        /// CustomMsg and CData are written only when non-empty, and the parsing constructor reads a
        /// missing one back as string.Empty. Example: a request with function ShowHelp and nothing
        /// else produces an element with just the four fixed attributes.
        /// </summary>
        public string ToXml(string rootName)
        {
            XmlDocument doc;
            XmlNode childNode;

            XmlHelper.CreateDocument(rootName, out doc, out childNode);

            XmlHelper.AddAttributeAsBool(PortalMsgConst.PORTAL_COMPLETE, complete, childNode);
            XmlHelper.AddAttributeAsInt(PortalMsgConst.PORTAL_SENSITIVE, (int)slevel, childNode);

            //could be a Request or a Response
            XmlHelper.AddAttribute(PortalMsgConst.PORTAL_FUNCTION, function, childNode);

            XmlHelper.AddAttributeAsBool(PortalMsgConst.PORTAL_LAST_APPLY, lastApply, childNode);

            if (!string.IsNullOrEmpty(responseId))
            {
                XmlHelper.AddAttribute(PortalMsgConst.PORTAL_RESPONSE_ID, responseId, childNode);
            }

            if (!string.IsNullOrEmpty(ackId))
            {
                //Create an identification name for the message and Id
                XmlHelper.AddAttribute(PortalMsgConst.PORTAL_ACK_ID, ackId, childNode);
            }

            if (!string.IsNullOrEmpty(message))
            {
                XmlHelper.AddAttribute(PortalMsgConst.PORTAL_CUST_MSG, message, childNode);
            }

            if (!string.IsNullOrEmpty(data))
            {
                XmlHelper.AddAttribute(PortalMsgConst.PORTAL_CDATA, data, childNode);
            }

            return doc.OuterXml;
        }

        /// <summary>
        /// Test for all the conditions this messsage may contain, if the response doesn't exist, it
        /// won't do any harm.
        /// </summary>
        /// <param name="ptm"></param>
        /// <returns></returns>
        public static void SimpleResposne(Connection conn, PortalTransportMsg ptm)
        {
            //If this message needs to send an Ack message back
            if (!string.IsNullOrEmpty(ptm.ackId))
            {
                // The ack echoes the whole incoming message under the PortalAck root, so its AckId
                // lets the sender's TestAckList find the waiting item.
                string xmlData = PortalAck.PortalAckResponse(ptm);
                Service.PortalSend(conn, eSensitivity.Secure, xmlData, false);
            }

            // Send a response back to the requester
            if (!string.IsNullOrEmpty(ptm.responseId))
            {
                // The response carries only function and responseId, with complete false and
                // lastApply true, so it serves only to close the caller's pending item. When both
                // ids are set, it is sent after the ack.
                string xmlData = PortalResponse.PortalDialogResponse(ptm.function, ptm.responseId);
                Service.PortalSend(conn, eSensitivity.Secure, xmlData, false);
            }
        }
    }

    /// <summary>
    /// Serializes request messages under the PortalRequest root; every overload funnels into the
    /// PortalTransportMsg overload.
    /// </summary>
    public static class PortalRequest
    {
        public static string PortalDialogRequest(string function)
        {
            return PortalDialogRequest(new PortalTransportMsg { function = function });
        }

        public static string PortalDialogRequest(string function, string responseId)
        {
            return PortalDialogRequest(new PortalTransportMsg { function = function, responseId = responseId });
        }

        /// <summary>
        /// Overloads that take no sensitivity leave it at Secure, the value set by the
        /// parameterless constructor.
        /// </summary>
        public static string PortalDialogRequest(eSensitivity sLevel, string function, string responseId, string msg)
        {
            return PortalDialogRequest(new PortalTransportMsg { slevel = sLevel, function = function, 
                responseId = responseId, message = msg });
        }

        public static string PortalDialogRequest(eSensitivity sLevel, string function, string responseId, string msg, string data)
        {
            return PortalDialogRequest(new PortalTransportMsg
                                           {
                                               slevel = sLevel, function = function,
                                               responseId = responseId, message = msg, data = data
                                           });
        }

        public static string PortalDialogRequest(PortalTransportMsg pm)
        {
            return pm.ToXml(PortalMsgConst.PORTAL_REQUEST);
        }

        /// <summary>
        /// Only an element named PortalRequest is read; a response or ack string gives a message
        /// whose fields are never assigned.
        /// </summary>
        public static void GetPortalMessage(string msg, out PortalTransportMsg pm)
        {
            pm = new PortalTransportMsg(PortalMsgConst.PORTAL_REQUEST, msg);
        } 
    }

    /// <summary>
    /// Serializes and parses responses under the PortalResponse root, and matches incoming acks and
    /// responses against the list of callers waiting on them.
    /// </summary>
    public static class PortalResponse
    {
        public static string PortalDialogResponse(string function)
        {
            return PortalDialogResponse(new PortalTransportMsg { function = function });
        }

        public static string PortalDialogResponse(string function, string responseId)
        {
            return PortalDialogResponse(new PortalTransportMsg { function = function,
                                            responseId = responseId });
        }

        /// <summary>
        /// The other short overloads leave complete at false; HandleRequest uses this one with
        /// false to report a missing handler.
        /// </summary>
        public static string PortalDialogResponse(bool complete, string function, string responseId)
        {
            return PortalDialogResponse(new PortalTransportMsg
            {
                complete = complete,
                function = function,
                responseId = responseId
            });
        }

        /// <summary>
        /// Unlike the shorter overloads, this one marks the response complete;
        /// WaitForSingleResponse.SendResponse uses it.
        /// </summary>
        public static string PortalDialogResponse(eSensitivity sLevel, string function, string responseId, string msg)
        {
            return PortalDialogResponse(new PortalTransportMsg { slevel = sLevel, complete = true,
                                            function = function, responseId = responseId, message = msg });
        }

        public static string PortalDialogResponse(bool complete, eSensitivity sLevel, 
            string function, string responseId, string msg, string data)
        {
            return PortalDialogResponse(new PortalTransportMsg { complete = complete, slevel = sLevel,
                                            function = function, responseId = responseId, 
                                            message = msg, data = data });
        }

        public static string PortalDialogResponse(PortalTransportMsg pm)
        {
            return pm.ToXml(PortalMsgConst.PORTAL_RESPONSE);
        }

        public static void GetPortalMessage(string msg, out PortalTransportMsg pm)
        {
            pm = new PortalTransportMsg(PortalMsgConst.PORTAL_RESPONSE, msg);
        }

        /// <summary>
        /// Verifies that the ack message is correctly sent and formed, then removes it from the queue, as the response is complete
        /// at this point.
        /// </summary>
        /// <param name="conn">Id that received the message</param>
        /// <param name="ptm">Complete Message to process</param>
        /// <returns></returns>
        public static bool TestAckList(List<ResponseListItem> list, Connection conn, PortalTransportMsg ptm)
        {
            bool ackExists = false;
            Service.Log.Write(Log.LogSeverity.Info, Log.LogCat.Transport, 
                "PortalResponse.TestAckList: complete: {0}, Function = {1}, AckID = {2}",
                ptm.complete, ptm.function, ptm.ackId);
            //See if in the list
            if (list.Count > 0)
            {
                // The enumerator and the index i advance together, so itr.Current is list[i]. The
                // loop breaks right after RemoveAt, before the changed list could be enumerated
                // again.
                var itr = list.GetEnumerator(); itr.MoveNext();
                for (int i = 0; i < list.Count; i++)
                {
                    var itm = itr.Current;
                    // Only the first item with the same ackId and an ack delegate is handled;
                    // items without an ack delegate are passed over.
                    if (itm.ptm.ackId == ptm.ackId && itm.PortalAckDelegate != null)
                    {
                        //call the Ack delegate with the Response message already in place
                        itm.PortalAckDelegate(conn, ptm);
                        // Marking the ack received stops FailResponse from calling the ack
                        // delegate again if the connection later drops.
                        itm.AckReceived = true;
                        //If a response is needed, don't remove from the list
                        if (!string.IsNullOrEmpty(itm.ptm.responseId))
                        {
                            break;
                        }
                        //If it has been removed from the Service or the Client
                        list.RemoveAt(i);
                        break;
                    }
                    itr.MoveNext();
                }
            }
            return ackExists;
        }

        /// <summary>
        /// Called for each client to test if it there is a response for it, find the handlers and fire the delegate
        /// when complete, this will be a silent function if the event is a one way event.  One way events should
        /// complete, so the test is to determin if the event is complete as well as a match.  If the 'complete'
        /// flag is set, then remove the item from the list. Later, may want to have the portal reset a time out
        /// so in the case the response is lost due to a reconnect, the requested event can be reissued.
        /// </summary>
        /// <param name="list"></param>
        /// <param name="conn"></param>
        /// <param name="ptm"></param>
        /// <returns></returns>
        public static bool TestResponseList(List<ResponseListItem> list, Connection conn, PortalTransportMsg ptm)
        {
            bool removeResponse = false;
            Service.Log.Write(Log.LogSeverity.Info, Log.LogCat.Transport,
                "PortalResponse.TestResponseList: complete: {0}, Function = {1}, ResponseID = {2}",
                ptm.complete, ptm.function, ptm.responseId);
            if (list.Count > 0)
            {
                // Same paired enumerator and index walk as TestAckList; the break after RemoveAt
                // keeps the enumerator from running on the changed list.
                var itr = list.GetEnumerator(); itr.MoveNext();
                for (int i = 0; i < list.Count; i++)
                {
                    var itm = itr.Current;
                    // Matches the first waiting item by responseId alone, whatever its function.
                    if (itm.ptm.responseId == ptm.responseId)
                    {
                        itm.PortalDelegate(conn, ptm);
                        // A response with LastApply false is a partial result: the delegate runs,
                        // but the item stays to receive the next one. Example: replies with
                        // LastApply false, false, then true call the delegate three times and
                        // remove the item on the third.
                        if (!ptm.lastApply)
                            break;
                        list.RemoveAt(i);
                        break;
                    }
                    itr.MoveNext();
                }
            }
            return removeResponse;
        }

        /// <summary>
        /// In the case of an error or disconnect, response all items related to the conn object with the
        /// Response value set to false and lastApply to true
        /// </summary>
        /// <param name="item">responses to this request</param>
        /// <param name="conn">related connection</param>
        public static void FailResponse(ResponseListItem item, Connection conn)
        {
            // Works on a copy so the stored request keeps its fields. The copy keeps function,
            // responseId and ackId, so delegates can tell which request failed.
            PortalTransportMsg ptm = new PortalTransportMsg(item.ptm);
            // complete false marks the failure, and lastApply true signals that no further replies
            // will follow. Message and data are cleared so no request payload is handed back as if
            // it were a reply.
            ptm.complete = false;
            ptm.lastApply = true;
            ptm.message = string.Empty;
            ptm.data= string.Empty;

            // The ack delegate runs only if no ack has arrived yet, so a caller that was already
            // acked is not notified twice.
            if (item.PortalAckDelegate != null && !item.AckReceived)
            {
                item.PortalAckDelegate(conn, ptm);
                item.AckReceived = true;
            }
            if (item.PortalDelegate != null)
                item.PortalDelegate(conn, ptm);
        }

        public static void FailResponseList(List<ResponseListItem> list, Connection conn)
        {
            if (list.Count > 0)
            {
                // Matching items are collected first and removed after the loop, since removing
                // from a List<T> while a foreach enumerates it throws InvalidOperationException.
                var removeItems = new List<ResponseListItem>();
                foreach(var itr in list)
                {
                    // Items are matched to the dropped connection through conn.Client.Id, so
                    // connId has to hold that id when an item is created.
                    if (itr.connId == conn.Client.Id)
                    {
                        FailResponse(itr, conn);
                        removeItems.Add(itr);
                    }
                }
                foreach (var itr in removeItems)
                {
                    list.Remove(itr);
                }
            }
        }
    }


    public static class PortalAck
    {
        public static string PortalAckResponse(PortalTransportMsg pm)
        {
            return pm.ToXml(PortalMsgConst.PORTAL_ACK);
        }
    }

    /// <summary>
    /// One pending request, kept by a caller until its ack and response arrive or its connection
    /// fails. connId ties it to a connection for FailResponseList, and ptm supplies the ackId and
    /// responseId that incoming messages are matched against.
    /// </summary>
    public class ResponseListItem
    {
        public string connId { get; set; }
        public PortalTransportMsg ptm { get; set; }
        /// <summary>
        /// Set by TestAckList and FailResponse; FailResponse skips the ack delegate once it is
        /// true.
        /// </summary>
        public bool AckReceived { get; set; }

        public PortalResponseDelegate PortalDelegate;
        /// <summary>
        /// A null ack delegate means TestAckList never matches this item, and FailResponse skips
        /// the ack call.
        /// </summary>
        public PortalResponseDelegate PortalAckDelegate;

        /// <summary>
        /// msg is parsed as a PortalRequest element, so it has to be the serialized request that
        /// was sent.
        /// </summary>
        public ResponseListItem(string connectionId, PortalResponseDelegate p,
                                PortalResponseDelegate ack, string msg)
        {
            connId = connectionId;
            PortalDelegate = p;
            PortalAckDelegate = ack;
            AckReceived = false;
            ptm = new PortalTransportMsg(PortalMsgConst.PORTAL_REQUEST, msg);
        }

        /// <summary>
        /// Keeps the caller's instance rather than a copy, so later changes to its ids affect
        /// matching.
        /// </summary>
        public ResponseListItem(string connectionId, PortalResponseDelegate p, 
            PortalResponseDelegate ack, PortalTransportMsg msg)
        {
            connId = connectionId;
            PortalDelegate = p;
            PortalAckDelegate = ack;
            AckReceived = false;
            ptm = msg;
        }
    }

    /// <summary>
    /// Since the requests flow in the same direction, and the actual event or request is very similar
    /// from data store, event store, or server side, the request may be handled with the same
    /// handler.
    /// </summary>
    public sealed class RequestHandlerList
    {
        /// <summary>
        /// Maps a function name to one RequestItem whose Handle is a multicast delegate holding
        /// every subscriber for that name.
        /// </summary>
        private NoThrowDictionary<string, RequestItem> m_dict;

        internal class RequestItem
        {
            public RequestItem(string function, RequestDelegate handler)
            {
                this.Function = function;
                this.Handle = handler;
            }
            public string Function { get; set; }
            public RequestDelegate Handle { get; set; }
        }

        //  accesor to the singleton object.
        public static RequestHandlerList Instance { get { return Singleton<RequestHandlerList>.Instance; } }
        /// <summary>
        /// Guards m_dict. C# locks are reentrant, so Find taking the same lock inside Subscribe and
        /// Unsubscribe does not deadlock.
        /// </summary>
        private object m_monitor = new object();

        /// <summary>
        /// Test request functions recieved, get the list of available functions when needed
        /// </summary>
        public DALTALIX.Log.LogCat logCat { get; set; }

        /// <summary>
        /// Init the object, and allow other objects to subscribe to the request.  Requests are all
        /// delegates, in the manner of Request and Response with a connId, and if the Response is
        /// specified, send that back when the request is complete.  Requests are bi-directional, as
        /// to whether the request flows to or the request flow from the Service.
        /// </summary>
        private RequestHandlerList()
        {
            logCat = Log.LogCat.LoadTimeStamp;

            Service.Log.Write(Log.LogSeverity.Info, logCat,
                "Init Request Handler");

            m_dict = new NoThrowDictionary<string, RequestItem>();
        }

        /// <summary>
        /// Used as the root element name when HandleRequest parses a raw XML string, and as a label
        /// in log lines. It starts null, so the owner has to set it before string messages arrive.
        /// </summary>
        public string RequestString { get; set; }

        /// <summary>
        /// Callers treat a null result as no subscriber for the function.
        /// </summary>
        private RequestItem Find(string function)
        {
            lock (m_monitor)
            {
                return m_dict[function];
            }
        }

        /// <summary>
        /// Server events are in the form of a Request and a Resonse, trigger events, like show report
        /// to the serve and reports complete are at minimum one way events, i.e. the source is
        /// either the server or the Ui.  Therefor the request chain must be bi-directional
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void Subscribe(string function, RequestDelegate requestHandler)
        {
            // Find and Add happen under one lock, so two first subscriptions to the same function
            // cannot both add an entry.
            lock (m_monitor)
            {
                var handler = Find(function);
                if (handler != null)
                {
                    Service.Log.Write(Log.LogSeverity.Error, logCat,
                        "Add Request Handler {0} to List count - {1}, second one, {2} - {3}",
                        RequestString, m_dict.Count, function, requestHandler.Method.Name);
                    // A second subscriber is chained onto the existing delegate, so one request
                    // calls every handler in subscription order.
                    handler.Handle += requestHandler;
                }
                else
                {
                    Service.Log.Write(Log.LogSeverity.Error, logCat,
                        "Add Request Handler {0} to List, count - {1}, {2} - {3}",
                        RequestString, m_dict.Count, function, requestHandler.Method.Name);
                    m_dict.Add(function, new RequestItem(function, requestHandler));
                }
            }
        }

        public void Unsubscribe(string function, RequestDelegate requestHandler)
        {
            lock (m_monitor)
            {
                var handler = Find(function);
                if (handler != null)
                {
                    handler.Handle -= requestHandler;
                    // When the last handler is removed the entry is dropped, so a later request
                    // for the function takes the missing-handler path in HandleRequest.
                    if (handler.Handle == null)
                    {
                        m_dict.Remove(handler.Function);
                    }
                }
            }
        }

        /// <summary>
        /// In the event request, the function may be an event or the service, sent from the client
        /// this is returned for visual on the channel as a Response
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="item"></param>
        public void HandleRequest(Connection conn, PortalTransportMsg ptm)
        {
            Service.Log.Write(Log.LogSeverity.Info, logCat,
                "{0}.HandleRequest: {1} Function = {2}, ResponseID = {3}",
                GetType().Name, RequestString, ptm.function, ptm.responseId);

            // The handler is invoked after Find has released the lock, so a handler may subscribe
            // or unsubscribe without blocking.
            var handler = Find(ptm.function);
            //If the application is built correctly, the function won't be missing
            if (handler != null)
            {
                handler.Handle(conn, ptm);
            }
            else
            {
                System.Text.StringBuilder sbMsg = new System.Text.StringBuilder();
                sbMsg.Append("Request function missing: ");
                if (conn != null)
                    sbMsg.AppendFormat("Conn: {0}, ", conn.Id);
                sbMsg.AppendFormat("Function: \"{0}\"", ptm.function);
                if (ptm.message != null)
                    sbMsg.AppendFormat( ", message: \"{0}\"", ptm.message);

                Service.Log.Write(Log.LogSeverity.Error, logCat, ptm.slevel, "{0}", sbMsg);
                //Need to respond to avoid infinate loop
                if (!string.IsNullOrEmpty(ptm.responseId))
                {
                    string xResp = PortalResponse.PortalDialogResponse
                        (false, ptm.function, ptm.responseId);
                    Service.PortalSend(conn, ptm.slevel, xResp, false);
                }
            }
        }

        public void HandleRequest(Connection conn, string xmlMessage)
        {
            // Parses with RequestString as the root, so a message with a different root arrives
            // with unassigned fields.
            PortalTransportMsg ptm = new PortalTransportMsg(RequestString, xmlMessage);
            HandleRequest(conn, ptm);
        }
    }

    /// <summary>
    /// This request will block until the information is recieved, for single responses like Hash, Settings, etc.
    /// </summary>
    public class WaitForSingleResponse : WaitForResponse
    {
        /// <summary>
        /// Passed to the base constructor together with a count of 1; how they are applied is up to
        /// WaitForResponse.
        /// </summary>
        public const int WS_MaxWaitTime = 15; //15 seconds
        public const int WS_DelayTime = 500;

        /// <summary>
        /// Holds the last non-empty reply. It stays null if none arrives, and ToXml then leaves out
        /// CustomMsg.
        /// </summary>
        private string m_replyMsg;
        public WaitForSingleResponse(IEvent request, Connection conn, PortalTransportMsg ptm, string respName)
            : base(request, conn, ptm, respName, WS_MaxWaitTime, WS_DelayTime, 1)
        {
        }

        #region Implementation of IWaitForResponse

        /// <summary>
        /// lastApply is not consulted. Any non-empty reply replaces the stored one and returns
        /// true; an empty one is logged and returns false without clearing an earlier reply.
        /// </summary>
        public override bool AppliedMessage(IComponentBase consumer, string replyMessage, bool lastApply)
        {
            if (!string.IsNullOrEmpty(replyMessage))
            {
                m_replyMsg = replyMessage;
                return true;
            }
            Service.Log.Write(Log.LogSeverity.Error, Log.LogCat.Exception,
                "{0} - Applied Message returned empty from {1}",
                m_debugMsg, consumer.ObjectName);
            return false;
        }

        public override void SendResponse(Connection conn)
        {
            // The reply travels in the message field, that is the CustomMsg attribute. The
            // overload marks the response Sensitive and complete, while the send itself passes
            // Secure.
            string xmlResp = PortalResponse.PortalDialogResponse(eSensitivity.Sensitive, Function, ResponseId, m_replyMsg);
            Service.PortalSend(conn, eSensitivity.Secure, xmlResp, false);
        }

        #endregion
    }
}
