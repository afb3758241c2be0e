/*
 * HRESULT values and the SUCCEEDED/FAILED tests of winerror.h, for the COM calls of the netcfg and
 * script host code: a negative HRESULT is a failure, zero and the positive codes are successes.
 */
namespace DALTALIX.Native.Win32
{
  public static class HR
  {
    public const int S_OK = 0;
    public const int S_FALSE = 1;
    public const int E_NOTIMPL = unchecked((int)0x80004001);
    public const int E_FAIL = unchecked((int)0x80004005);

    public static bool SUCCEEDED(int hr)
    {
      return hr >= 0;
    }

    public static bool FAILED(int hr)
    {
      return hr < 0;
    }
  }

  public static class NativeConst
  {
    public const int S_OK = HR.S_OK;
    public const int E_NOTIMPL = HR.E_NOTIMPL;
  }
}
