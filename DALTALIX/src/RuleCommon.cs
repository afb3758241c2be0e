/*
 * Holds the shared constants for every policy area (a hex ID string, a display name and an integer
 * tag) and the static lookup tables built from them. The low byte of a tag is left for sub-rules
 * inside an area, and the remaining bits name the area, so area tags step by 0x100. The TagList
 * tables pair enum values with the strings used in XML attributes, and the rule classes pass
 * OpTagList and VolumePolicyAccessTag to XmlHelper when they write and read rules. RuleTransList
 * ties each name, ID and tag together, and RuleRangeList gives each area its span of tags.
 */
using System;
using DALTALIX.Interface;


namespace DALTALIX
{
    /// <summary>
    /// Every member is const or static, so the class is used without an instance. The static arrays
    /// are built when the class is first touched, from constants that are compile-time values, so
    /// the order of declarations in this class does not affect what the arrays hold.
    /// </summary>
    public class RuleCommon 
    {
        // XML Strings
        public const string XML_POLICY_LIST = "PolicyList";
        /// <summary>
        /// VolumePnPRule and DeviceClassRule both write one XML_POLICY_LIST element holding one
        /// XML_POLICY element per rule, and their readers search for these same two names, so the
        /// writer and reader sides must keep using the same strings.
        /// </summary>
        public const string XML_POLICY = "Policy";

        // Group Mask
        public const int GROUP_MASK = ~TAG_MASK;
        /// <summary>
        /// Selects the low byte, which numbers a sub-rule within an area: 0x0705 &amp; TAG_MASK
        /// gives 0x05. Area tags are multiples of 0x100, so this byte is zero for the area itself.
        /// tag | TAG_MASK is the top of an area's span, for example 0x700 | 0xFF = 0x7FF.
        /// </summary>
        public const int TAG_MASK = 0xFF;
        /// <summary>
        /// Covers the low 19 bits and is used only for the two script tags that have the sign bit
        /// set. For example, 0x80000000 | 0x7FFFF = 0x8007FFFF, which ends just below the user
        /// script tag 0x80080000.
        /// </summary>
        public const int SCRIPT_MASK = 0x7FFFF;

        public const int DEFAULT_RULE_LEVEL = 10;  // must explict set the rule level in class constructor

        // No Rule Defined
        public const string NO_RULE_ID = null;
        public const string NO_RULE_NAME = null;
        /// <summary>
        /// Tag 0, with a null ID and a null name, stands for no rule. Its entry in RuleRangeList
        /// runs from 0 to TAG_MASK, covering every tag whose area part is zero.
        /// </summary>
        public const int NO_RULE_TAG = 0x0;

        // The Base Rule
        public const string BASE_RULE_ID = "DAF58C19FF6C421DB570881B7BCFB1D4";
        public const string BASE_RULE_NAME = "Driver Test Rules";
        public const int BASE_RULE_TAG = 0x100;

        // The Unknown Rule
        public const string UNKNOWN_RULE_ID = "F281D6CFF923416D898A26283E071ECC";
        public const string UNKNOWN_RULE_NAME = "Unknown Rule";
        /// <summary>
        /// From here the area tags climb by 0x100 (0x200, 0x300 … 0x1D00), which leaves each area
        /// its own low byte. A new area has to take an unused multiple of 0x100 so that its span
        /// from tag to tag | TAG_MASK does not meet another area's span.
        /// </summary>
        public const int UNKOWN_RULE_TAG = 0x200;

        // Diagnostics Manager
        public const string DIAGMGR_RULE_ID = "C8D2A2D92FC943DA8B16B8373CAEA876";
        public const string DIAGMGR_RULE_NAME = "Diagnostics";
        public const int DIAGMGR_RULE_TAG = 0x300;

        // The Policy Service
        public const string POLICY_SERVICE_RULE_ID = "F4C5356112774D98B2098E9734D3E11A";
        public const string POLICY_SERVICE_RULE_NAME = "Policy";
        public const int POLICY_SERVICE_RULE_TAG = 0x400;

