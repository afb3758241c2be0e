/*
 * Cached enable state of a Device: notset until its status is first queried.
 */
namespace DALTALIX.HDC.Devices
{
	public enum e_DeviceStatus
	{
		notset = 0,
		enabled = 1,
		disabled = 2,
		failed = 3,
	}
}
