/*
 * Concrete setting types built on ScriptValue. ScriptIntValue holds a clamped integer with a
 * sentinel meaning unset. ScriptTagValue holds an integer written to XML with a TagList name
 * table, and every other class is a ScriptTagValue with a fixed table and a typed Access or
 * Enforcement view. ScriptNameTagValue adds a second tagged field, the target type, for hardware
 * and volume settings. In all of them, updating to the default or unset value resets the setting
 * and clears its source instead of storing that value.
 */
using System;
using System.ComponentModel;

using DALTALIX.HDC;
using DALTALIX.WiFi;

using DALTALIX.Interfaces;
using System.Xml;

namespace DALTALIX.Script {
    /// <summary>
    /// With the short constructors the range is 0 to Int32.MaxValue and -1 means unset.
    /// </summary>
    public class ScriptIntValue : ScriptValue {
        public ScriptIntValue()
            : this(string.Empty, -1, 0, Int32.MaxValue) { }

        public ScriptIntValue(string name)
            : this(name, -1, 0, Int32.MaxValue) { }

        /// <summary>
        /// Value is assigned here because the base constructor's Reset ran before NotSet was set,
        /// which left Value at 0.
        /// </summary>
        public ScriptIntValue(string name, int notSet, int minValue, int maxValue)
            : base(name) {
            Value = notSet;
            NotSet = notSet;
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public int Value {
            get;
            protected set;
        }

        public int NotSet {
            get;
            protected set;
        }

        public int MinValue {
            get;
            protected set;
        }

        public int MaxValue {
            get;
            protected set;
        }

        /// <summary>
        /// Trace with the defaults (unset -1, range 0 to Int32.MaxValue): Update(-1) resets and
        /// clears the source, Update(-5) stores 0, and Update(42) stores 42. Only a stored value
        /// stamps the rule id, the script name and the current time.
        /// </summary>
        public void Update(int v, string referenceID, string scriptName) {
            if (v == NotSet) {
                Reset();
                return;
            }
            else {
                if (v < MinValue)
                    Value = MinValue;
                else if (v > MaxValue)
                    Value = MaxValue;
                else
                    Value = v;
            }
            UpdateBase(referenceID, scriptName);
        }

        /// <summary>
        /// Compares against this object's NotSet, not the source's, and copies the source value
        /// without clamping it to this range.
        /// </summary>
        protected override void SetEnforcement(ScriptValue val) {
            ScriptIntValue i = (ScriptIntValue) val;   
            if (i.Value == NotSet) {
                Reset();
                return;
            }

            Value = i.Value;
        }

        protected override void ResetEnforcement() {
            Value = NotSet;
        }

        protected override void AddEnforcementToXml(XmlNode parent) {
            XmlHelper.AddAttributeAsInt("Enforcement", Value, parent);
            XmlHelper.AddAttributeAsInt("MinValue", MinValue, parent);
            XmlHelper.AddAttributeAsInt("MaxValue", MaxValue, parent);
            XmlHelper.AddAttributeAsInt("NotSet", NotSet, parent);
        }

        /// <summary>
        /// Enforcement is read first, so when it is missing it falls back to the NotSet held before
        /// the XML's own NotSet is read.
        /// </summary>
        protected override void ReadEnforcementFromXml(XmlReader reader) {
            Value = XmlHelper.ReadAttributeAsInt(reader, "Enforcement", NotSet);
            MinValue = XmlHelper.ReadAttributeAsInt(reader, "MinValue", MinValue);
            MaxValue = XmlHelper.ReadAttributeAsInt(reader, "MaxValue", MaxValue);
            NotSet = XmlHelper.ReadAttributeAsInt(reader, "NotSet", NotSet);
        }
    }

    public class ScriptTagValue : ScriptValue {
        /// <summary>
        /// Single-entry table used by the parameterless constructors.
        /// </summary>
        public static TagList[] EmptyTagList = { new TagList(0, "") };

        public ScriptTagValue()
            : this(string.Empty, EmptyTagList, 0, 0) { }

        public ScriptTagValue(string name, TagList[] tList, int defaultTag)
            : this(name, tList, defaultTag, defaultTag) { }