        // The Global Policy Version
        public const string GLOBAL_POLICY_RULE_ID = "22A28A4BA0D74446BFD3F55E382C4BE3";
        public const string GLOBAL_POLICY_RULE_NAME = "Global Policy";
        public const int GLOBAL_POLICY_RULE_TAG = 0x500;

        // USB 
        public const string USB_RULE_ID = "FA26B65756BC4EDEA988F80D52D0208E";
        public const string USB_RULE_NAME = "USB";
        public const int USB_RULE_TAG = 0x600;

        // The Volume Control
        public const string VOLUME_RULE_ID = "1FE160CFDA3A46F78E9320B1B52D90ED";
        public const string VOLUME_RULE_NAME = "Volume";
        /// <summary>
        /// The Volume area spans 0x700 to 0x7FF in RuleRangeList. Sub-tags 0x701 to 0x7FF therefore
        /// resolve to this area when masked with GROUP_MASK.
        /// </summary>
        public const int VOLUME_RULE_TAG = 0x700;

        // Application Control
        public const string APP_CTL_RULE_ID = "1A803EDF4888403F8BF0756B1BCE9775";
        public const string APP_CTL_RULE_NAME = "Application Control";
        public const int APP_CTL_RULE_TAG = 0x800;

        // NAC
        public const string NAC_RULE_ID = "1A803EDF4888403F8BF0756B1BCE9774";
        public const string NAC_RULE_NAME = "NAC";
        public const int NAC_RULE_TAG = 0x900;

        // Adapter
        public const string ADAPTER_RULE_ID = "5624507C2F934F1FB18507C46E92BAAF";
        public const string ADAPTER_RULE_NAME = "Adapter";
        public const int ADAPTER_RULE_TAG = 0xA00;

        // Adapter Bridge
        public const string ADAPTER_BRIDGE_RULE_ID = "ACBC7B4684AF460AAD14DCC4448442AB";
        public const string ADAPTER_BRIDGE_RULE_NAME = "Adapter Bridge";
        /// <summary>
        /// This is a sub-tag rather than an area tag. 0xA01 &amp; GROUP_MASK gives 0xA00, the
        /// Adapter tag, and its low byte is 1.
        /// </summary>
        public const int ADAPTER_BRIDGE_RULE_TAG = 0xA01;
        

        // SES
        public const string SES_RULE_ID = "EDF7C4872BFB4F8699D0BB552D4BF8B1";
        public const string SES_RULE_NAME = "SES";
        public const int SES_RULE_TAG = 0xB00;

        // CSD
        public const string CSD_RULE_ID = "B3A693BDA46A4F3B8F4D0DA51591D91A";
        public const string CSD_RULE_NAME = "CSD";
        public const int CSD_RULE_TAG = 0xC00;

        // CSD Policy
        public const string CSD_POLICY_RULE_ID = "759527E8B0D4412BA45B19A15181002C";
        public const string CSD_POLICY_RULE_NAME = "CSD Policy";
        /// <summary>
        /// This is a sub-tag of CSD in the same way: 0xC01 &amp; GROUP_MASK gives 0xC00, and its
        /// low byte is 1.
        /// </summary>
        public const int CSD_POLICY_RULE_TAG = 0xC01;

        // Location
        public const string LOCATION_RULE_ID = "D36B4D06EAF645F8A43B51F3C082189F";
        public const string LOCATION_RULE_NAME = "Location";
        public const int LOCATION_RULE_TAG = 0xD00;


        // Firewall
        public const string FIREWALL_RULE_ID = "8ADF60581BC74B6E859844D9138563E4";
        public const string FIREWALL_RULE_NAME = "Firewall";
        public const int FIREWALL_RULE_TAG = 0xE00;


        // HDC 
        public const string HDC_RULE_ID = "0392A621E3CD4F93A02C3C1CB1FF8CA7";
        public const string HDC_RULE_NAME = "HDC";
        public const int HDC_RULE_TAG = 0xF00;

        // Wifi 
        public const string WIFI_RULE_ID = "C4592A1E50414459AF07E093A0AEAA72";
        public const string WIFI_RULE_NAME = "WIFI";
        public const int WIFI_RULE_TAG = 0x1000;

