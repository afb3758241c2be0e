/*
 * The Wi-Fi access point levels that policies, scans and scripts compare. Policy XML and the
 * scan code use the lower-case names, WiFi/CONST's tag tables the capitalised ones: both name the
 * same values. The order of SecurityLevel counts (WiFiEnv.CheckSecurity compares with >=).
 */
namespace DALTALIX.WiFi
{
    public enum SecurityLevel
    {
        Recommended = 0,
        Unsecured = 1,
        Secured = 2,
        WEP = 3,
        WPA = 4,
        WPA2 = 5,

        inherit = Recommended,
        unsecured = Unsecured,
        access_unsecured = Unsecured,
        secure = Secured,
        secured = Secured,
        wep = WEP,
        wpa = WPA,
        wpa2 = WPA2
    }

    public enum SignalLevel
    {
        Recommended = 0,
        None = 1,
        VeryLow = 2,
        Low = 3,
        Good = 4,
        VeryGood = 5,
        Excellent = 6,

        inherit = Recommended,
        not_set = None,
        very_low = VeryLow,
        low = Low,
        good = Good,
        very_good = VeryGood,
        excellent = Excellent
    }

    public enum InfrastructureMode
    {
        Unrecognized = 0,
        Infrastructure = 1,
        AdHoc = 2,
        Any = 3,

        unknown = Unrecognized,
        infrastructure = Infrastructure,
        independent = AdHoc,
        any = Any
    }

    public enum BeaconingLevel
    {
        None = 0,
        Beaconing = 1,
        NonBeaconing = 2
    }
}
