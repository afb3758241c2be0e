/*
 * Describes the hosting Windows service to the engine: stop, pause and continue requests, its
 * identity and path properties, and service installation.
 */
namespace DALTALIX
{
    public interface IWindowsService
    {
        int RequestStop();
        int RequestPause();
        int RequestContinue();
        string Version
        {
            get;
        }
        string WorkingDir
        {
            get;
        }
        string ExeName
        {
            get;
        }
        string ServiceName
        {
            get;
        }
        string[] Args
        {
            get;
        }
        void InstallService();
    }
}