        // VPN 
        public const string VPN_RULE_ID = "F8F1D08C5D544B5A912E32B828AC348D";
        public const string VPN_RULE_NAME = "VPN";
        public const int VPN_RULE_TAG = 0x1100;

        // Portal 
        public const string PORTAL_RULE_ID = "09E9D14C323D42F0985EF51042A7C4D7";
        public const string PORTAL_RULE_NAME = "Portal";
        public const int PORTAL_RULE_TAG = 0x1200;

        // Test 
        public const string TEST_RULE_ID = "D37F319367994FF1AEFB5BE8719BB29A";
        public const string TEST_RULE_NAME = "Test";
        public const int TEST_RULE_TAG = 0x1300;

        // Script
        public const string SCRIPT_RULE_ID = "04A433DD90494E1385F455EAE694504B";
        public const string SCRIPT_RULE_NAME = "Script";
        public const int SCRIPT_RULE_TAG = 0x1400;

        // Script Development
        public const string SCRIPT_DEVELOPMENT_RULE_ID = "EDF7C4872BFB4F8699D0BB552D4BF8B1";
        public const string SCRIPT_DEVELOPMENT_RULE_NAME = "Script Development";
        /// <summary>
        /// This is sub-tag 1 of the Script area: 0x1401 &amp; GROUP_MASK gives 0x1400.
        /// </summary>
        public const int SCRIPT_DEVELOPMENT_RULE_TAG = 0x1401;

        // Service Script
        public const string SERVICE_SCRIPT_RULE_ID = "9ED31832088549DEBFF3F57EBE31AF7D";
        public const string SERVICE_SCRIPT_RULE_NAME = "Service Script";
        /// <summary>
        /// The literal 0x80000000 is larger than int.MaxValue, so unchecked is needed to
        /// reinterpret its bits as an int. The result is int.MinValue, a negative tag far outside
        /// the positive area tags that step by 0x100.
        /// </summary>
        public const int SERVICE_SCRIPT_RULE_TAG = unchecked ((int)0x80000000);

        // User Script
        public const string USER_SCRIPT_RULE_ID = "87E3A9B8D7DF40E09514DEB05DC0E1C6";
        public const string USER_SCRIPT_RULE_NAME = "User Script";
        /// <summary>
        /// 0x80080000 is also negative as an int. It differs from the service script tag only in
        /// bit 19 (0x80000), the first bit above SCRIPT_MASK. So the service span
        /// 0x80000000–0x8007FFFF and the user span 0x80080000–0x800FFFFF sit side by side without
        /// sharing a value.
        /// </summary>
        public const int USER_SCRIPT_RULE_TAG = unchecked ((int)0x80080000);

        // FDE
        public const string FDE_RULE_ID = "6C10BBBD13B9491BAD53D2AF83586118";
        public const string FDE_RULE_NAME = "FDE";
        public const int FDE_RULE_TAG = 0x1500;

        // DEVICE_CLASS
        public const string DEVICE_CLASS_RULE_ID = "ED32332A3E8B401B919BF4E36B168B65";
        public const string DEVICE_CLASS_RULE_NAME = "Device Class";
        /// <summary>
        /// Area tag 0x1600, with a span up to 0x16FF. DeviceClassRule objects carry the RuleId and
        /// RuleName strings of their owning rule rather than a tag.
        /// </summary>
        public const int DEVICE_CLASS_RULE_TAG = 0x1600;

        // ZESM
        public const string ZESM_RULE_ID = "962BE912ACEE-4C1CBBEC8140C3F84A43";
        public const string ZESM_RULE_NAME = "ZESM";
        public const int ZESM_RULE_TAG = 0x1700;		

	    // Install
        public const string INSTALL_RULE_ID = "EF950AB70A1246F49734117809F8BBFE";
        public const string INSTALL_RULE_NAME = "Install";
        public const int INSTALL_RULE_TAG = 0x1800;

        // ZID
        public const string ZID_RULE_ID = "DC452D74C26C4AE0900879ECA8F6F5A8";
        public const string ZID_RULE_NAME = "ZID";
        public const int ZID_RULE_TAG = 0x1900;

