/*
 * Loads and unloads one implementation of the secure library. Init hands back the ISecure and
 * ISecureFile that Secure forwards its calls to; a nonzero result and the message tell why it failed.
 */
namespace DALTALIX
{
    public interface ISecureInit
    {
        int Init(out string Message, out ISecure SecureInterface, out ISecureFile FileInterface);
        int Shutdown();
        int LibraryVersion(out string verString, out string serialNumber);
        string[] AppFileList();
        string[] DependentAppFileList();
        string[] DependentOSFileList();
    }
}
