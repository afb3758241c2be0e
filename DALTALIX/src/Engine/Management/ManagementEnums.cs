/*
 * Small value sets the command handler and the store upgrade name.
 */
using System;

namespace DALTALIX.Engine.Management
{
    /// <summary>
    /// Registry level of a configuration read (ConfigList.Read): High reads only the level-2
    /// sections (Debug, Support, Log, Parameters), Low reads them all.
    /// </summary>
    public enum PerfPriority
    {
        Low = 0,
        Normal = 1,
        High = 2
    }

    /// <summary>
    /// Support key flags a password check accepts (GlobalSettings.InPwdList): Override is
    /// SupportPassword.Features.SupportOverride.
    /// </summary>
    public enum UserMode
    {
        Override = 4
    }

    /// <summary>
    /// Entry type of a filter access rule (DFACRule.EntryType: 1 file, 2 path, 4 subtree).
    /// </summary>
    public enum DFAC_EntryType : uint
    {
        ViewIORead = 2
    }

    /// <summary>
    /// Scope of the process of a filter process rule (single device = 0).
    /// </summary>
    public enum DFAC_Processpath_LoadType : uint
    {
        Device = 0
    }

    /// <summary>
    /// Access action of a filter rule (DFACRule reads a missing action as 2).
    /// </summary>
    public enum DFAC_AccessAction : uint
    {
        Allow = 2
    }
}