        // File Protection
        public const string FILE_PROTECTION_RULE_ID = "505A437876EF4F94B87571E8DB895392";
        public const string FILE_PROTECTION_NAME = "File Protection";
        public const int FILE_PROTECTION_RULE_TAG = 0x1A00;

        // External Tool
        public const string EXTERNAL_TOOL_RULE_ID = "27F0CA8C730147E8A213275EBC90D16A";
        public const string EXTERNAL_TOOL_NAME = "External Tool";
        public const int EXTERNAL_TOOL_RULE_TAG = 0x1B00;

        // Registry Protection
        public const string REG_PROTECTION_RULE_ID = "C42E2F58031F422A8B82001E3AC9C2D1";
        public const string REG_PROTECTION_NAME = "Registry Protection";
        public const int REG_PROTECTION_RULE_TAG = 0x1C00;

        // BitLocker App Control
        public const string BITLOCKER_APP_CTL_RULE_ID = "69E40FF5F3424F748B8A791089EF9E23";
        public const string BITLOCKER_APP_CTL_RULE_NAME = "BitLocker Application Control";
        /// <summary>
        /// The tag and BITLOCKER_APP_CTL_CONTEXT below have the same value, 0x1D00, whose low byte
        /// is zero.
        /// </summary>
        public const int BITLOCKER_APP_CTL_RULE_TAG = 0x1D00;
        // BitLocker is a special context only. It is not allowed as a base tag function
        public const int BITLOCKER_APP_CTL_CONTEXT = 0x1D00;

        // Tag Lists ===================================================
        public static TagList[] VolumePolicyAccessTag = 
        {
            new TagList( (int)VolumeAccess.Inherit,  "Inherit" ),
            new TagList( (int)VolumeAccess.Disable,  "Disable" ),
            new TagList( (int)VolumeAccess.ReadWrite,  "ReadWrite" ),
            new TagList( (int)VolumeAccess.ReadWrite,  "Read/Write" ),
            new TagList( (int)VolumeAccess.ReadOnly,  "ReadOnly" ),
            new TagList( (int)VolumeAccess.DenyAccess,  "DenyAccess" )
        };
        /// <summary>
        /// Unlike VolumePolicyAccessTag above, this table has one lower-case name per VolumeAccess
        /// value and uses "deny" for DenyAccess. VolumePolicyAccessTag is the table VolumePnPRule
        /// passes for its Access attribute, and it pairs both "ReadWrite" and "Read/Write" with
        /// ReadWrite. So XML using either spelling carries the same access value.
        /// </summary>
        public static TagList[]  VolumeAccessReportTag = 
        {
            new TagList( (int)VolumeAccess.Inherit,  "inherit" ),
            new TagList( (int)VolumeAccess.Disable,  "disable" ),
            new TagList( (int)VolumeAccess.ReadWrite,  "readwrite" ),
            new TagList( (int)VolumeAccess.ReadOnly,  "readonly" ),
            new TagList( (int)VolumeAccess.DenyAccess,  "deny" )
        };
        /// <summary>
        /// Supplies the strings for the Op attribute of every rule. Both rule classes write
        /// Operation through this table, and both read it back with noop as the default when the
        /// attribute is missing.
        /// </summary>
        public static TagList[] OpTagList = 
        {
            new TagList( (int)RuleOperation.add,  "add" ),
            new TagList( (int)RuleOperation.remove,  "remove" ),
            new TagList( (int)RuleOperation.clear,  "clear" ),
            new TagList( (int)RuleOperation.noop,  "noop" ),
            new TagList( (int)RuleOperation.read, "read" )
        };

