/*
 * Result codes of a driver query that the driver itself did not give (NetworkUtils): the reply
 * had the wrong size, or was not taken. They carry the customer bit (0x20000000), so they do not
 * collide with a Win32 error a failed DeviceIoControl returns.
 */
namespace DALTALIX.DriverIO
{
    public enum Errors
    {
        FILE_FAULTYSIZE = 0x20000001,
        FILE_NOT_ACCEPTED = 0x20000002
    }
}