        /// <summary>
        /// value is the starting setting, and defaultTag is the one that Reset and Update fall back
        /// to. They can differ: ScriptEnforcementValue starts at inherit while its default is 0.
        /// </summary>
        public ScriptTagValue(string name, TagList[] tList, int value, int defaultTag)
            : base(name) {
            ValueTags = tList;
            DefaultValue = defaultTag;
            Value = value;
        }

        public TagList[] ValueTags {
            get;
            protected set;
        }

        public int DefaultValue {
            get;
            protected set;
        }

        public int Value {
            get;
            protected set;
        }

        /// <summary>
        /// Storing the default counts as a reset: the value returns to DefaultValue and the rule id
        /// and script name are cleared, so the setting no longer shows a source.
        /// </summary>
        public void Update(int value, string referenceID, string scriptName) {
            if (value == DefaultValue) {
                Reset();
                return;
            }

            Value = value;

            UpdateBase(referenceID, scriptName);
        }

        /// <summary>
        /// Like ScriptIntValue, compares the source's value against this object's default.
        /// </summary>
        protected override void SetEnforcement(ScriptValue val) {
            ScriptTagValue t = (ScriptTagValue) val;
            if (t.Value == DefaultValue) {
                Reset();
                return;
            }
            Value = t.Value;
        }

        protected override void ResetEnforcement() {
            Value = DefaultValue;
        }

        protected override void AddEnforcementToXml(XmlNode parent) {
            XmlHelper.AddAttributeAsTag(ValueTags, "Enforcement", Value, parent);
        }
        protected override void ReadEnforcementFromXml(XmlReader reader) {
            // A missing Enforcement attribute yields DefaultValue.
            Value = XmlHelper.ReadAttributeAsTag(reader, ValueTags, "Enforcement", DefaultValue);
        }
    }


    // group target with tag
    public class ScriptNameTagValue : ScriptTagValue {
        public static TagList[] EmtpyNameTags = { new TagList(0, string.Empty) };
        public ScriptNameTagValue()
            : this(string.Empty, EmptyTagList, 0, 0, EmptyTagList, 0, 0) { }

        /// <summary>
        /// The value table and its default go to the base, and NameTag holds the target type. When
        /// no name is given, Name becomes the text that TagList.Find returns for nameTag in
        /// nameTags.
        /// </summary>
        public ScriptNameTagValue(string name, TagList[] nameTags, int nameTag, int defaultName, TagList[] valueTags, int value, int defaultValue)
            : base(name, valueTags, value, defaultValue) {
            NameTagList = nameTags;
            NameTag = nameTag;
            DefaultNameTag = defaultName;

            if (string.IsNullOrEmpty(name))
                Name = TagList.Find(nameTags, nameTag);
        }

        public int NameTag {
            get;
            set;
        }

        public TagList[] NameTagList {
            get;
            set;
        }

        public int DefaultNameTag {
            get;
            set;
        }

        /// <summary>
        /// Type is written before the base adds Enforcement.
        /// </summary>
        protected override void AddEnforcementToXml(XmlNode parent) {
            XmlHelper.AddAttributeAsTag(NameTagList, "Type", NameTag, parent);
            base.AddEnforcementToXml(parent);
        }

        /// <summary>
        /// Type is read only while NameTag still holds its default, so a type fixed at construction
        /// is never replaced by the one in the XML.
        /// </summary>
        protected override void ReadEnforcementFromXml(XmlReader reader) {
            if (NameTag == DefaultNameTag) {
                NameTag = XmlHelper.ReadAttributeAsTag(reader, NameTagList, "Type", DefaultNameTag);
            }
            base.ReadEnforcementFromXml(reader);
        }
    }


    // flattens to script / system / inherit
    public class ScriptEnforcementValue : ScriptTagValue { // group target with enforcement
        /// <summary>
        /// Maps ScriptEnforcement values to the names bad, inherit, enable and disable.
        /// </summary>
        public static TagList[] EnforcementTags = { 
                                                    new TagList((int) ScriptEnforcement.bad, "bad" ),
                                                    new TagList((int) ScriptEnforcement.inherit, "inherit"),
                                                    new TagList((int) ScriptEnforcement.enable, "enable"),
                                                    new TagList((int) ScriptEnforcement.disable, "disable")};

