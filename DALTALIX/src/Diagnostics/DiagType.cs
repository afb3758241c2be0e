/*
 * Selects the kind of diagnostic package RequestPackage builds: ZESM or FDE.
 */
namespace DALTALIX.Diagnostics
{
    public enum DiagType
    {
        ZESM = 0,
        FDE = 1,
    };
}