        // The Base Tag List to translate rule names  ===================================
        //      Rule tags      
        public static TagList[] RuleTagList = 
        {
            new TagList( NO_RULE_TAG,     NO_RULE_NAME ),
            new TagList( UNKOWN_RULE_TAG, UNKNOWN_RULE_NAME ),
            new TagList( DIAGMGR_RULE_TAG,  DIAGMGR_RULE_NAME ),
            new TagList( POLICY_SERVICE_RULE_TAG, POLICY_SERVICE_RULE_NAME ),
            new TagList( GLOBAL_POLICY_RULE_TAG,  GLOBAL_POLICY_RULE_NAME ),
            new TagList( USB_RULE_TAG,            USB_RULE_NAME ),
            new TagList( VOLUME_RULE_TAG,         VOLUME_RULE_NAME ),
            new TagList( APP_CTL_RULE_TAG,        APP_CTL_RULE_NAME ),
            new TagList( ADAPTER_RULE_TAG,        ADAPTER_RULE_NAME ),
            new TagList( ADAPTER_BRIDGE_RULE_TAG, ADAPTER_BRIDGE_RULE_NAME ),
            new TagList( SES_RULE_TAG,            SES_RULE_NAME ),
            new TagList( CSD_RULE_TAG,            CSD_RULE_NAME ),
            new TagList( LOCATION_RULE_TAG,       LOCATION_RULE_NAME ),
            new TagList( FIREWALL_RULE_TAG,       FIREWALL_RULE_NAME),
            new TagList( WIFI_RULE_TAG,           WIFI_RULE_NAME),
            new TagList( VPN_RULE_TAG,            VPN_RULE_NAME),
            new TagList( PORTAL_RULE_TAG,         PORTAL_RULE_NAME),
            new TagList( TEST_RULE_TAG,           TEST_RULE_NAME),
            new TagList( SCRIPT_RULE_TAG,         SCRIPT_RULE_NAME),
            new TagList( SCRIPT_DEVELOPMENT_RULE_TAG, SCRIPT_DEVELOPMENT_RULE_NAME),
            new TagList( SERVICE_SCRIPT_RULE_TAG, SERVICE_SCRIPT_RULE_NAME),
            new TagList( USER_SCRIPT_RULE_TAG,    USER_SCRIPT_RULE_NAME),
            new TagList( FDE_RULE_TAG,            FDE_RULE_NAME),
            new TagList( DEVICE_CLASS_RULE_TAG,   DEVICE_CLASS_RULE_NAME),
            new TagList( ZESM_RULE_TAG,           ZESM_RULE_NAME),
            new TagList( INSTALL_RULE_TAG,        INSTALL_RULE_NAME),
            new TagList( ZID_RULE_TAG,            ZID_RULE_NAME),
            new TagList( FILE_PROTECTION_RULE_TAG, FILE_PROTECTION_NAME),
            new TagList( EXTERNAL_TOOL_RULE_TAG,  EXTERNAL_TOOL_NAME),
            new TagList( REG_PROTECTION_RULE_TAG, REG_PROTECTION_NAME)
        };
        // The Translation list    Name(Tag) == Name(ID)
            public static StringTranslation[] RuleTransList =  
        {       
             new StringTranslation( NO_RULE_NAME,         NO_RULE_ID, NO_RULE_TAG),
             new StringTranslation( BASE_RULE_NAME,       BASE_RULE_ID, BASE_RULE_TAG),
             new StringTranslation( UNKNOWN_RULE_NAME,    UNKNOWN_RULE_ID, UNKOWN_RULE_TAG ),
             new StringTranslation( DIAGMGR_RULE_NAME,    DIAGMGR_RULE_ID, DIAGMGR_RULE_TAG ),
             new StringTranslation( POLICY_SERVICE_RULE_NAME, POLICY_SERVICE_RULE_ID, POLICY_SERVICE_RULE_TAG),
             new StringTranslation( GLOBAL_POLICY_RULE_NAME,  GLOBAL_POLICY_RULE_ID,  GLOBAL_POLICY_RULE_TAG),
             new StringTranslation( USB_RULE_NAME,            USB_RULE_ID,  USB_RULE_TAG),
             new StringTranslation( VOLUME_RULE_NAME,         VOLUME_RULE_ID,  VOLUME_RULE_TAG),
             new StringTranslation( APP_CTL_RULE_NAME,        APP_CTL_RULE_ID, APP_CTL_RULE_TAG),
             new StringTranslation( ADAPTER_RULE_NAME,        ADAPTER_RULE_ID, ADAPTER_RULE_TAG),
             new StringTranslation( ADAPTER_BRIDGE_RULE_NAME, ADAPTER_BRIDGE_RULE_ID, ADAPTER_BRIDGE_RULE_TAG),
             new StringTranslation( SES_RULE_NAME,            SES_RULE_ID, SES_RULE_TAG),
             new StringTranslation( CSD_RULE_NAME,            CSD_RULE_ID, CSD_RULE_TAG),
             new StringTranslation( LOCATION_RULE_NAME,       LOCATION_RULE_ID, LOCATION_RULE_TAG ),
             new StringTranslation( FIREWALL_RULE_NAME,       FIREWALL_RULE_ID, FIREWALL_RULE_TAG),
             new StringTranslation( WIFI_RULE_NAME,           WIFI_RULE_ID, WIFI_RULE_TAG),
             new StringTranslation( VPN_RULE_NAME,            VPN_RULE_ID, VPN_RULE_TAG),
             new StringTranslation( PORTAL_RULE_NAME,         PORTAL_RULE_ID, PORTAL_RULE_TAG),
             new StringTranslation( TEST_RULE_NAME,           TEST_RULE_ID, TEST_RULE_TAG),
             new StringTranslation( SCRIPT_RULE_NAME,         SCRIPT_RULE_ID, SCRIPT_RULE_TAG),
             new StringTranslation( SCRIPT_DEVELOPMENT_RULE_NAME, SCRIPT_DEVELOPMENT_RULE_ID, SCRIPT_DEVELOPMENT_RULE_TAG),
             new StringTranslation( SERVICE_SCRIPT_RULE_NAME, SERVICE_SCRIPT_RULE_ID, SERVICE_SCRIPT_RULE_TAG ),
             new StringTranslation( USER_SCRIPT_RULE_NAME,    USER_SCRIPT_RULE_ID, USER_SCRIPT_RULE_TAG ),
             new StringTranslation( FDE_RULE_NAME,            FDE_RULE_ID, FDE_RULE_TAG),
             new StringTranslation( DEVICE_CLASS_RULE_NAME,   DEVICE_CLASS_RULE_ID, DEVICE_CLASS_RULE_TAG),
             new StringTranslation( ZESM_RULE_NAME,           ZESM_RULE_ID, ZESM_RULE_TAG),
             new StringTranslation( INSTALL_RULE_NAME,        INSTALL_RULE_ID, INSTALL_RULE_TAG),
             new StringTranslation( ZID_RULE_NAME,            ZID_RULE_ID, ZID_RULE_TAG),
             new StringTranslation( FILE_PROTECTION_NAME,     FILE_PROTECTION_RULE_ID, FILE_PROTECTION_RULE_TAG ),
             new StringTranslation( EXTERNAL_TOOL_NAME,       EXTERNAL_TOOL_RULE_ID, EXTERNAL_TOOL_RULE_TAG ),
             new StringTranslation( REG_PROTECTION_NAME,      REG_PROTECTION_RULE_ID, REG_PROTECTION_RULE_TAG )
        };

