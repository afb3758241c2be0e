/*
 * The event codes that full-disk encryption posts: ZHD_FDE_EVENT_SETTINGSCHANGED is the data
 * event "settings changed" (DataEvents.SettingsChangedEvent) that FDESettings posts for the FDE
 * feature after its document changed.
 */
namespace DALTALIX.Event
{
    public enum DALTALIXEventSubCategoryType
    {
        ZHD_FDE_EVENT_SETTINGSCHANGED = (int)DataEvents.SettingsChangedEvent,
    }
}
