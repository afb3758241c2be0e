/*
 * Ranks how sensitive a log entry is, from public to private.
 */
namespace DALTALIX
{
    public enum eSensitivity
    {
        publicEvent = 1,
        sensitiveEvent = 2,
        privateEvent = 3,

        // Other names of the ranks above, as callers name them; Unknown is no rank yet.
        Unknown = 0,
        Low = publicEvent,
        ES_Low = publicEvent,
        LowSensitive = publicEvent,
        Info = publicEvent,
        info = publicEvent,
        level1 = publicEvent,
        Local = publicEvent,
        Mandatory = publicEvent,
        MustSee = publicEvent,
        important = publicEvent,
        Important = publicEvent,
        critical = publicEvent,
        Error = publicEvent,
        Normal = publicEvent,
        Medium = sensitiveEvent,
        MED = sensitiveEvent,
        med = sensitiveEvent,
        mid = sensitiveEvent,
        MediumSensitive = sensitiveEvent,
        Detailed = sensitiveEvent,
        Verbose = sensitiveEvent,
        Diagnostics = sensitiveEvent,
        ExtendedLogging = sensitiveEvent,
        Device = sensitiveEvent,
        High = privateEvent,
        HIGH = privateEvent,
        ES_High = privateEvent,
        HighWhenDefault = privateEvent,
        Secret = privateEvent,
        Secure = privateEvent,
        Sensitive = privateEvent,
        SensitiveData = privateEvent,
        Sensitive_2 = privateEvent,
        Private = privateEvent,
        Max = privateEvent,
        level3 = privateEvent,
        obfuscate = privateEvent,
        eSENSITISED = privateEvent,
        MSG_SENSITIVE_HIDE = privateEvent,
        MSG_SENSITIVE_REDACT = privateEvent,
        zStackTrace = privateEvent,
        Internal = privateEvent,
        internal_use = privateEvent,
        ZENworks = privateEvent
    }

}
