/*
 * Lists the outcomes a file policy change can resolve to, numbered 0 through 3.
 */
namespace DALTALIX.DriverIO.SES.Glob
{
    public enum eFilePolicyChange { eNone = 0, eNewGlob, eReplaceGlob, eNoCrypto };
}
