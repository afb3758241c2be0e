/*
 * Result codes that parts of the library return as plain ints: the general ones (ErrorCode), those
 * of the data stores (DALTALIXEnum, DALTALIXStatus) and the two Windows codes the settings check
 * against (Store.Win32). They share the Windows system error values, so one code means the same
 * wherever it is returned.
 */
namespace DALTALIX
{
	public static class ErrorCode
	{
		public const int Success = Error.Success;
		public const int SUCCESS = Error.Success;
		public const int NoError = Error.Success;
		public const int InvalidParameter = Error.InvalidParameter;
	}

	public static class DALTALIXEnum
	{
		public const int Success = Error.Success;
		public const int Fail = Error.GeneralFailure;
		public const int FileNotFound = Error.FileNotFound;
		public const int NotFound = Error.NotFound;
		public const int LoadFailed = 13;		// ERROR_INVALID_DATA: the file would not load
	}

	public static class DALTALIXStatus
	{
		/// <summary>
		/// The store holds no such file.
		/// </summary>
		public const int NoObjectFound = Error.FileNotFound;
	}
}

namespace DALTALIX.Store
{
	public static class Win32
	{
		public const int ERROR_SUCCESS = 0;
		public const int ERROR_FILE_NOT_FOUND = 2;
	}
}
