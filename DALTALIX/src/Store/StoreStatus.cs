/*
 * The status codes that the stores return, under the names their callers use (StatusCodes.cs has
 * the others). They are the Win32 error values: 0 is success and 2 (ERROR_FILE_NOT_FOUND) is the
 * one code for "not found" that every store read, delete and exists check returns.
 */
namespace DALTALIX.Store
{
    /// <summary>
    /// Win32 error values returned by FileStore and DriverStore.
    /// </summary>
    public static class winerror
    {
        public const int ERROR_SUCCESS = 0;
        public const int ERROR_FILE_NOT_FOUND = 2;
        public const int ERROR_ACCESS_DENIED = 5;
        public const int ERROR_INVALID_DATA = 13;
        public const int ERROR_SHARING_VIOLATION = 32;
    }

    /// <summary>
    /// The same values under the name the reporting code uses.
    /// </summary>
    public static class IErrorCode
    {
        public const int ERROR_SUCCESS = winerror.ERROR_SUCCESS;
        public const int ERROR_FILE_NOT_FOUND = winerror.ERROR_FILE_NOT_FOUND;
    }

    /// <summary>
    /// Store results as the volume and device stores compare them.
    /// </summary>
    public enum errStore
    {
        ERROR_NO_ERROR = winerror.ERROR_SUCCESS,
        ERROR_OBJECT_NOT_FOUND = winerror.ERROR_FILE_NOT_FOUND,
    }
}
