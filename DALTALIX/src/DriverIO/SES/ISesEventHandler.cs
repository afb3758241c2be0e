/*
 * Callbacks for encryption driver events. Each takes a 64-bit driver context and returns a bool.
 * Encrypt and Decrypt also receive an UnmanagedMemory buffer. Files, streams and volumes have
 * lookup and close pairs, with rename, too-new header, policy-change and heartbeat events beside
 * them.
 */
using System;
using DALTALIX.Primitives;

namespace DALTALIX.DriverIO.SES
{
    public interface ISesEventHandler
    {
        bool Encrypt(UnmanagedMemory buffer, long DriverContext, EncryptEvent encrypt);
        bool Decrypt(UnmanagedMemory buffer, long DriverContext, DecryptEvent decrypt);
        bool FileLookup(long DriverContext, FileLookupEvent fLookup);
        bool FileClose(long DriverContext, FileCloseEvent fClose );
        bool StreamLookup(long DriverContext, StreamLookupEvent sLookup);
        bool StreamClose(long DriverContext, StreamCloseEvent sClose );
        bool TooNewHeader(long DriverContext, TooNewHeaderEvent tooNewHeader);
        bool PolicyChange(long DriverContext, PolicyChangeEvent policyChange);
        bool VolumeLookup(long DriverContext, VolumeLookupEvent volumeLookup);
        bool VolumeClose(long DriverContext, VolumeCloseEvent volumeClose);
        bool RenameAllowedLookup(long DriverContext, RenameAllowedLookupEvent renameAllowedLookupEvent);
        bool RenameStreamHeaderUpdate(long DriverContext, RenameStreamHeaderEvent rshUpdateEvent);
        bool HeartBeat(long DriverContext);
        /// <summary>
        /// The ref lets the handler replace the report array the caller holds, and size is passed
        /// apart from the array's length.
        /// </summary>
        bool Unknown(uint type, long DriverContext, ref Byte[] report, int size);
    }


}