        /// <summary>
        /// Gives each area a span from its tag up to tag | TAG_MASK, for example 0x700 to 0x7FF for
        /// Volume, so any sub-tag held in the low byte falls inside its area's span. The two script
        /// entries use SCRIPT_MASK instead, giving 0x80000000 to 0x8007FFFF and 0x80080000 to
        /// 0x800FFFFF. A new area becomes known to tag lookups only once it has entries in these
        /// tables.
        /// </summary>
        public static TagRangeList[] RuleRangeList =
        {  // The last element (max) for each list should not include the next lesser pattern to guarantee uniqueness
            new TagRangeList( NO_RULE_TAG,        TAG_MASK, NO_RULE_NAME ),
            new TagRangeList( UNKOWN_RULE_TAG,    UNKOWN_RULE_TAG | TAG_MASK, UNKNOWN_RULE_NAME ),
            new TagRangeList( DIAGMGR_RULE_TAG,    DIAGMGR_RULE_TAG | TAG_MASK, DIAGMGR_RULE_NAME ),
            new TagRangeList( POLICY_SERVICE_RULE_TAG, POLICY_SERVICE_RULE_TAG | TAG_MASK, POLICY_SERVICE_RULE_NAME),
            new TagRangeList( GLOBAL_POLICY_RULE_TAG,  GLOBAL_POLICY_RULE_TAG | TAG_MASK, GLOBAL_POLICY_RULE_NAME),
            new TagRangeList( USB_RULE_TAG,            USB_RULE_TAG | TAG_MASK,  USB_RULE_NAME), 
            new TagRangeList( VOLUME_RULE_TAG,         VOLUME_RULE_TAG | TAG_MASK, VOLUME_RULE_NAME),
            new TagRangeList( APP_CTL_RULE_TAG,        APP_CTL_RULE_TAG | TAG_MASK, APP_CTL_RULE_NAME),
            new TagRangeList( ADAPTER_RULE_TAG,        ADAPTER_RULE_TAG | TAG_MASK, ADAPTER_RULE_NAME),
            new TagRangeList( ADAPTER_BRIDGE_RULE_TAG, ADAPTER_BRIDGE_RULE_TAG | TAG_MASK, ADAPTER_BRIDGE_RULE_NAME),
            new TagRangeList( SES_RULE_TAG,            SES_RULE_TAG | TAG_MASK, SES_RULE_NAME),
            new TagRangeList( CSD_RULE_TAG,            CSD_RULE_TAG | TAG_MASK, CSD_RULE_NAME),
            new TagRangeList( LOCATION_RULE_TAG,       LOCATION_RULE_TAG | TAG_MASK, LOCATION_RULE_NAME),
            new TagRangeList( FIREWALL_RULE_TAG,       FIREWALL_RULE_TAG | TAG_MASK,  FIREWALL_RULE_NAME),
            new TagRangeList( WIFI_RULE_TAG,           WIFI_RULE_TAG | TAG_MASK, WIFI_RULE_NAME),
            new TagRangeList( VPN_RULE_TAG,            VPN_RULE_TAG | TAG_MASK, VPN_RULE_NAME),
            new TagRangeList( PORTAL_RULE_TAG,         PORTAL_RULE_TAG | TAG_MASK, PORTAL_RULE_NAME),
            new TagRangeList( TEST_RULE_TAG,           TEST_RULE_TAG | TAG_MASK, TEST_RULE_NAME),
            new TagRangeList( SCRIPT_RULE_TAG,         SCRIPT_RULE_TAG | TAG_MASK, SCRIPT_RULE_NAME ),
            new TagRangeList( SCRIPT_DEVELOPMENT_RULE_TAG, SCRIPT_DEVELOPMENT_RULE_TAG | TAG_MASK, SCRIPT_DEVELOPMENT_RULE_NAME),
            new TagRangeList( SERVICE_SCRIPT_RULE_TAG, SERVICE_SCRIPT_RULE_TAG | SCRIPT_MASK, SERVICE_SCRIPT_RULE_NAME),
            new TagRangeList( USER_SCRIPT_RULE_TAG,    USER_SCRIPT_RULE_TAG | SCRIPT_MASK, USER_SCRIPT_RULE_NAME),
            new TagRangeList( FDE_RULE_TAG,            FDE_RULE_TAG | TAG_MASK,  FDE_RULE_NAME),
            new TagRangeList( DEVICE_CLASS_RULE_TAG,   DEVICE_CLASS_RULE_TAG | TAG_MASK,  DEVICE_CLASS_RULE_NAME),
            new TagRangeList( ZESM_RULE_TAG,           ZESM_RULE_TAG | TAG_MASK,  ZESM_RULE_NAME),
            new TagRangeList( INSTALL_RULE_TAG ,       INSTALL_RULE_TAG | TAG_MASK, INSTALL_RULE_NAME),
            new TagRangeList( ZID_RULE_TAG,            ZID_RULE_TAG | TAG_MASK, ZID_RULE_NAME),
            new TagRangeList( FILE_PROTECTION_RULE_TAG, FILE_PROTECTION_RULE_TAG | TAG_MASK, FILE_PROTECTION_NAME ),
            new TagRangeList( EXTERNAL_TOOL_RULE_TAG,  EXTERNAL_TOOL_RULE_TAG | TAG_MASK,  EXTERNAL_TOOL_NAME ),
            new TagRangeList( REG_PROTECTION_RULE_TAG, REG_PROTECTION_RULE_TAG | TAG_MASK, REG_PROTECTION_NAME )
        };
    }
}
