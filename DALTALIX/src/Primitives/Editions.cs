/*
 * Other names under which callers compare OS.Edition with an edition: each constant is the
 * OS.EditionID member of the same Windows release, so comparisons follow EditionID's order.
 */
namespace DALTALIX.Primitives
{
    public static class OSEdition {
        public const OS.EditionID WindowsXP = OS.EditionID.WinXP;
        public const OS.EditionID Windows2003 = OS.EditionID.WinServer2003;
        public const OS.EditionID WindowsServer2003 = OS.EditionID.WinServer2003;
        public const OS.EditionID WindowsVista = OS.EditionID.WinVista;
        public const OS.EditionID WinVista = OS.EditionID.WinVista;
        public const OS.EditionID WindowsServer2008 = OS.EditionID.WinServer2008;
        public const OS.EditionID Server2008 = OS.EditionID.WinServer2008;
    }

    public static class PlatformEdition {
        public const OS.EditionID Windows7 = OS.EditionID.Win7;
        public const OS.EditionID Windows8 = OS.EditionID.Win8;
    }

    public static class OSType {
        public const OS.EditionID Vista = OS.EditionID.WinVista;
    }

    public static class eOSVersion {
        public const OS.EditionID WindowsServer2008 = OS.EditionID.WinServer2008;
    }

    public static class WinEditions {
        public const OS.EditionID WinXP = OS.EditionID.WinXP;
    }

    /// <summary>
    /// GetProductInfo's product types (PRODUCT_* of winnt.h without the prefix); OS turns the name
    /// into display text, so ENTERPRISE_SERVER reads " Enterprise Server".
    /// </summary>
    public enum ProductTypeID : uint {
        NotDetermined = 0x00000000,
        ULTIMATE = 0x00000001,
        HOME_BASIC = 0x00000002,
        HOME_PREMIUM = 0x00000003,
        ENTERPRISE = 0x00000004,
        HOME_BASIC_N = 0x00000005,
        BUSINESS = 0x00000006,
        STANDARD_SERVER = 0x00000007,
        DATACENTER_SERVER = 0x00000008,
        SMALLBUSINESS_SERVER = 0x00000009,
        ENTERPRISE_SERVER = 0x0000000A,
        STARTER = 0x0000000B,
        DATACENTER_SERVER_CORE = 0x0000000C,
        STANDARD_SERVER_CORE = 0x0000000D,
        ENTERPRISE_SERVER_CORE = 0x0000000E,
        WEB_SERVER = 0x00000011,
        HOME_SERVER = 0x00000013,
        BUSINESS_N = 0x00000010,
        HOME_PREMIUM_N = 0x0000001A,
        ENTERPRISE_N = 0x0000001B,
        ULTIMATE_N = 0x0000001C,
        PROFESSIONAL = 0x00000030,
        PROFESSIONAL_N = 0x00000031,
        CORE_N = 0x00000062,
        CORE_COUNTRYSPECIFIC = 0x00000063,
        CORE_SINGLELANGUAGE = 0x00000064,
        CORE = 0x00000065,
        EDUCATION = 0x00000079,
        EDUCATION_N = 0x0000007A,
        ENTERPRISE_S = 0x0000007D,
        PRO_WORKSTATION = 0x000000A1,
        UNLICENSED = 0xABCDABCD,
    }
}
