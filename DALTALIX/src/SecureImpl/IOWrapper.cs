/*
 * The command process loads the secure library under the name IOWrapper.Secure. Init goes to
 * DALTALIX.Secure.Init, which installs SecureImpl.Net.
 */
namespace DALTALIX.IOWrapper
{
    public static class Secure
    {
        public static int Init(out string message)
        {
            return DALTALIX.Secure.Init(out message);
        }
    }
}
