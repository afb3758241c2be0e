/*
 * What an application control rule lets an application do, numbered as AppControl's
 * AppBehaviorTagList, and how already running applications are treated when a rule arrives
 * (AppGrandfatherTagList). deny/BLOCK and ALLOW are the spellings of the rule code.
 */
namespace DALTALIX
{
    public enum AppBehavior
    {
        noExecution = 0,
        noInternet = 1,
        noRestrictions = 2,
        ignoreWildCardFolderTree = 3,

        deny = noExecution,
        BLOCK = noExecution,
        ALLOW = noRestrictions
    }

    public enum AppGrandfatherBehavior
    {
        ignore = 0,
        Immediate = 1,
        Delay = 2
    }
}
