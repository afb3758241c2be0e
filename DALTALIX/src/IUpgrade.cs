/*
 * Declares one upgrade step for a component: Upgrade receives the component and its current long
 * version, which is compared with UpgradeVersion, while UpgradeTag and UpgradPhase describe the
 * step.
 */
namespace DALTALIX
{
    public interface IUpgrade
    {
        // Comparison version
        long UpgradeVersion { get; }
        // Data type = component(component?upgrade_version:default_version)
        string UpgradeTag { get; }
        // SES_ESM_UPGRADE_PHASE_XX
        int UpgradPhase { get; }
        // Should never fail.  if you have an error, just return true -- as that sets the correct version
        // Correct version does not cause another call to UpgradPhase/Upgrade within the same runtime.
        bool Upgrade(IComponentBase comp, long currentVersion);
    }
}
