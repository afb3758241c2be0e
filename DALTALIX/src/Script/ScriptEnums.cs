/*
 * The values of script policies and of the script host, numbered as Script/CONST's tag tables
 * (and ScriptValues', ScriptVariable's) write them.
 */
namespace DALTALIX.Script
{
    public enum ScriptLanguage
    {
        Unknown = 0,
        JavaScript = 1,
        VBScript = 2,
        VBDotNet = 3,
        CSharp = 4,
        None = Unknown
    }

    /// <summary>
    /// Where a script runs: as the system, in the user's session, or for location assignment.
    /// </summary>
    public enum ScriptContext
    {
        Unknown = 0,
        System = 1,
        User = 2,
        Location = 3,
        None = Unknown
    }

    public enum eScriptState
    {
        unknown = 0,
        notLoaded = 1,
        loaded = 2,
        idle = 3,
        running = 4,
        terminated = 5,
        error = 6,
        syntaxError = 7
    }

    public enum ScriptEnforcement
    {
        bad = -2,
        inherit = -1,
        disable = 0,
        enable = 1,
        badValue = bad
    }

    public enum ScriptVariableType
    {
        Unknown = 0,
        String = 1
    }

    /// <summary>
    /// Adapter types as scripts name them (CONST.AdapterTypeTags).
    /// </summary>
    public enum eAdapterType
    {
        none = 0,
        modem = 1,
        dialup = 2,
        wireless = 3,
        wired = 4,
        unknown = 5,
        any = 6,
        @virtual = 7
    }

    /// <summary>
    /// The fallback of the script wrappers' adapter type tag lookups.
    /// </summary>
    public enum AdapterTypeValue
    {
        local = -1
    }

    /// <summary>
    /// Where a script's data-encryption policy came from.
    /// </summary>
    public enum DEPolicySource
    {
        None = 0,
        Store = 1,
        Generated = 2
    }
}