        public ScriptEnforcementValue()
            : this(string.Empty, ScriptEnforcement.inherit) { }

        /// <summary>
        /// Starts at inherit, but the default passed to the base is 0, so Reset and an Update to 0
        /// both go to 0 rather than to inherit.
        /// </summary>
        public ScriptEnforcementValue(string name)
            : base(name, ScriptEnforcementValue.EnforcementTags, (int) ScriptEnforcement.inherit, 0) { }

        public ScriptEnforcementValue(string name, ScriptEnforcement enf)
            : base(name, ScriptEnforcementValue.EnforcementTags, (int) enf, 0) { }

        public ScriptEnforcement Enforcement {
            get {
                return (ScriptEnforcement) Value;
            }
        }

        public void Update(ScriptEnforcement enf, string referenceID, string scriptName)
        {
            base.Update((int) enf, referenceID, scriptName);
        }
    }

    // flattens to bool
    public class ScriptBoolValue : ScriptTagValue {
        public static TagList[] BoolTags = { 
                                               new TagList( (int) TriStateBool.notSet, "notSet"),
                                               new TagList( (int) TriStateBool.True, "true"),
                                               new TagList( (int) TriStateBool.False, "false") };

        public ScriptBoolValue() : this(string.Empty, TriStateBool.inherit) {
        }

        /// <summary>
        /// The default is TriStateBool.notSet, so Update(notSet) resets the setting; b is only the
        /// starting value.
        /// </summary>
        public ScriptBoolValue(string name, TriStateBool b)
            : base(name, ScriptBoolValue.BoolTags, (int) b, (int) TriStateBool.notSet) {
        }

        public TriStateBool Enforcement {
            get {
                return (TriStateBool) Value;
            }
        }

        public void Update(TriStateBool b, string referenceID, string scriptName)
        {
            base.Update((int)b, referenceID, scriptName);
        }
    }


    // Hardware Tags

    public class ScriptHardwareAccessValue : ScriptNameTagValue { // flattens to hardware type, default == unknown
        /// <summary>
        /// Some hardware types appear under more than one name: ports as both ports and
        /// serial/parallel, modem as modem and dialup, and wireless as wireless and wifi.
        /// </summary>
        public static TagList[] HardwareTypeTags = {
                                                       new TagList( (int) HardwareType.none, "none"),
                                                       new TagList( (int) HardwareType.firewire, "firewire"),
                                                       new TagList( (int) HardwareType.irda, "irda"),
                                                       new TagList( (int) HardwareType.bluetooth, "bluetooth"),
                                                       new TagList( (int) HardwareType.ports, "ports"),
                                                       new TagList( (int) HardwareType.ports, "serial/parallel"),
                                                       new TagList( (int) HardwareType.modem, "modem"),
                                                       new TagList( (int) HardwareType.modem, "dialup"),
                                                       new TagList( (int) HardwareType.wireless, "wireless"),
                                                       new TagList( (int) HardwareType.wireless, "wifi"),
                                                       new TagList( (int) HardwareType.wired, "wired"),                                                      
                                                       new TagList( (int) HardwareType.unknown, "unknown"),
                                                       new TagList( (int) HardwareType.bridge, "bridge"),
                                                       new TagList( (int) HardwareType.any, "any"),
                                                       new TagList( (int) HardwareType.virtualPort, "virtual"),
                                                       new TagList( (int) HardwareType.serialPort, "serial"),
                                                       new TagList( (int) HardwareType.serialPort, "serial_port"),
                                                       new TagList( (int) HardwareType.parallelPort, "parallel"),
                                                       new TagList( (int) HardwareType.parallelPort, "parallel_port")
                                                   };
        /// <summary>
        /// Access names, with both underscored and joined spellings for the two wired variants.
        /// </summary>
        public static TagList[] HardwareAccessTags = {
                                                         new TagList( (int) HardwareAccess.inherit, "inherit"),
                                                         new TagList( (int) HardwareAccess.disable, "disable"),
                                                         new TagList( (int) HardwareAccess.enable, "enable"),
                                                         new TagList( (int) HardwareAccess.block, "block"),
                                                         new TagList( (int) HardwareAccess.blockWhenWired, "block_when_wired"),
                                                         new TagList( (int) HardwareAccess.blockWhenWired, "blockwhenwired"),
                                                         new TagList( (int) HardwareAccess.disableWhenWired, "disable_when_wired"),
                                                         new TagList( (int) HardwareAccess.disableWhenWired, "disablewhenwired")
                                                     };
        /// <summary>
        /// The type starts at and defaults to unknown, so ReadEnforcementFromXml takes the Type
        /// attribute; the access default is 0.
        /// </summary>
        public ScriptHardwareAccessValue() : base(string.Empty, HardwareTypeTags, (int)HardwareType.unknown, (int)HardwareType.unknown, HardwareAccessTags, 0, 0) { }

