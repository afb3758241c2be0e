/*
 * Lists the kinds of policy and agent events, grouped by numeric range. Lifecycle and policy
 * operations sit below 1000, user and agent actions start at 1000 and housekeeping at 2000.
 * Settings are at 3000, messages at 4000 and transaction completion at 5000, while eNoop is -1.
 */
namespace DALTALIX
{
    public enum pType
    {
        eNoop = -1,
        eStart = 0,
        eApplyPolicy = 1,
        ePFAP = 2,
        eEnd = 3,
        eStop = 4,
        eStartFDE = 5,
        eStopFDE = 6,
        eResetFDE = 7,
        eRemovePolicy = 8,
        eApplyPolicySet = 9,
        eLogon = 1000,
        eLogoff = 1001,
        eManualLocationChange = 1002,
        eRefreshAgent = 1003,
        eAck = 1004,
        eOperation = 1005,
        eActiveConsole = 1006,
        eClear = 2000,
        eReset = 2001,
        eComment = 2002,
        eTimer = 2003,
        eClearFDE = 2004,
        ePowerEvent = 2005,
        eApplySetting = 3000,
        eRemoveSetting = 3001,
        eMessage = 4000,
        eTransactionComplete = 5000,
    }
}
