/*
 * What application control did to a process or to its network access, as the audit records it
 * (AppControlMonitorBase.ACATags names each value).
 */
namespace DALTALIX.Framework
{
	public enum AppControlAction
	{
		TerminatedProcess = 1,
		BlockedProcess = 2,
		GrandfatheredProcess = 3,
		TerminatedNetAccess = 101,
		BlockedNetAccess = 102,
		GrandfatheredNetAccess = 103
	}
}
