/*
 * Adding eReencrypt makes eNoCrypto 4 here, but it is 3 for files.
 */
namespace DALTALIX.DriverIO.SES.Glob
{
    public enum eStreamPolicyChange { eNone = 0, eNewGlob, eReplaceGlob, eReencrypt, eNoCrypto };
}
