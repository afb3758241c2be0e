/*
 * Maps numeric event codes to display names and payload classes, and posts and parses the XML
 * payloads for reboot requests, operations, tampering alerts and task completion. Each Throw
 * helper builds an XML document with XmlHelper, wraps its outer XML in an XmlEvent, or wraps the
 * operation in an OpEvent, and hands it to Service.Event.PostEvent, optionally after a delay. The
 * matching Read helpers open the same XML string with an XmlHelper reader and fall back to
 * defaults when an element or attribute is absent. Writer and reader must agree on element and
 * attribute names, and on Helper.FeatureList for the feature tag. DALTALIXDataEvent is the base for the
 * data-style events; BoolEvent and IntEvent write their single value to a "Data" attribute in both
 * XML and parameter form, and ActionEvent carries a delegate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using DALTALIX.Adapters;
using DALTALIX.Interfaces;
using DALTALIX.Reporting;
using DALTALIX.Abstract;
using DALTALIX.Base;
using DALTALIX.Basal;
using DALTALIX.Script;
using DALTALIX.Utility;
using DALTALIX.Collections.Generic;

namespace DALTALIX.Event
{
    /// <summary>
    /// Holds the event identifiers, the EventType registrations that pair each identifier with a
    /// display name and a payload class, and static helpers that post or read specific events. Each
    /// long constant is the key an EventType is built from, so two constants with the same value
    /// would make their registrations indistinguishable. The int reboot levels near the end are a
    /// separate numeric space used only as the Level value in ThrowRebootRequest, so a level of 5
    /// has nothing to do with InitCompleteEvent.
    /// </summary>
    public class DataEvents
    {
        /// <summary>Location changed</summary>
        public const long LocationChangeEvent = 3;
        /// <summary>Start policy update handshake?</summary>
        public const long PolicyUpdateEvent = 4;
        /// <summary>All engines are initialized</summary>
        public const long InitCompleteEvent = 5;
        /// <summary>New Enforcer Policy</summary>
        public const long EnforcerPolicyEvent = 6;
        /// <summary>Network Environment has changed</summary>
        public const long NetworkEnvChangeEvent = 7;
        /// <summary>Sample Frequency has changed</summary>
        public const long SampleFrequencyEvent = 8;
        /// <summary>Reporting policy has changed</summary>
        public const long ReportChangeEvent = 9;
        /// <summary>New Log Severity level</summary>
        public const long LogChangeEvent = 10;
        /// <summary>Cron sheduling event</summary>
        public const long CronEvent = 11;
        /// <summary>Script enforcer request</summary>
        public const long ScriptRequestEvent = 12;
        /// <summary>Adapter arrived</summary>
        public const long AdapterArrivalEvent = 13;
        /// <summary>Adapter removal-time has arrived</summary>
        public const long AdapterRemovalEvent = 14;
        /// <summary>New adapter link has established</summary>
        public const long AdapterConnectEvent = 15;
        /// <summary>Current adapter link is lost</summary>
        public const long AdapterDisconnectEvent = 16;
        /// <summary>sent by components to signal done</summary>
        public const long TaskCompleteEvent = 17;
        /// <summary>a custom message has arrived</summary>
        public const long CustomMsgEvent = 18;
        /// <summary>an engine operation has been requested</summary>
        public const long OperationEvent = 19;
        /// <summary>request a reboot</summary>
        public const long RequestRebootEvent = 20;
        /// <summary>Request Application Control/Clean</summary>
        public const long AppControlEvent = 21;
        /// <summary>Security Client Status has changed</summary>
        public const long ClientStatusEvent = 22;
        /// <summary>Client diagnostics request</summary>
        public const long DiagnosticsEvent = 23;
        /// <summary>Volume status has changed</summary>
        public const long VolumeChangeEvent = 24;
        /// <summary>User has logged in or off</summary>
        public const long UserEnvironmentEvent = 25;
        /// <summary>Computer initial startup or wakeup event</summary>
        public const long ComputerEnvironmentEvent = 26;
        /// <summary>Security Location Change has completed</summary>
        public const long LocationChangeCompleteEvent = 27;
        /// <summary>Load policies from the store</summary>
        public const long FetchPolicyEvent = 28;
        /// <summary>Delete a policy from store</summary>
        public const long DeletePolicyEvent = 29;
        /// <summary>Posts initialization process progress information</summary>
        public const long InitPhaseEvent = 30;
        /// <summary>Save a policy to the store</summary>
        public const long SavePolicyEvent = 31;
        /// <summary>User has requested posture override</summary>
        public const long RequestOverrideEvent = 32;
        /// <summary>settings have changed</summary>
        public const long SettingsChangedEvent = 33;
        /// <summary>end-user request for data</summary>
        public const long ClientRequestEvent = 34;
        /// <summary>Check for a potential file key for decryption</summary>
        public const long FileCheckEvent = 35;
        /// <summary>generate a native message</summary>
        public const long ExecuteMessageEvent = 36;
        /// <summary>Notification that policy update has completed</summary>
        public const long UpdatePolicyCompleteEvent = 37;
        /// <summary>user has logged in </summary>
        public const long UserLoginEvent = 38;
        /// <summary>timed event</summary>
        public const long InternalTimerEvent = 39;
        /// <summary>Notification of network changes</summary>
        public const long NetworkStatusChangeEvent = 40;
        /// <summary>A new user is logging in to the machine; managed user may or not</summary>
        public const long NewUserProcessEvent = 41;
        /// <summary>New usb device has connected</summary>
        public const long USBDeviceChangedEvent = 42;
        /// <summary>Update ignored, suppression mode on</summary>
        public const long PolicyUpdateSupressedEvent = 43;
        /// <summary>Update ignored, suppression mode on</summary>
        public const long EnforcerPolicyUpdateSupressedEvent = 44;
        /// <summary>Network Location change complete event type</summary>
        public const long NetworkLocationChangeCompleteEvent = 45;
        /// <summary>Assigned Location change complete event type</summary>
        public const long AssignedLocationChangeCompleteEvent = 46;
        /// <summary>Engine signal-to-component to refresh</summary>
        public const long RefreshRequiredEvent = 47;
        /// <summary>Delete the named file</summary>
        public const long DeleteFileEvent = 48;
        /// <summary>Notification of successful driver unload</summary>
        public const long KernelDriverUnloadingEvent = 49;
        /// <summary>Encryption Status message</summary>
        public const long EncryptionStatusEvent = 50;
        /// <summary>Tell the Engine() to pull encryption stats</summary>
        public const long EncryptionStatsUpdateEvent = 51;
        /// <summary>Power change occurred</summary>
        public const long PowerChangeEvent = 52;
        /// <summary>WTS SEssion Changed</summary>
        public const long WTSSessionChangeEvent = 53;
        /// <summary>WM_Device changed</summary>
        public const long DeviceChangeEvent = 54;
        /// <summary>A Query is Sent/Posted</summary>
        public const long ContextEvent = 55;
        /// <summary>Process changed</summary>
        public const long ProcessChangeEvent = 56;
        /// <summary> Coming down; Enforcer.cs -> QIMsgReceiver</summary>
        
        // ReSharper disable once InconsistentNaming
        public const long PreStopEvent = 57;
        /// <summary>
        /// Registered as BeginPolicyUpdate with IEvent as its payload type rather than a concrete
        /// event class, like EndPolicyUpdateEvent below.
        /// </summary>
        public const long BeginPolicyUpdateEvent = 58;
        /// <summary>
        /// Registered with PolicyEvent as its payload class, the same class used by AddPolicyEvent
        /// and RemovePolicyEvent.
        /// </summary>
        public const long ProviderPolicyEvent = 59;
        /// <summary>Policy Update has complete</summary>
        public const long EndPolicyUpdateEvent = 60;
        /// <summary>
        /// Registered with IEvent; it is separate from ApplyPolicySetEvent (119), whose
        /// registration expects a StringListEvent.
        /// </summary>
        public const long ApplyPolicyEvent = 61;
        /// <summary>
        /// Registered with StringEvent as its payload class, as is SessionPolicyChangeEvent that
        /// follows.
        /// </summary>
        public const long SessionSettingsChangedEvent = 62;
        /// <summary>A Session Setting</summary>
        public const long SessionPolicyChangeEvent = 63;
        /// <summary>Create a Session</summary>
        public const long CreateSessionEvent = 64;
        /// <summary>Request Settings change for a session</summary>
        public const long RequestSessionChangeEvent = 65;
        /// <summary>
        /// Registered as "Change of Session" with a StringEvent payload, whereas
        /// RequestSessionChangeEvent (65) and CreateSessionEvent (64) carry XmlEvent payloads.
        /// </summary>
        public const long SessionChangeEvent = 66;
        /// <summary>Network Location only Change</summary>
        public const long NELocationChangeEvent = 67;
        /// <summary>Display any Diagnostic data</summary>
        public const long DisplayDiagEvent = 68;
        /// <summary>WiFi changed</summary>
        public const long WiFiChangeEvent = 69;
        /// <summary>a Policy reference has been posted</summary>
        public const long AddPolicyReferenceEvent = 70;
        /// <summary>A new policy list is available</summary>
        public const long StartPolicyUpdateEvent = 71;
        /// <summary>A new policy is available</summary>
        public const long AddPolicyEvent = 72;
        /// <summary>A policy has been deleted from the store</summary>
        public const long RemovePolicyEvent = 73;
        /// <summary>All previous policies are to be removed</summary>
        public const long ClearPolicyEvent = 74;
        /// <summary>Stop Policy Update</summary>
        public const long StopPolicyUpdateEvent = 75;
        /// <summary>Reset Policy Update</summary>
        public const long ResetPolicyUpdateEvent = 76;
        /// <summary>Network Location Settings changed</summary>
        public const long AssignedNLChangedEvent = 77;
        /// <summary>User has stopped ZENworks services</summary>
        public const long UserLogoffEvent = 78;
        /// <summary>Allow the user to turn security on or off</summary>
        public const long ZENworksSessionEvent = 79;
        /// <summary>Post a Refresh request</summary>
        public const long RefreshEvent = 80;
        /// <summary>Firewall has changed</summary>
        public const long FirewallChangedEvent = 81;
        /// <summary>Address cache has changed</summary>
        public const long AddressCacheChangedEvent = 82;
        /// <summary>A WiFi change is taking place</summary>
        public const long WiFiListTriggerEvent = 83;
        /// <summary>Signal WifiState to check for change of state</summary>
        public const long WiFiCheckConnectionEvent = 84;
        /// <summary>New Effective Policy</summary>
        public const long EffectivePolicyEvent = 85;
        /// <summary>Use Policy to get the data</summary>
        public const long SESStringTokenEvent = 86;
        /// <summary>Display Policy</summary>
        public const long DisplayPolicyEvent = 87;
        /// <summary>Tagged data store has changed</summary>
        public const long TagDataChangeEvent = 88;
        /// <summary>Update encrypted file Timestamp</summary>
        public const long EncryptionProgressEvent = 89;
        /// <summary>Update zmd.config data</summary>
        public const long ZmdServersUpdateEvent = 90;
        /// <summary>Update system assigned location policy data</summary>
        public const long AssignedNLInfoChangedEvent = 91;
        /// <summary>AutoSelected Location settings changed</summary>
        public const long NELocationInfoChangeEvent = 92;
        /// <summary>Location information has changed</summary>
        public const long LocationInfoChangeEvent = 93;
        /// <summary>Pack and post Saved Report Zip files</summary>
        public const long PostSavedReportsEvent = 94;
        /// <summary>Zmd is requesting a reboot Or a policy refresh</summary>
        public const long ZmdRebootEvent = 95;
        /// <summary>Endpoint Response Injection status</summary>
        public const long ERIStatusEvent = 96;
        /// <summary>Framework status/mode has changed</summary>
        public const long FrameworkChangeEvent = 97;
        /// <summary>Configuration data has changed</summary>
        public const long ConfigChangeEvent = 98;
        /// <summary>Ask Framework to get latest auto-selection info</summary>
        public const long BootNetworkLocationInfoEvent = 99;
        /// <summary>Ask Framework to get latest assigned-location info</summary>
        public const long BootAssignedLocationInfoEvent = 100;
        /// <summary>The RegistryHackWatcher() has detected an unauthorized attempt to change Regsitry settings</summary>
        public const long RegistryHackAttemptEvent = 101;
        /// <summary>The RegistryWatcher() has detected a change in Regsitry settings</summary>
        public const long RegistryChangedEvent = 102;
        /// <summary>Stores current network env in network interface</summary>
        public const long InitializeNetworkEnvEvent = 103;
        /// <summary>Show the files contained in Diagnostics Collection</summary>
        public const long DisplayDiagFilesEvent = 104;
        /// <summary>New Safe Harbor Connections</summary>
        public const long SafeHarborNewListEvent = 105;
        /// <summary>Notificagtion of Send to Encryption action; obsolete in 7.6</summary>
        public const long RSDEncryptionChangeEvent = 106;
        /// <summary>Engine cound not confper due to hash mismatch</summary>
        public const long HackAttemptEvent = 107;
        /// <summary>New Policy settings are effective</summary>
        public const long EffectiveSettingEvent = 108;
        /// <summary>Enforcer will check for new install; modules will capture the contexts</summary>
        public const long InstallPreChecksEvent = 109;
        /// <summary>Enforcer will check for new install; modules will capture the contexts</summary>
        public const long InstallPrepEvent = 110;
        /// <summary>Enforcer will determine if installer should proceed or not</summary>
        public const long RemovePreCheck = 111;
        /// <summary>Enforcer will copy theafe contexts into the registry</summary>
        public const long UninstallPrepEvent = 112;
        /// <summary>New StoredUSB device has connected</summary>
        public const long USBStoredDeviceChangeEvent = 113;
        /// <summary>Save file as name</summary>
        public const long MoveFileEvent = 114;
        /// <summary>Network Location only Change</summary>
        public const long NetworkAddressChangeEvent = 115;
        /// <summary>Verify Store</summary>
        public const long ValidateStoreEvent = 116;
        /// <summary>positive response</summary>
        public const long StoreHasPolicyEvent = 117;
        /// <summary>Clear Custom msg Window event</summary>
        public const long CloseMessageEvent = 118;
        /// <summary>reapply the policy set</summary>
        public const long ApplyPolicySetEvent = 119;
        /// <summary>execute an action</summary>
        public const long ActionEvent = 120;
        /// <summary>sent by components to async send a value across app domains</summary>
        public const long TransitionReturnEvent = 121;
        /// <summary>Internal information passing</summary>
        public const long PassInternalInformationEvent = 122;
        /// <summary>The directory of MS Encrypted folders on the client has changed</summary>
        public const long MSEncryptedFoldersEvent = 123;
        /// <summary>Need to turn off display</summary>
        public const int SHUTDOWN_REQUIRED = -1;
        /// <summary>Required</summary>
        public const int REBOOT_REQUIRED = 0;
        /// <summary>request to reboot is only suggested</summary>
        public const int REBOOT_SUGGESTED = 5;
        /// <summary>Subsystems do not need to shutdown or reboot</summary>
        public const int REBOOT_NOT_REQUIRED = 10;
        /// <summary>used to construct event lists</summary>
        internal static EventType
                                LocationChange = new EventType(LocationChangeEvent,"Security Location Change",typeof(XmlEvent)),
                                PolicyUpdate = new EventType(PolicyUpdateEvent,"Policy Update", typeof(XmlEvent)),
                                InitComplete = new EventType(InitCompleteEvent,"Engine Init Done",typeof(IEvent)),
                                EnforcerPolicy = new EventType(EnforcerPolicyEvent,"Enforcer Policy",typeof(XmlEvent)),
                                NetworkEnvChange = new EventType(NetworkEnvChangeEvent,"Network Environment Change",typeof(DALTALIXDataEvent)),
                                SampleFrequency = new EventType(SampleFrequencyEvent,"Sample Frequency",typeof(StringEvent)),
                                ReportChange = new EventType(ReportChangeEvent,"Report Change",typeof(IEvent)),
                                LogChange = new EventType(LogChangeEvent,"Log Change",typeof(IEvent)),
                                Cron = new EventType(CronEvent,"Cron Event",typeof(XmlEvent)),
                                ScriptRequest = new EventType(ScriptRequestEvent,"Script Request",typeof(ScriptOpEvent)),
                                AdapterArrival = new EventType(AdapterArrivalEvent,"Network Adapter Arrival",typeof(XmlEvent)),
                                AdapterRemoval = new EventType(AdapterRemovalEvent,"Network Adapter Removal",typeof(XmlEvent)),
                                AdapterConnect = new EventType(AdapterConnectEvent,"Network Adapter Connect",typeof(XmlEvent)),
                                AdapterDisconnect = new EventType(AdapterDisconnectEvent,"Network Adapter Disconnect",typeof(XmlEvent)),
                                TaskComplete = new EventType(TaskCompleteEvent,"Task Complete", typeof(XmlEvent)),
                                CustomMsg = new EventType(CustomMsgEvent, "Custom Message", typeof(StringEvent)),
                                CloseMessage = new EventType(CloseMessageEvent, "Close Custom Message", typeof(StringEvent)),
                                Operation = new EventType(OperationEvent, "Operation", typeof(OpEvent)),
                                RequestReboot = new EventType(RequestRebootEvent, "Request Reboot", typeof(XmlEvent)),
                                AppControl = new EventType(AppControlEvent, "AppControl", typeof(XmlEvent)),
                                ClientStatus = new EventType(ClientStatusEvent, "Client Status", typeof(XmlEvent)),
                                Diagnostics = new EventType(DiagnosticsEvent, "Diagnostics", typeof(XmlEvent)),
                                VolumeChange = new EventType(VolumeChangeEvent, "Volume Change", typeof(IEvent)),
                                UserEnvironment = new EventType(UserEnvironmentEvent, "User Environment", typeof(XmlEvent)),
                                ComputerEnvironment = new EventType(ComputerEnvironmentEvent, "Computer Environment", typeof(XmlEvent)),
                                LocationChangeComplete = new EventType(LocationChangeCompleteEvent, "Security Location Change Complete", typeof(XmlEvent)),
                                FetchPolicy = new EventType(FetchPolicyEvent, "Fetch Policy from Store", typeof(StringListEvent)),
                                DeletePolicy = new EventType(DeletePolicyEvent, "Delete Policy Request", typeof(XmlEvent)),
                                InitPhase = new EventType(InitPhaseEvent, "Init Phase", typeof(StringEvent)),
                                SavePolicy = new EventType(SavePolicyEvent, "Save Policy", typeof(XmlEvent)),
                                RequestOverride = new EventType(RequestOverrideEvent, "Request Override", typeof(XmlEvent)),
                                PassInternalInformation = new EventType(PassInternalInformationEvent, "Pass Internal Information", typeof(XmlEvent)),
                                SettingsChanged = new EventType(SettingsChangedEvent, "Settings Changed", typeof(StringListEvent)),
                                ClientRequest = new EventType(ClientRequestEvent, "Client Request", typeof(XmlEvent)),
                                FileCheck = new EventType(FileCheckEvent, "File Check", typeof(IEvent)),
                                ExecuteMessage = new EventType(ExecuteMessageEvent, "Execute Launch Link", typeof(StringEvent)),
                                UpdatePolicyComplete = new EventType(UpdatePolicyCompleteEvent, "Update Policy Complete", typeof(StringEvent)),
                                UserLogin = new EventType(UserLoginEvent, "User Login Detected", typeof(XmlEvent)),
                                InternalTimer = new EventType(InternalTimerEvent, "Internal Timer", typeof(StringEvent)),
                                NetworkStatusChange = new EventType(NetworkStatusChangeEvent, "Network Status Change", typeof(IEvent)),
                                NewUserProcess = new EventType(NewUserProcessEvent, "New Primary User Process", typeof(IEvent)),
                                USBDeviceChanged = new EventType(USBDeviceChangedEvent, "USB Device Change", typeof(IEvent)),
                                PolicyUpdateSupressed = new EventType(PolicyUpdateSupressedEvent, "Policy Update Supressed", typeof(IEvent)),
                                EnforcerPolicyUpdateSupressed = new EventType(EnforcerPolicyUpdateSupressedEvent, "Enforcer Policy Update Supressed", typeof(IEvent)),
                                NetworkLocationChangeComplete = new EventType(NetworkLocationChangeCompleteEvent, "Network Location Change Complete", typeof(XmlEvent)),
                                AssignedLocationChangeComplete = new EventType(AssignedLocationChangeCompleteEvent, "Assigned Location Change Complete", typeof(XmlEvent)),
                                RefreshRequired = new EventType(RefreshRequiredEvent, "Component Refresh Required", typeof(StringListEvent)),
                                DeleteFile = new EventType(DeleteFileEvent, "Delete File Request", typeof(StringEvent)),
                                KernelDriverUnloading = new EventType(KernelDriverUnloadingEvent, "Kernel Driver Unloading", typeof(StringEvent)),
                                EncryptionStatus = new EventType(EncryptionStatusEvent, "Encryption Status", typeof(XmlEvent)),
                                EncryptionStatsUpdate = new EventType(EncryptionStatsUpdateEvent, "Encryption Status Update", typeof(BoolEvent)),
                                PowerChange = new EventType(PowerChangeEvent, "Power Change", typeof(IntEvent)),
                                WTSSessionChange = new EventType(WTSSessionChangeEvent, "WTS Session Change", typeof(XmlEvent)),
                                DeviceChange = new EventType(DeviceChangeEvent, "Device Change", typeof(XmlEvent)),
                                Context = new EventType(ContextEvent, "Context", typeof(XmlEvent)),
                                ProcessChange = new EventType(ProcessChangeEvent, "Process Change", typeof(XmlEvent)),
                                PreStop = new EventType(PreStopEvent, "Pre-Stop", typeof(BoolEvent)),
                                BeginPolicyUpdate = new EventType(BeginPolicyUpdateEvent, "Begin Policy Update", typeof(IEvent)),
                                ProviderPolicy = new EventType(ProviderPolicyEvent, "Provider Policy", typeof(PolicyEvent)),
                                EndPolicyUpdate = new EventType(EndPolicyUpdateEvent, "End PolicyUpdate", typeof(IEvent)),
                                ApplyPolicy = new EventType(ApplyPolicyEvent, "Apply Policy", typeof(IEvent)),
                                SessionSettingsChanged = new EventType(SessionSettingsChangedEvent, "Session Settings Changed", typeof(StringEvent)),
                                SessionPolicyChange = new EventType(SessionPolicyChangeEvent, "Session Policy Changed (re-calc)", typeof(StringEvent)),
                                CreateSession = new EventType(CreateSessionEvent, "Create Session", typeof(XmlEvent)),
                                RequestSessionChange = new EventType(RequestSessionChangeEvent, "Request Session Change", typeof(XmlEvent)),
                                SessionChange = new EventType(SessionChangeEvent, "Change of Session", typeof(StringEvent)),
                                NELocationChange = new EventType(NELocationChangeEvent, "Network Location Change", typeof(XmlEvent)),
                                WiFIChange = new EventType(WiFiChangeEvent, "WiFi Change", typeof(IEvent)),
                                DisplayDiag = new EventType(DisplayDiagEvent, "Display Diagnostics", typeof(XmlEvent)),
                                AddPolicyReference = new EventType(AddPolicyReferenceEvent, "Add Policy Reference", typeof(XmlEvent)),
                                StartPolicyUpdate = new EventType(StartPolicyUpdateEvent, "Start Policy Update", typeof(StringListEvent)),
                                AddPolicy = new EventType(AddPolicyEvent, "Add Policy", typeof(PolicyEvent)),
                                RemovePolicy = new EventType(RemovePolicyEvent, "Remove Policy", typeof(PolicyEvent)),
                                ClearPolicy = new EventType(ClearPolicyEvent, "Clear Policy", typeof(StringListEvent)),
                                StopPolicyUpdate = new EventType(StopPolicyUpdateEvent, "Stop Policy Update", typeof(StringListEvent)),
                                ResetPolicyUpdate = new EventType(ResetPolicyUpdateEvent, "Reset Policy Update", typeof(StringListEvent)),
                                AssignedNLChanged = new EventType(AssignedNLChangedEvent, "Assigned Location Changed", typeof(XmlEvent)),
                                UserLogoff = new EventType(UserLogoffEvent, "User Logoff", typeof(XmlEvent)),
                                ZENworksSession = new EventType(ZENworksSessionEvent, "ZENworks Session", typeof(XmlEvent)),
                                Refresh = new EventType(RefreshEvent, "Refresh", typeof(StringEvent)),
                                FirewallChanged = new EventType(FirewallChangedEvent, "FirewallChanged", typeof(IEvent)),
                                AddressCacheChanged = new EventType(AddressCacheChangedEvent, "Address Cache Changed", typeof(AddressCacheEvent)),
                                WiFiListTrigger = new EventType(WiFiListTriggerEvent, "WiFi List Trigger", typeof(XmlEvent)),
                                WiFiConnect = new EventType(WiFiCheckConnectionEvent, "WiFi Connection Change", typeof(XmlEvent)),
                                EffectivePolicy = new EventType(EffectivePolicyEvent, "Effective Policy", typeof(XmlEvent)),
                                SESStringToken = new EventType(SESStringTokenEvent, "SESString Token", typeof(StringEvent)),
                                DisplayPolicy = new EventType(DisplayPolicyEvent, "Display Policy", typeof(DALTALIXDataEvent)),
                                TagDataChange = new EventType(TagDataChangeEvent, "Tagged Data Store Changed", typeof(StringListEvent)),
                                ZmdServersUpdate = new EventType(ZmdServersUpdateEvent, "Zmd Servers Update", typeof(IEvent)),
                                AssignedNLInfoChanged = new EventType(AssignedNLInfoChangedEvent, "Assigned Location Info Changed", typeof(XmlEvent)),
                                NELocationInfoChange = new EventType(NELocationInfoChangeEvent, "Network Location Info Changed", typeof(XmlEvent)),
                                LocationInfoChange = new EventType(LocationInfoChangeEvent, "Security Location Info Change", typeof(XmlEvent)),
                                PostSavedReports = new EventType(PostSavedReportsEvent, "Upload Saved Reports", typeof(IEvent)),
                                ZmdRebootRequest = new EventType(ZmdRebootEvent, "Zmd Reboot", typeof(StringEvent)),
                                ERIStatus = new EventType(ERIStatusEvent, "ERI Status", typeof(StringEvent)),
                                TransitionReturn = new EventType(TransitionReturnEvent, "Transition Return", typeof(StringEvent)),
                                FrameworkChange = new EventType(FrameworkChangeEvent, "FrameworkChange", typeof(StringEvent)),
                                ConfigChange = new EventType(ConfigChangeEvent, "ConfigChange", typeof(IEvent)),
                                BootNetworkLocationInfo = new EventType(BootNetworkLocationInfoEvent, "Boot Network Location Info", typeof(XmlEvent)),
                                BootAssignedLocationInfo = new EventType(BootAssignedLocationInfoEvent, "Boot Assigned Location Info", typeof(XmlEvent)),
                                RegistryHackAttempt = new EventType(RegistryHackAttemptEvent, "Registry Hack Atempt", typeof(XmlEvent)),
                                RegistryChanged = new EventType(RegistryChangedEvent, "Registry Changed", typeof(XmlEvent)),
                                InitializeNetworkEnv = new EventType(InitializeNetworkEnvEvent, "Initialize Network Environment", typeof(DALTALIXDataEvent)),
                                DisplayDiagFiles = new EventType(DisplayDiagFilesEvent, "Display Diagnostics Files", typeof(IEvent)),
                                SafeHarborNewList = new EventType(SafeHarborNewListEvent, "Safe Harbor New List", typeof(StringListEvent)),
                                RSDEncryptionChange = new EventType(RSDEncryptionChangeEvent, "RSD Encryption Change", typeof(BoolEvent)),
                                HackAttempt = new EventType(HackAttemptEvent, "Hack Attempt", typeof(XmlEvent)),
                                EffectiveSetting = new EventType(EffectiveSettingEvent, "Effective Setting", typeof(XmlEvent)),
                                InstallPreChecks = new EventType(InstallPreChecksEvent, "Install Pre-checks", typeof(StringEvent)),
                                InstallPrep = new EventType(InstallPrepEvent, "Install Prep", typeof(StringEvent)),
                                UninstallPreChecks = new EventType(RemovePreCheck, "Uninstall Pre-checks", typeof(StringEvent)),
                                UninstallPrep = new EventType(UninstallPrepEvent, "Uninstall Prep", typeof(StringEvent)),
                                USBStoredDeviceChange = new EventType(USBStoredDeviceChangeEvent, "USBStoredDevice Change", typeof(IEvent)),
                                MoveFile = new EventType(MoveFileEvent, "Move a File", typeof(StringListEvent)),
                                NetworkAddressChange = new EventType(NetworkAddressChangeEvent, "Network Address Change", typeof(IEvent)),
                                ValidateStore = new EventType(ValidateStoreEvent, "Validate Store", typeof(StringEvent)),
                                StoreHasPolicy = new EventType(StoreHasPolicyEvent, "Store Has Policy", typeof(IEvent)),
                                ApplyPolicySet = new EventType(ApplyPolicySetEvent, "Apply Policy Set", typeof(StringListEvent)),
                                Action = new EventType(ActionEvent, "Action", typeof(ActionEvent));
        /// <summary>a list of all events hard-coded into this file</summary>
        public static EventType[] EventList =
        {
                                LocationChange, PolicyUpdate, InitComplete, EnforcerPolicy, NetworkEnvChange, SampleFrequency, ReportChange, LogChange, Cron, ScriptRequest, AdapterArrival, AdapterRemoval,
                                AdapterConnect, AdapterDisconnect, TaskComplete, CustomMsg, Operation, RequestReboot, AppControl, ClientStatus, Diagnostics, VolumeChange, UserEnvironment,
                                ComputerEnvironment, LocationChangeComplete, FetchPolicy, DeletePolicy, InitPhase, SavePolicy, RequestOverride, SettingsChanged, ClientRequest, FileCheck,
                                ExecuteMessage, UpdatePolicyComplete, UserLogin, UserLogoff, InternalTimer, NetworkStatusChange, NewUserProcess, USBDeviceChanged, PolicyUpdateSupressed,
                                EnforcerPolicyUpdateSupressed, NetworkLocationChangeComplete, AssignedLocationChangeComplete, RefreshRequired, DeleteFile, KernelDriverUnloading, EncryptionStatus,
                                EncryptionStatsUpdate, PowerChange, WTSSessionChange, DeviceChange, Context, ProcessChange, PreStop, BeginPolicyUpdate, StartPolicyUpdate, AddPolicy, ProviderPolicy,
                                EndPolicyUpdate, ApplyPolicy, SessionSettingsChanged, SessionPolicyChange, CreateSession, RequestSessionChange, SessionChange, NELocationChange, WiFIChange, DisplayDiag,
                                AddPolicyReference, RemovePolicy, ClearPolicy, StopPolicyUpdate, ResetPolicyUpdate, AssignedNLChanged, ZENworksSession, Refresh, FirewallChanged, AddressCacheChanged,
                                WiFiListTrigger, WiFiConnect, EffectivePolicy, SESStringToken, DisplayPolicy, TagDataChange, ZmdServersUpdate, ZmdRebootRequest, ERIStatus, FrameworkChange, ConfigChange, PassInternalInformation, AssignedNLInfoChanged,
                                NELocationInfoChange, LocationInfoChange, PostSavedReports, BootNetworkLocationInfo, BootAssignedLocationInfo, RegistryHackAttempt, RegistryChanged, InitializeNetworkEnv,
                                DisplayDiagFiles, SafeHarborNewList, RSDEncryptionChange, TransitionReturn, HackAttempt, EffectiveSetting, InstallPreChecks, InstallPrep, UninstallPreChecks,
                                UninstallPrep, USBStoredDeviceChange, MoveFile, NetworkAddressChange, ValidateStore, StoreHasPolicy, CloseMessage, ApplyPolicySet, Action, DALTALIXEvent.Empty, DALTALIXEvent.Unknown,
                                DALTALIXEvent.AllEvents, DALTALIXEvent.Timer, DALTALIXEvent.TotalEvents
        };
        /// <summary>Create a RequestReboot event and post to Service.Event</summary>
        /// <param name="producer">the thing generating the original event</param>
        /// <param name="level">enum: Never, Required, Suggested</param>
        /// <param name="comment">optional comment added to the request</param>
        /// <param name="delay">wait this many seconds before posting the event (asynchronously)</param>
        public static void ThrowRebootRequest(IEventProducer producer, int level, string comment, int delay = 0)
        {
            // <RequestReboot Feature="Client Security"/>
            var ev = new XmlEvent(RequestRebootEvent, eSensitivity.Detailed, DALTALIXFeature.All);
            // Builds a new document whose root element is RequestReboot. The document
            // out-parameter is discarded because the root node's OwnerDocument reaches the same
            // document at the serialisation step.
            XmlHelper.CreateDocument("RequestReboot", out _, out var requestNode);
            // Writes the feature as its tag text from Helper.FeatureList, looked up by the
            // producer's feature number, not as the raw number. A reader must convert it back
            // through the same list, as ReadHackAttempt does with ReadAttributeAsTag.
            XmlHelper.AddAttributeAsTag(Helper.FeatureList, "Feature", (int)producer.Feature, requestNode);
            // The level is written as an integer attribute, so passing REBOOT_SUGGESTED produces a
            // Level of 5 and SHUTDOWN_REQUIRED produces -1.
            XmlHelper.AddAttributeAsInt("Level", level, requestNode);
            // When comment is null or empty, the Comment attribute is left out entirely rather
            // than written empty.
            if (!string.IsNullOrEmpty(comment)) XmlHelper.AddAttribute("Comment", comment, requestNode);
            // Serialises the whole owning document, root included, into the event's xml string.
            // Subscribers therefore receive text and must parse it again.
            ev.xml = requestNode.OwnerDocument.OuterXml;
            // The delay in seconds is passed straight through, with 0 as the default.
            // EventSuppression.none is always used, so callers cannot pick a suppression mode for
            // reboot requests.
            Service.Event.PostEvent(producer, ev, delay, EventSuppression.none);
        }

        /// <summary>
        /// Wraps an operation code and its data string in an OpEvent of type OperationEvent and
        /// posts it on Service.Event. The optional delay and suppression values are passed through
        /// unchanged.
        /// </summary>
        public static void ThrowOperationRequest(IEventProducer producer, eSensitivity sLevel, DALTALIXFeature opFeature, long operation, string data, int delayInSeconds = 0, EventSuppression suppress = EventSuppression.none)
        {
            // An operation code of 0 is treated as "nothing to do": no event is posted and the
            // caller gets no signal that the request was dropped.
            if (operation != 0) Service.Event.PostEvent(producer, new OpEvent(OperationEvent, sLevel, opFeature, operation, data),delayInSeconds, suppress);
        }

        /// <summary>
        /// Builds a HackAttempt document with the feature tag, the current local time, the action,
        /// and optional type, description and id. It adds a ForeignKeys child holding refId and the
        /// key list, then posts the document at once as an XmlEvent of type HackAttemptEvent.
        /// ReadHackAttempt reverses this, so attribute and element names here must match that
        /// method.
        /// </summary>
        public static void ThrowHackAttempt(IEventProducer producer, DALTALIXFeature feature, string refId, IList<TaggedString> fkList, string action, string type, string description, string id)
        {
            // <HackAttempt Feature="USB Device Control" Date="timestamp" Action="string" Type="string" Description="string" ID="uuid" >
            //   <ForeignKeys RefID="uuid" Key_0="string" Key_1="string" Key_2="string" Key_3="string" Key_4="string" Key_5="string" Key_6="string" Key_7="string" />
            XmlHelper.CreateDocument("HackAttempt", out var document, out var root);
            // The feature is stored as tag text from Helper.FeatureList, which ReadHackAttempt
            // converts back to a number through the same list.
            XmlHelper.AddAttributeAsTag(Helper.FeatureList, "Feature", (int)feature, root);
            // Records local time from DateTime.Now rather than UTC. ReadHackAttempt returns it
            // through ReadAttributeAsDate.
            XmlHelper.AddAttributeAsDate("Date", DateTime.Now, root, false);
            // Action is added unconditionally, unlike the three attributes after it, which are
            // written only when they have content.
            XmlHelper.AddAttribute("Action", action, root);
            // The optional attributes are omitted when null or empty. ReadHackAttempt defaults
            // each to string.Empty, so an omitted value and an empty value read back the same.
            if (!string.IsNullOrEmpty(type)) XmlHelper.AddAttribute("Type", type, root);
            if (!string.IsNullOrEmpty(description)) XmlHelper.AddAttribute("Description", description, root);
            if (!string.IsNullOrEmpty(id)) XmlHelper.AddAttribute("ID", id, root);
            
            // Creates the ForeignKeys child with empty text. The keys are added as attributes of
            // this node, as the sample layout above shows, so the element's name must match the
            // one ReadKeysFromXml is given.
            var fkNode = XmlHelper.AddElement("ForeignKeys", string.Empty, root);
            // ForeignKeys.AddKeyListToXml writes refId and every tagged string in fkList onto the
            // ForeignKeys node. ReadHackAttempt recovers them with ReadKeysFromXml on the same
            // element name.
            ForeignKeys.AddKeyListToXml(refId, fkList, fkNode);

            // Unlike the reboot and task-complete helpers, which always use DALTALIXFeature.All, the
            // event is stamped with the caller's feature.
            var ev = new XmlEvent(HackAttemptEvent, eSensitivity.Detailed, feature, document.OuterXml);
            // Posted with no delay and without the suppression argument the other helpers pass.
            Service.Event.PostEvent(producer, ev);
        }

        /// <summary>
        /// Reverses ThrowHackAttempt. Every out-parameter gets a default first, so callers always
        /// receive usable values even when the XML has no root element. Root attributes are read
        /// through one reader, while the foreign keys are parsed separately from the raw string
        /// afterwards.
        /// </summary>
        public static void ReadHackAttempt(string xml, out DALTALIXFeature feature, out DateTime recordTime, out string fkRefId, out List<TaggedString> fkList, out string action, out string type, out string description, out string id)
        {
            // DALTALIXFeature.All is the result only when no root element is found. If the root exists
            // but lacks Feature, the read below supplies 0 instead.
            feature = DALTALIXFeature.All;
            // DateTime.MinValue marks "no date", both when the root is missing and when the Date
            // attribute is absent.
            recordTime = DateTime.MinValue;
            fkRefId = string.Empty;
            // A new, empty list is created so callers can enumerate it without a null check.
            // ReadKeysFromXml fills this same instance.
            fkList = new List<TaggedString>();
            action = string.Empty;
            type = string.Empty;
            description = string.Empty;
            id = string.Empty;

            // FindRootNode gives a reader positioned at the root element and reports through found
            // whether there was one. The using block disposes that reader before the foreign keys
            // are parsed.
            using (var reader = XmlHelper.FindRootNode(xml, out var found))
            {
                // When no root element exists, every output keeps the default assigned above.
                if (found)
                {
                    // The tag text is mapped back to its number through Helper.FeatureList, with 0
                    // as the fallback, and then cast to DALTALIXFeature.
                    feature = (DALTALIXFeature) XmlHelper.ReadAttributeAsTag(reader, Helper.FeatureList, "Feature", 0);
                    // Each attribute read supplies its own default, so a document that carries
                    // only Feature and Action still yields empty strings for Type, Description and
                    // ID.
                    recordTime = XmlHelper.ReadAttributeAsDate(reader, "Date", DateTime.MinValue);
                    action = XmlHelper.ReadAttributeAsString(reader, "Action", string.Empty);
                    type = XmlHelper.ReadAttributeAsString(reader, "Type", string.Empty);
                    description = XmlHelper.ReadAttributeAsString(reader, "Description", string.Empty);
                    id = XmlHelper.ReadAttributeAsString(reader, "ID", string.Empty);
                }
            }

            // The keys are read from the xml string itself, not from the reader. This step runs
            // even when found is false and overwrites the empty fkRefId set earlier.
            ForeignKeys.ReadKeysFromXml(xml, "ForeignKeys", out fkRefId, fkList);
        }

        /// <summary>
        /// Posts a TaskComplete XmlEvent naming the finished task by refId, with an optional extra
        /// string. ReadTaskCompletedEvent is the matching reader.
        /// </summary>
        public static void ThrowTaskCompleteEvent(IEventProducer producer, string refId, string additional = null)
        {
            // A null or empty refId posts nothing, so no completion notice exists for a task with
            // no reference.
            if (!string.IsNullOrEmpty(refId))
            {
                // The root element is TaskComplete. The data goes on the Task child created next,
                // because ReadTaskCompletedEvent searches for the Task element and would find
                // nothing on the root.
                XmlHelper.CreateDocument("TaskComplete", out _, out var parent);
                var taskNode = XmlHelper.AddElement("Task", null, parent);
                // The task's reference id is always written here, since the empty case was
                // filtered out above.
                XmlHelper.AddAttribute("ReferenceID", refId, taskNode);
                // Additional is written only when it has content. The reader returns string.Empty
                // either way, so absent and empty cannot be told apart.
                if (!string.IsNullOrEmpty(additional)) XmlHelper.AddAttribute("Additional", additional, taskNode);
                // The event is stamped with DALTALIXFeature.All, and the whole owning document is
                // serialised through the Task node's parent.
                var ev = new XmlEvent(TaskCompleteEvent, eSensitivity.Detailed, DALTALIXFeature.All, parent.OwnerDocument.OuterXml);
                // Posted immediately, with no delay or suppression argument.
                Service.Event.PostEvent(producer, ev);
            }
        }

        /// <summary>
        /// Pulls ReferenceID and Additional from the Task element of a TaskComplete payload. The
        /// event is cast to XmlEvent, so passing any other event class throws InvalidCastException
        /// before anything is read. Both outputs are string.Empty when no Task element exists.
        /// </summary>
        public static void ReadTaskCompletedEvent(IEvent ev, out string refId, out string additional)
        {
            refId = string.Empty;
            additional = string.Empty;
            // FindElement opens the event's xml and reports through found whether a Task element
            // was located. The reader is disposed when the block ends.
            using (var reader = XmlHelper.FindElement(((XmlEvent) ev).xml, "Task", out var found))
            {
                // If no Task element is present, both outputs keep their empty defaults.
                if (found)
                {
                    // Missing attributes fall back to string.Empty, matching
                    // ThrowTaskCompleteEvent, which omits Additional when it is empty.
                    refId = XmlHelper.ReadAttributeAsString(reader, "ReferenceID", string.Empty);
                    additional = XmlHelper.ReadAttributeAsString(reader, "Additional", string.Empty);
                }
            }
        }

        /// <summary>
        /// Builds the same OpEvent as ThrowOperationRequest but posts it through a WaitForEvent
        /// object rather than directly on Service.Event. Unlike ThrowOperationRequest, an operation
        /// of 0 is not filtered out, and no delay or suppression is passed.
        /// </summary>
        public static void WaitForOpRequest(IEventProducer producer, eSensitivity sLevel, DALTALIXFeature opFeature, long operation, string data)
        {
            // The WaitForEvent takes the producer's LCat and a label built from its ObjectName;
            // for example, a producer named Scanner gives "WaitForOpRequest: Scanner".
            var wfe = new WaitForEvent(producer.LCat, "WaitForOpRequest: " + producer.ObjectName);
            var ev = new OpEvent(OperationEvent, sLevel, opFeature, operation, data);
            // Posting is delegated to the WaitForEvent instance, which is created fresh for each
            // call and discarded afterwards.
            wfe.PostEvent(producer, ev);
        }

        /// <summary>
        /// Posts an OperationEvent through a WaitForResponseEvent and returns that object's
        /// ResponseMessage once PostEvent has returned. This gives callers a string reply where
        /// WaitForOpRequest gives none.
        /// </summary>
        public static string WaitForOpResponse(IEventProducer producer, eSensitivity sLevel, DALTALIXFeature opFeature, long operation, string data)
        {
            // The label uses the same "WaitForOpRequest: " prefix plus the producer's ObjectName
            // that WaitForOpRequest uses.
            var wfe = new WaitForResponseEvent(producer.LCat, "WaitForOpRequest: " + producer.ObjectName);
            var ev = new OpEvent(OperationEvent, sLevel, opFeature, operation, data);
            // PostEvent runs on the per-call WaitForResponseEvent, so the response read next
            // belongs only to this request.
            wfe.PostEvent(producer, ev);
            // Returns whatever ResponseMessage holds on the WaitForResponseEvent at the moment
            // PostEvent has returned.
            return wfe.ResponseMessage;
        }
    }

    /// <summary>
    /// Base class for the data-style events. It fixes EventStyle.data when calling DALTALIXEvent, so
    /// subclasses supply only the type, sensitivity and optional feature.
    /// </summary>
    public class DALTALIXDataEvent : DALTALIXEvent
    {
        /// <summary>
        /// Without a feature argument, the feature is left to the base DALTALIXEvent constructor.
        /// </summary>
        public DALTALIXDataEvent(long eventType, eSensitivity sLevel) : base(EventStyle.data, eventType, sLevel)
        { }

        /// <summary>
        /// Passes the feature through to DALTALIXEvent alongside EventStyle.data.
        /// </summary>
        public DALTALIXDataEvent(long eventType, eSensitivity slevel, DALTALIXFeature feature) : base(EventStyle.data, eventType, slevel, feature) 
        { }
        // ReSharper disable once RedundantOverriddenMember
        public override string EventTypeName => "DataEvent";

        /// <summary>
        /// Only delegates to DALTALIXEvent.FromXml. Subclasses read their own attributes and then call
        /// this method, as BoolEvent and IntEvent do.
        /// </summary>
        public override void FromXml(XmlReader reader)
        {
            base.FromXml(reader);
        }
    }

    /// <summary>
    /// Carries a delegate to run, always under event type DataEvents.ActionEvent (120). Inside this
    /// class the bare name ActionEvent means the class itself, which is why the constructor
    /// qualifies the constant with DataEvents. The class does not override ToXml or ToParameters,
    /// so the delegate and ActionID are not written by it.
    /// </summary>
    public class ActionEvent : DALTALIXDataEvent
    {
        /// <summary>
        /// Set only in the constructor. It may be null, which the ToString override allows for.
        /// </summary>
        public Action Action { get; }
        /// <summary>
        /// Optional label that the ToString output shows; nothing else in this class reads it.
        /// </summary>
        public string ActionID { get; set; }

        /// <summary>
        /// Sensitivity is always Detailed; only the delegate and the feature come from the caller.
        /// </summary>
        public ActionEvent(Action action, DALTALIXFeature feature) : base(DataEvents.ActionEvent, eSensitivity.Detailed, feature)
        {
            Action = action;
        }

        public override string EventTypeName => "ActionEvent";

        protected override string ToString(eSensitivity level)
        {
            // When ShowLevel allows it, the base text is followed by the id and the delegate's
            // declaring type and method name. For example, ActionID "7" and a method Run on class
            // Job give ", Action 7: Job.Run". A null Action leaves both names blank, giving ",
            // Action 7: .".
            return ShowLevel(level) ? $"{base.ToString(level)}, Action {ActionID}: {Action?.Method.DeclaringType.Name}.{Action?.Method.Name}" : base.ToString(level);
        }
    }

    /// <summary>
    /// Data event that carries one bool under any event type, for example
    /// EncryptionStatsUpdateEvent or PreStopEvent. The value is written to a "Data" attribute in
    /// both XML and parameter form. Sensitivity is always Detailed.
    /// </summary>
    public class BoolEvent : DALTALIXDataEvent
    {
        /// <summary>
        /// Leaves data at its default of false.
        /// </summary>
        public BoolEvent(long eType) : base(eType, eSensitivity.Detailed)
        { }
        /// <summary>
        /// Stores the value without a feature, which the base constructor therefore does not
        /// receive.
        /// </summary>
        public BoolEvent(long eType, bool v_data) : base(eType, eSensitivity.Detailed)
        {
            data = v_data;
        }

        /// <summary>
        /// Feature given but no value, so data remains false until it is set.
        /// </summary>
        public BoolEvent(long eType, DALTALIXFeature feature) : base(eType, eSensitivity.Detailed, feature)
        {}

        /// <summary>
        /// The fullest form: type, feature and value.
        /// </summary>
        public BoolEvent(long eType, DALTALIXFeature feature, bool v_data) : base(eType, eSensitivity.Detailed, feature)
        {
            data = v_data;
        }

        /// <summary>
        /// Overridden name used to identify this event class.
        /// </summary>
        public override string EventTypeName => "BoolEvent";
        /// <summary>
        /// The payload. The lowercase property name differs from the "Data" attribute and parameter
        /// name used on the wire.
        /// </summary>
        public bool data { get; set; }

        protected override string ToString(eSensitivity level)
        {
            // When ShowLevel allows it, the value is appended using .NET's bool formatting, so
            // true appears as ", bool: True".
            return ShowLevel(level) ? $"{base.ToString(level)}, bool: {data}" : base.ToString(level);
        }

        /// <summary>
        /// Reads this class's attribute and then the base fields from the same reader, mirroring
        /// ToXml.
        /// </summary>
        public override void FromXml(XmlReader reader)
        {
            // Reads Data before base.FromXml runs, so it is taken while the reader is still on the
            // element the caller supplied. A missing attribute yields false.
            data = XmlHelper.ReadAttributeAsBool(reader, "Data", false);
            base.FromXml(reader);
        }

        /// <summary>
        /// Lets the base create and fill the node, then adds Data to that same node and returns it.
        /// </summary>
        public override XmlNode ToXml(XmlNode parent)
        {
            var node = base.ToXml(parent);
            // Writes the value as the Data attribute in the form ReadAttributeAsBool reads back in
            // FromXml.
            XmlHelper.AddAttributeAsBool("Data", data, node);
            return node;
        }
        // copy parms to other machine, in another process
        public override void ToParameters(NoThrowDictionary<string, string> parmList)
        {
            // The base fields go into parmList first, and this class adds its own entry after
            // them.
            base.ToParameters(parmList);
            // XmlConvert writes "true" or "false" in lowercase XML Schema form, unlike the "True"
            // produced by ToString, so consumers of the parameters should parse with XmlConvert.
            parmList.Add("Data", XmlConvert.ToString(data));
        }
    }

    /// <summary>
    /// Data event that carries one int under any event type, as PowerChangeEvent is registered. It
    /// has the same four-constructor pattern as BoolEvent and writes its value to a "Data"
    /// attribute in both XML and parameter form. Sensitivity is always Detailed.
    /// </summary>
    public class IntEvent : DALTALIXDataEvent
    {
        /// <summary>
        /// Leaves data at 0; only FromXml uses int.MinValue as a default.
        /// </summary>
        public IntEvent(long eType) : base(eType, eSensitivity.Detailed)
        { }

        /// <summary>
        /// Stores the value without passing a feature to the base.
        /// </summary>
        public IntEvent(long eType, int v_data) : base(eType, eSensitivity.Detailed)
        {
            data = v_data;
        }

        /// <summary>
        /// Feature given but no value, so data starts at 0.
        /// </summary>
        public IntEvent(long eType, DALTALIXFeature feature) : base(eType, eSensitivity.Detailed, feature)
        {}

        /// <summary>
        /// The fullest form: type, feature and value.
        /// </summary>
        public IntEvent(long eType, DALTALIXFeature feature, int v_data) : base(eType, eSensitivity.Detailed, feature)
        {
            data = v_data;
        }

        public override string EventTypeName => "IntEvent";
        /// <summary>
        /// The payload, carried on the wire as the Data attribute or parameter.
        /// </summary>
        public int data { get; set; }

        protected override string ToString(eSensitivity level)
        {
            // When ShowLevel allows it, the value is appended, for example ", int: 42".
            return ShowLevel(level) ? $"{base.ToString(level)}, int: {data}" : base.ToString(level);
        }

        public override void FromXml(XmlReader reader)
        {
            // A missing Data attribute yields int.MinValue rather than 0, so absence stays
            // distinguishable from a real zero. It cannot be told apart from a genuine
            // int.MinValue.
            data = XmlHelper.ReadAttributeAsInt(reader, "Data", int.MinValue);
            // The base fields are read after Data, the same order BoolEvent uses.
            base.FromXml(reader);
        }

        public override XmlNode ToXml(XmlNode parent)
        {
            // The base creates and fills the node, and the Data attribute is added to that node.
            var node = base.ToXml(parent);
            // Writes the value in the form ReadAttributeAsInt reads back in FromXml.
            XmlHelper.AddAttributeAsInt("Data", data, node);
            return node;
        }
        // copy parms to other machine, in another process
        public override void ToParameters(NoThrowDictionary<string, string> parmList)
        {
            // The base fields go into parmList before this class's own entry.
            base.ToParameters(parmList);
            // XmlConvert formats the int culture-invariantly, so -5 becomes "-5" regardless of the
            // machine's regional settings.
            parmList.Add("Data", XmlConvert.ToString(data));
        }
    }
}