        /// <summary>
        /// With a hardware type other than unknown, the type stays fixed and the XML Type is
        /// ignored on read.
        /// </summary>
        public ScriptHardwareAccessValue(HardwareType hardware, string name)
            : base(name, HardwareTypeTags, (int)hardware, (int)HardwareType.unknown, HardwareAccessTags, 0, 0) { }


        public HardwareType hType {
            get {
                return (HardwareType) NameTag;
            }
        }

        public HardwareAccess Access {
            get {
                return (HardwareAccess)Value;
            }
            // Writes the value directly, without the default check and without the new rule id,
            // script name and time that Update applies.
            set {
                Value = (int) value;
            }
        }

        /// <summary>
        /// Goes through ScriptTagValue.Update, so passing the default access (0) resets the
        /// setting.
        /// </summary>
        public void Update(HardwareAccess access, string referenceID, string scriptName)
        {
            base.Update((int)access, referenceID, scriptName);
        }

    }

    // Volume Tags

    public class ScriptVolumeAccessValue : ScriptNameTagValue {
        /// <summary>
        /// Volume types are plain integers 0 to 4. Optical is also listed as cdrom and dvd, and 0
        /// is unknown, the default type.
        /// </summary>
        public static TagList[] VolumeTypeTags = {
                                                      new TagList (0, "unknown"),
                                                      new TagList(1, "fixed"),
                                                      new TagList(2, "optical"), new TagList( 2, "cdrom"), new TagList(2, "dvd"),
                                                      new TagList(3, "removable"),
                                                      new TagList(4, "floppy")
                                                  };

        public static TagList[] VolumeAccessTags = {
                                                    new TagList( (int) VolumeAccess.inherit, "inherit"),
                                                    new TagList( (int) VolumeAccess.disable, "disable"),
                                                    new TagList( (int) VolumeAccess.deny, "deny"),
                                                    new TagList( (int) VolumeAccess.readOnly, "read_only"), new TagList( (int) VolumeAccess.readOnly, "readonly"),
                                                    new TagList( (int) VolumeAccess.readWrite, "read_write"), new TagList( (int) VolumeAccess.readWrite, "readwrite"), new TagList( (int) VolumeAccess.readWrite, "read/write")
                                                };

        public ScriptVolumeAccessValue()
            : base(string.Empty, VolumeTypeTags, 0, 0, VolumeAccessTags, (int) VolumeAccess.inherit, (int) VolumeAccess.inherit) {
        }

        /// <summary>
        /// A volumeType other than 0 is kept when reading XML; 0 lets the Type attribute decide.
        /// </summary>
        public ScriptVolumeAccessValue(int volumeType, string name)
            : base(name, VolumeTypeTags, volumeType, 0, VolumeAccessTags, (int) VolumeAccess.inherit, (int) VolumeAccess.inherit) {
        }

        public int vType {
            get {
                return NameTag;
            }
        }

        public VolumeAccess Access {
            get {
                return (VolumeAccess) Value;
            }
            // Like the hardware Access setter, this skips the reset check and the source stamping
            // that Update applies.
            set {
                Value = (int) value;
            }
        }

