/*
 * Defines operation events and the pieces around them: a lookup table that ties external operation
 * names to operation codes and features, the operation code constants, and the parsing and
 * decoding of encoded operation payloads. OpEvent adds an "Op" code on top of StringEvent, so its
 * XML element and parameter list carry both "Data" and "Op". OpPayload.LoadXml walks an
 * ESMOpPayloadGroup and hands each Payload to OpPayloadValue.LoadXml, which collects one
 * OpPayloadValue per Data element. Each value is later turned into text by Decode, either as is or
 * after decryption with a supplied key.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using DALTALIX.Collections.Generic;
using DALTALIX.Log;

namespace DALTALIX.Event
{
    /// <summary>
    /// One row of an operation table: the operation code, the feature it applies to, the name it is
    /// matched by, and two flags taken as given by the caller.
    /// </summary>
    public class FTagList
    {
        /// <summary>
        /// canBeCached defaults to true and standAlone to false when the caller leaves them out.
        /// </summary>
        public FTagList(long tag, DALTALIXFeature feature, string description, bool canBeCached = true, bool standAlone = false)
        {
            Tag = tag;
            Feature = feature;
            Description = description;
            CanBeCached = canBeCached;
            StandAlone = standAlone;
        }

        public long Tag { get; private set; }

        public DALTALIXFeature Feature { get; private set; }

        public string Description { get; private set; }

        public bool CanBeCached { get; private set; }

        public bool StandAlone { get; private set; }

        /// <summary>
        /// Returns the first row whose Description equals the given text ignoring case, so
        /// "sessionlock" finds the SessionLock row. Null or empty text, or no match, returns null.
        /// </summary>
        public static FTagList Find(FTagList[] list, string description)
        {
            if (!string.IsNullOrEmpty(description))
            {
                foreach (FTagList item in list)
                {
                    if (string.Compare(item.Description, description, true) == 0)
                    {
                        return item;
                    }
                }
            }
            return null;
        }
    }

    // this event contains an operation code and optional string data
    public class OpEvent : StringEvent
    {
        public OpEvent(long eType, eSensitivity sLevel) : base(eType, sLevel)
        {
            // Operation is -1 when no code is given to a constructor, whereas FromXml falls back
            // to 0 when the "Op" attribute is absent, so the two defaults differ.
            Operation = -1;
        }

        public OpEvent(long eType, eSensitivity sLevel, DALTALIXFeature feature) : base(eType, sLevel, feature)
        {
            Operation = -1;
        }

        public OpEvent(long eType, eSensitivity sLevel, DALTALIXFeature feature, long operation) : base(eType, sLevel, feature)
        {
            Operation = operation;
        }

        /// <summary>
        /// The data goes to StringEvent, so it is written as "Data" next to "Op".
        /// </summary>
        public OpEvent(long eType, eSensitivity sLevel, DALTALIXFeature feature, long operation, string data) : base(eType, sLevel, feature, data)
        {
            Operation = operation;
        }

        public override string EventTypeName { get { return "OpEvent"; } }

        public long Operation { get; set; }

        /// <summary>
        /// Unlike the other events, this builds on baseInfo() rather than base.ToString(level), and
        /// the operation is always shown; only the data is gated by ShowLevel. Example: Operation
        /// 14 with data "X" at a shown level gives "&lt;base&gt;, op: 14, data: X".
        /// </summary>
        protected override string ToString(eSensitivity level)
        {
            return
                    ShowLevel(level) ?
                    string.Format("{0}, op: {1}, data: {2}", baseInfo(), Operation, data) :
                    string.Format("{0}, op: {1}", baseInfo(), Operation);
        }

        public override void FromXml(XmlReader reader)
        {
            // Read before the base call, as Data is in StringEvent, so both attributes come from
            // the same element. A missing "Op" gives 0.
            Operation = XmlHelper.ReadAttributeAsLong(reader, "Op", 0);

            base.FromXml(reader);
        }

        public override XmlNode ToXml(XmlNode parent)
        {
            // The base adds "Data" and this adds "Op", so the node ends up with both attributes.
            XmlNode root = base.ToXml(parent);
            XmlHelper.AddAttributeAsLong("Op", Operation, root);
            return root;
        }

        public override void ToParameters(NoThrowDictionary<string, string> parmList)
        {
            base.ToParameters(parmList);
            // XmlConvert gives the culture-independent form of the number; 12000 becomes "12000"
            // with no group separators.
            parmList.Add("Op", XmlConvert.ToString(Operation));
        }

        /// <summary>
        /// Creates an empty document whose root element is named "Operation"; only the document is
        /// returned, not the root node.
        /// </summary>
        public static XmlDocument BaseXmlDoc()
        {
            XmlDocument doc;
            XmlNode root;
            XmlHelper.CreateDocument("Operation", out doc, out root);
            return doc;
        }

        /// <summary>
        /// Operation names accepted from outside, each tied to its code and feature. FTagList.Find
        /// looks rows up by name, and the name need not match the constant's name: "SessionUnlock"
        /// maps to SessionClrLock and "FDEChangeAdminPassword" to FDEChangeAPIPassword. Only
        /// ComponentStatus is marked stand-alone, and the table's order decides which row Find
        /// returns first.
        /// </summary>
        public static FTagList[] ExternalOperationMap = new FTagList[]
        {
            new FTagList(OpType.WSCSetEnabled, DALTALIXFeature.Firewall, "ClearLocalWSCRegistrationSetting", false, false),
            new FTagList(OpType.CSDSetEnabled, DALTALIXFeature.CSD, "ClearLocalCSDSetting", false, false),
            new FTagList(OpType.SESAdminUserPwdReset, DALTALIXFeature.SES, "AdminSesUserPwdReset", false, false),
            new FTagList(OpType.CSDAdminUninstall, DALTALIXFeature.CSD, "AdminUninstall", false, false),
            new FTagList(OpType.UninstallPolicyProvider, DALTALIXFeature.All, "UninstallPolicyProvider", false, false),
            new FTagList(OpType.ZmdServerUpdate, DALTALIXFeature.All, "ZmdServers", true, false),
            new FTagList(OpType.FDESendERI, DALTALIXFeature.FDE, "FDESendERI", false, false),
            new FTagList(OpType.FDEEnableUserCapture, DALTALIXFeature.FDE, "FDEEnableUserCapture", false, false),
            new FTagList(OpType.FDEEnableSmartCardUserCapture, DALTALIXFeature.FDE, "FDEEnableSmartCardUserCapture", false, false),
            new FTagList(OpType.FDEDisableUserCapture, DALTALIXFeature.FDE, "FDEDisableUserCapture", false, false),
            new FTagList(OpType.FDETemporaryDecommission, DALTALIXFeature.FDE, "FDETemporaryDecommission", false, false),
            new FTagList(OpType.FDEPermanentDecommission, DALTALIXFeature.FDE, "FDEPermanentDecommission", false, false),
            new FTagList(OpType.FDESetPBAUserPassword, DALTALIXFeature.FDE, "FDESetPBAUserPassword", false, false),
            new FTagList(OpType.FDEChangeAPIPassword, DALTALIXFeature.FDE, "FDEChangeAdminPassword", false, false),
            new FTagList(OpType.FDECreateERIFile, DALTALIXFeature.FDE, "FDECreateERIFile", false, false),
            new FTagList(OpType.FDEQuickTaskRemovePolicy, DALTALIXFeature.FDE, "FDEQuickTaskRemovePolicy", false, false),
            new FTagList(OpType.ComponentStatus, DALTALIXFeature.All, "ComponentStatus", false, true),
            new FTagList(OpType.UninstallPrep, DALTALIXFeature.All, "UninstallPrep", true, false),
            new FTagList(OpType.InstallPrep, DALTALIXFeature.All, "InstallPrep", true, false),
            new FTagList(OpType.SessionClrLock, DALTALIXFeature.Session, "SessionUnlock", true, false),
            new FTagList(OpType.SessionLock, DALTALIXFeature.Session, "SessionLock", true, false),
            new FTagList(OpType.KeepPolicyOrder, DALTALIXFeature.Session, "KeepPolicyOrder", true, false),
            new FTagList(OpType.BlockPolicyDelivery, DALTALIXFeature.All, "BlockPolicyDelivery", true, false),
            new FTagList(OpType.UnblockPolicyDelivery, DALTALIXFeature.All, "UnblockPolicyDelivery", true, false),
            new FTagList(OpType.LoadComponent, DALTALIXFeature.Framework, "Load", false, false),
            new FTagList(OpType.FDEScript, DALTALIXFeature.FDE, "FDEScript", true, false),
            new FTagList(OpType.PBAScript, DALTALIXFeature.FDE, "PBAScript", true, false),
            new FTagList(OpType.TaggedDataOp, DALTALIXFeature.All, "TaggedDataOp", true, false),
            new FTagList(OpType.AddFeature, DALTALIXFeature.All, "AddFeature", true, false),
            new FTagList(OpType.RemoveFeature, DALTALIXFeature.All, "RemoveFeature", true, false),
            new FTagList(OpType.TriggerReports, DALTALIXFeature.All, "TriggerReports", false, false),
            new FTagList(OpType.FlushReports, DALTALIXFeature.All, "FlushReports", false, false),
            new FTagList(OpType.InTransition, DALTALIXFeature.All, "InTransition", false, false),
            new FTagList(OpType.AddTransition, DALTALIXFeature.All, "AddTransition", true, false),
            new FTagList(OpType.RemoveTransition, DALTALIXFeature.All, "RemoveTransition", true, false),
            new FTagList(OpType.CompleteTransition, DALTALIXFeature.All, "CompleteTransition", true, false),
            new FTagList(OpType.BypassFdePba, DALTALIXFeature.All, "BypassFdePba", true, false)
        };

        /// <summary>
        /// Operation codes used as the Operation value. Most codes are grouped by area in blocks
        /// starting at multiples of 1000, such as the FDE operations from 12000 and the SES ones
        /// from 8000.
        /// </summary>
        public static class OpType
        {
            public const long None = 0;
            public const long ReadRegistry = 1;
            public const long ApplySettings = 2;
            public const long DisableAdapter = 3;
            public const long EnableAdapter = 4;
            public const long BlockAdapter = 5;
            public const long UninstallPolicyProvider = 6;
            public const long ClearCache = 7;
            public const long ResetStatistics = 9;
            public const long ZmdServerUpdate = 10;
            public const long ComponentStatus = 11;
            public const long UninstallPrep = 12;
            public const long InstallPrep = 13;
            public const long LoadComponent = 14;
            public const long LoadPolicy = 15;
            public const long ClearFiles = 16;
            public const long BlockPolicyDelivery = 17;
            public const long UnblockPolicyDelivery = 18;
            public const long TaggedDataOp = 19;
            public const long Clear = 20;
            public const long Command = 21;
            public const long TriggerReports = 22;
            public const long FlushReports = 23;
            public const long DeviceAccessChange = 24;
            public const long PolicyRemoval = 25;
            public const long BypassFdePba = 26;
            public const long WSCSetEnabled = 1000;
            public const long FWActivityOp = 1001;
            public const long ComponentFileInfo = 2000;
            public const long ServicePauseRequest = 2001;
            public const long ServiceContinueRequest = 2002;
            public const long ServiceStopRequest = 2003;
            public const long AssociateSession = 2004;
            public const long PNPPolicy = 2005;
            public const long ProcessPolicy = 2006;
            public const long ProcessChangePolicy = 2007;
            public const long PNPClassPolicy = 2008;
            public const long WiFiEnvRefresh = 2009;
            public const long RequestGC = 2010;
            public const long RegistryWatch = 2011;
            public const long RegistryVerify = 2012;
            public const long RegistryFullVerify = 2013;
            public const long RegistryFile = 2014;
            public const long RegistryResource = 2015;
            public const long InstallRegistrySettings = 2016;
            public const long UpdateReferenceCount = 2017;
            public const long VolumeCheckRequest = 3000;
            public const long VolumeMapRequest = 3001;
            public const long RefreshPolicy = 3002;
            public const long VolumePNPPolicy = 3003;
            public const long VolumeMappingDelayed = 3004;
            public const long VolumeAddBitLockerControls = 3005;
            public const long VolumeDismount = 3006;
            public const long VolumeMapRequestDMK = 3007;
            public const long VolumeAddWPDDevice = 3008;
            public const long VolumeRemoveWPDDevice = 3009;
            public const long LocationChangeRequest = 4000;
            public const long ReenableLocationDecider = 4001;
            public const long Additional_AC_Policy = 5000;
            public const long FACOverride = 5001;
            public const long AutoPlayOverride = 5002;
            public const long Additional_AC_Exception = 5003;
            public const long Additional_AC_CSD_Exception = 5004;
            public const long ProcessFACOverride = 5005;
            public const long RequestPolicy = 6000;
            public const long RequestCheckin = 6001;
            public const long ResetPolicy = 6002;
            public const long RequestServiceConfig = 6003;
            public const long RequestStorePolicyList = 6004;
            public const long ShowPauseOverride = 7000;
            public const long CustomMessageRule = 7001;
            public const long SESEnabled = 8000;
            public const long SESMediaArrival = 8001;
            public const long SESSafeHarbor = 8002;
            public const long SESAdminUserPwdReset = 8003;
            public const long SESStoreEncryptionDetails = 8004;
            public const long SESClearEncryptionDetails = 8005;
            public const long SESGetEncryptionDetails = 8006;
            public const long SESGetDirEncryptionDetails = 8007;
            public const long CSDSetEnabled = 9001;
            public const long OverrideCancel = 9002;
            public const long OverrideRequest = 9003;
            public const long SupportPassword = 9004;
            public const long SupportPasswordCancel = 9005;
            public const long SupportKeyRemove = 9006;
            public const long RegistryWatcherXml = 9007;
            public const long CSDAdminUninstall = 9008;
            public const long OverridePasswordOp = 9009;
            public const long UninstallPasswordOp = 9010;
            public const long AdditionalNACPolicy = 10000;
            public const long NACOverride = 10001;
            public const long NACOSExceptionList = 10002;
            public const long UploadTransferRptNow = 11000;
            public const long FDESendERI = 12000;
            public const long FDEEnableUserCapture = 12001;
            public const long FDETemporaryDecommission = 12002;
            public const long FDEPermanentDecommission = 12003;
            public const long FDESetPBAUserPassword = 12004;
            public const long FDEChangeAPIPassword = 12005;
            public const long FDECreateERIFile = 12006;
            public const long FDEAddPbaUser = 12007;
            public const long FDEShowLastUser = 12008;
            public const long FDEDecryptDrives = 12009;
            public const long FDEGetEncryptedDrives = 12010;
            public const long FDEDisableUserCapture = 12011;
            public const long FDEEnableSmartCardUserCapture = 12012;
            public const long FDEScript = 12013;
            public const long PBAScript = 12014;
            public const long FDEQuickTaskRemovePolicy = 12015;
            public const long SessionLock = 13000;
            public const long SessionClrLock = 130001;
            public const long IsSessionLocked = 130002;
            public const long KeepPolicyOrder = 130003;
            public const long AddFeature = 130012;
            public const long RemoveFeature = 130013;
            public const long InTransition = 130014;
            public const long AddTransition = 130015;
            public const long RemoveTransition = 130016;
            public const long CompleteTransition = 130017;
            public const long MSEncryptionVolumeLookup = 14000;
        }

        /// <summary>
        /// The names the command handler uses for operation codes; each is the OpType of the
        /// same meaning.
        /// </summary>
        public static class Op
        {
            public const long AdminUninstall = OpType.CSDAdminUninstall;
            public const long SESReturnEnabled = OpType.SESEnabled;
            public const long SESReturnSafeHarbors = OpType.SESSafeHarbor;
            public const long FDELoadPolicy = OpType.FDEScript;
            public const long PbaLoadPolicy = OpType.PBAScript;
            public const long FDEPbaReset = OpType.BypassFdePba;
            public const long ComponentStatus = OpType.ComponentStatus;
            public const long EncryptionDetailsFile = OpType.SESGetEncryptionDetails;
            public const long EncryptionDetailsFolder = OpType.SESGetDirEncryptionDetails;
            public const long EncryptionDetailsClear = OpType.SESClearEncryptionDetails;
            public const long FDEEncryptionDetailsRemount = OpType.SESStoreEncryptionDetails;
            public const long CompleteTransition = OpType.CompleteTransition;
            /// <summary>
            /// No OpType has this meaning: the next free code of the FDE block.
            /// </summary>
            public const long FDEPostAudit = 12016;
        }
    }

    // a single encoded value of an operation payload
    public class OpPayloadValue
    {
        /// <summary>
        /// Element name of one encoded value inside a Payload; LoadXml compares element names
        /// against it case-sensitively.
        /// </summary>
        public const string XML_VALUE = "Value";

        /// <summary>
        /// Both strings start empty, so a value not filled by LoadXml has an Encoding that matches
        /// none of the names Decode checks.
        /// </summary>
        public OpPayloadValue()
        {
            Encoding = string.Empty;
            EncodedData = string.Empty;
        }

        public string Encoding { get; set; }

        public string EncodedData { get; set; }

        /// <summary>
        /// Returns 0 on success with the text in data; otherwise it returns a nonzero code and data
        /// stays empty. "Clear" (any case) returns EncodedData unchanged. Any other encoding is
        /// base64-decoded and decrypted: "Legacy" uses Secure.PublicKey() as the key, and
        /// "DALTALIX-AES" or "ZESM-AES" use kmk.
        /// </summary>
        public int Decode(string kmk, out string data)
        {
            int result = 0;
            data = string.Empty;

            if (string.Compare(Encoding, "Clear", true) == 0)
            {
                data = EncodedData;
                result = 0;
            }
            else
            {
                byte[] encrypted;
                byte[] decrypted = null;
                string encoded = EncodedData;

                try
                {
                    // Any exception raised from here on, including in base64 decoding or
                    // decryption, is caught below and turned into result 1.
                    Helper.base64Decode(encoded, out encrypted);

                    if (string.Compare("Legacy", Encoding, true) == 0)
                    {
                        result = Secure.BufferDecryptionB(Secure.PublicKey(), encrypted, out decrypted);
                    }
                    else if (string.Compare("DALTALIX-AES", Encoding, true) == 0 || string.Compare("ZESM-AES", Encoding, true) == 0)
                    {
                        // Both AES names take the same path and need kmk; a null or empty kmk
                        // skips decryption and returns 87 without touching data.
                        if (!string.IsNullOrEmpty(kmk))
                        {
                            result = Secure.BufferDecryptionB(kmk, encrypted, out decrypted);
                        }
                        else
                        {
                            result = 87;
                        }
                    }

                    // An encoding that matches none of the names leaves result 0 but decrypted
                    // null, so it ends with 13; for example, Encoding "Base64" returns 13.
                    if (result == 0)
                    {
                        if (decrypted != null)
                        {
                            try
                            {
                                System.Text.UTF8Encoding utf8 = new System.Text.UTF8Encoding();
                                // The decrypted bytes are taken as UTF-8 text; a failure here
                                // returns 577 and leaves data empty.
                                data = utf8.GetString(decrypted);
                            }
                            catch (Exception ex)
                            {
                                // The exception itself is discarded; only the code 577 reports it.
                                BaseExtensions.DoNothing(ex);
                                result = 577;
                            }
                        }
                        else
                        {
                            result = 13;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logs the exception at error severity and reports 1 to the caller.
                    Service.Log.Write(LogSeverity.Error, LogCat.Uninstall, ex, "OpPayloadValue: decode exception - {0} - ", data);
                    result = 1;
                }
            }

            return result;
        }

        /// <summary>
        /// Expects a reader positioned on a Payload element and reads its descendants until the
        /// reader ends. Each Value element's Encoding attribute is applied to every Data child it
        /// contains. Example: one Value with Encoding "Clear" and two Data children gives a payload
        /// with two values, both "Clear". Elements other than Value, and elements other than Data
        /// inside a Value, are skipped whole.
        /// </summary>
        public static OpPayload LoadXml(XmlReader reader)
        {
            OpPayload payload = new OpPayload();

            while (reader.Read())
            {
                //Only want element type nodes
                if (reader.NodeType == XmlNodeType.Element)
                {
                    if (reader.Name == XML_VALUE)
                    {
                        string encoding = XmlHelper.ReadAttributeAsString(reader, "Encoding", string.Empty);

                        using (XmlReader valueReader = reader.ReadSubtree())
                        {
                            // The first Read places the subtree reader on the Value element
                            // itself, so the loop below starts with its children.
                            valueReader.Read();
                            while (valueReader.Read())
                            {
                                if (valueReader.NodeType == XmlNodeType.Element)
                                {
                                    if (valueReader.Name == "Data")
                                    {
                                        OpPayloadValue value = new OpPayloadValue();
                                        using (XmlReader dataReader = valueReader.ReadSubtree())
                                        {
                                            if (dataReader.Read())
                                            {
                                                // The element's text content is read as one string
                                                // and trimmed, so line breaks and indentation around
                                                // the encoded text are dropped.
                                                value.EncodedData = dataReader.ReadElementContentAsString().Trim();
                                                value.Encoding = encoding;
                                                payload.ValueList.Add(value);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        using (XmlReader subTree = valueReader.ReadSubtree())
                                        {
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Disposing the subtree reader skips this element together with its
                        // children.
                        using (XmlReader subTree = reader.ReadSubtree())
                        {
                        }
                    }
                }
            }

            return payload;
        }
    }

    // a payload of an operation, holding a list of encoded values
    public class OpPayload
    {
        /// <summary>
        /// Name of the element that encloses all Payload elements. LoadXml looks it up with
        /// XmlHelper.FindElement and returns no payloads when it is not found.
        /// </summary>
        public const string XML_PAYLOAD_GROUP = "ESMOpPayloadGroup";
        public const string XML_PAYLOAD = "Payload";

        public OpPayload()
        {
            ValueList = new List<OpPayloadValue>();
        }

        public List<OpPayloadValue> ValueList { get; set; }

        /// <summary>
        /// Parses XML text into one OpPayload per Payload element under the group, in document
        /// order. When the group element is not found, the list is empty, not null.
        /// </summary>
        public static List<OpPayload> LoadXml(string xml)
        {
            List<OpPayload> payloads = new List<OpPayload>();

            bool found;
            using (XmlReader reader = XmlHelper.FindElement(xml, XML_PAYLOAD_GROUP, out found))
            {
                if (found)
                {
                    while (reader.Read())
                    {
                        //Only want element type nodes
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            if (reader.Name == XML_PAYLOAD)
                            {
                                using (XmlReader payloadReader = reader.ReadSubtree())
                                {
                                    // Moves the subtree reader onto the Payload element, which is
                                    // where OpPayloadValue.LoadXml expects to start.
                                    payloadReader.Read();
                                    OpPayload payload = OpPayloadValue.LoadXml(payloadReader);
                                    payloads.Add(payload);
                                }
                            }
                            else
                            {
                                // Disposing the subtree reader skips the whole element and its
                                // children.
                                using (XmlReader subTree = reader.ReadSubtree())
                                {
                                }
                            }
                        }
                    }
                }
            }

            return payloads;
        }
    }
}
