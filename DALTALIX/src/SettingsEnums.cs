/*
 * The values that GlobalSettings keeps as plain ints and names through these enums: the version of
 * the settings document, the session management and distribution defaults (GlobalSettings.SM_*
 * and DT_*), the Security Center registration and firewall state, and the tri-state of the
 * enabled tag list, and the module whose policy turns on XML validation.
 */
namespace DALTALIX
{
    /// <summary>
    /// Versions of the settings document; ReadXml upgrades an older document step by step.
    /// </summary>
    public enum ConfigVersion
    {
        Version1 = 1,
        Version2 = 2,
        Version5 = 5,
        LatestVersion = Version5,
    }

    /// <summary>
    /// How sessions are managed; the settings default is the ZENworks session (SM_DEFAULT).
    /// </summary>
    public enum SessionManagementType
    {
        None = -1,
        User = 0,
        Device = 1,
        Remote = 2,
    }

    /// <summary>
    /// How policies are distributed; the settings default is the policy framework (DT_DEFAULT).
    /// </summary>
    public enum DALTALIXDistribution
    {
        None = -1,
        OEM = 2,
    }

    /// <summary>
    /// Registration with the Windows Security Center, as GlobalSettings.ENABLED and DISABLED.
    /// </summary>
    public enum WSCRegistrationType
    {
        Disable = 0,
        Enable = 1,
    }

    /// <summary>
    /// The Windows firewall state before it was changed; Unknown (0) is not written.
    /// </summary>
    public enum WindowsFirewallStateType
    {
        Unknown = 0,
    }

    /// <summary>
    /// A setting that is enabled, disabled or not set (GlobalSettings.EnabledTagList).
    /// </summary>
    public enum TriState
    {
        NotSet = int.MinValue,
        Disabled = 0,
        Enabled = 1,
    }

    /// <summary>
    /// Modules by the policy value of their policy: ZESM is the security policy (PolicyConst.PV_ESM_SECURITY).
    /// </summary>
    public enum DALTALIXModule
    {
        ZESM = 9,
    }
}