        /// <summary>
        /// Updating to VolumeAccess.inherit resets the setting and clears its source.
        /// </summary>
        public void Update(VolumeAccess access, string referenceID, string scriptName)
        {
            base.Update((int)access, referenceID, scriptName);
        }
    }

    public class ScriptAutoPlayValue : ScriptTagValue {
        /// <summary>
        /// Lists inherit as -1, and gives each blocking state two spellings.
        /// </summary>
        public static TagList[] AutoPlayTags = {
                                               new TagList(-1, "inherit"),
                                               new TagList(1, "allow"),
                                               new TagList(2, "block_auto_play"), new TagList(2, "blockautoplay"),
                                               new TagList(3, "block_auto_run"), new TagList(3, "blockautorun")
                                           };

        public ScriptAutoPlayValue()
            : this(string.Empty) {
        }

        /// <summary>
        /// Starts at and defaults to AutoPlayAccess.inherit, so Update with inherit resets the
        /// setting.
        /// </summary>
        public ScriptAutoPlayValue(string name)
            : base(name, AutoPlayTags, (int) AutoPlayAccess.inherit, (int) AutoPlayAccess.inherit) {
        }

        public AutoPlayAccess Access {
            get {
                return (AutoPlayAccess) Value;
            }
        }

        public void Update(AutoPlayAccess access, string referenceID, string scriptName)
        {
            base.Update((int)access, referenceID, scriptName);
        }
    }


    // WiFi Tags

    public class ScriptSecurityLevelValue : ScriptTagValue {
        /// <summary>
        /// BSSIDInfo_COM also uses this table to name a network's security levels.
        /// </summary>
        public static TagList[] SecurityLevelTagList = {
                                                           new TagList( (int) SecurityLevel.inherit, "inherit"),
                                                           new TagList( (int) SecurityLevel.unsecured, "unsecured"),
                                                           new TagList( (int) SecurityLevel.secured, "secure"),
                                                           new TagList( (int) SecurityLevel.wep, "wep"),
                                                           new TagList( (int) SecurityLevel.wpa, "wpa"),
                                                           new TagList( (int) SecurityLevel.wpa2, "wpa2")};

        public ScriptSecurityLevelValue()
            : this(string.Empty) {
        }

        /// <summary>
        /// Starts at and defaults to SecurityLevel.inherit, so Update with inherit resets the
        /// setting.
        /// </summary>
        public ScriptSecurityLevelValue(string name)
            : base(name, SecurityLevelTagList, (int) SecurityLevel.inherit, (int) SecurityLevel.inherit) {
        }

        public SecurityLevel Access {
            get {
                return (SecurityLevel) Value;
            }
        }

        public void Update(SecurityLevel access, string referenceID, string scriptName)
        {
            base.Update((int)access, referenceID, scriptName);
        }
    }

    public class ScriptSignalLevelValue : ScriptTagValue {
        /// <summary>
        /// BSSIDInfo_COM also uses this table to name the signal level it derives from RSSI.
        /// </summary>
        public static TagList[] SignalLevelTagList = {
                                                         new TagList( (int) SignalLevel.inherit, "inherit"),
                                                         new TagList( (int) SignalLevel.not_set, "not_set"),
                                                         new TagList( (int) SignalLevel.very_low, "very_low"),
                                                         new TagList( (int) SignalLevel.low, "low"),
                                                         new TagList( (int) SignalLevel.good, "good"),
                                                         new TagList( (int) SignalLevel.very_good, "very_good"),
                                                         new TagList( (int) SignalLevel.excellent, "excellent")};

        public ScriptSignalLevelValue()
            : this(string.Empty) {
        }

        /// <summary>
        /// inherit is the default, so Update with inherit resets the setting.
        /// </summary>
        public ScriptSignalLevelValue(string name)
            : base(name, SignalLevelTagList, (int) SignalLevel.inherit, (int) SignalLevel.inherit) {
        }

        public SignalLevel Access {
            get {
                return (SignalLevel) Value;
            }
        }

        public void Update(SignalLevel access, string referenceID, string scriptName)
        {
            base.Update((int)access, referenceID, scriptName);
        }
    }
}
