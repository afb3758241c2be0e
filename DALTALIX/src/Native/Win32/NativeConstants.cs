/*
 * Win32 and RAS return values and the invalid handle that the dial-up (RAS) and device
 * enumeration calls of ModemEnv test against (the handle as a number, as Conversion.IntPtrEqual
 * compares it).
 */
namespace DALTALIX.Native.Win32
{
  public static class NativeConstants
  {
    public const int NO_ERROR = 0;

    /// <summary>
    /// raserror.h: the buffer given to a RAS enumeration is too small (the call reports the size
    /// needed).
    /// </summary>
    public const int ERROR_BUFFER_TOO_SMALL = 603;

    public const long INVALID_HANDLE_VALUE = -1;
  }
}
