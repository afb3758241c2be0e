/*
 * The storage under an EncStore: a folder of named entries, kept either by FileStore (plain files)
 * or by DriverStore (the file-system filter driver). Every int result is a Win32 error value
 * (winerror): 0 is success and ERROR_FILE_NOT_FOUND means the entry does not exist.
 */
using System;
using System.Threading;

using DALTALIX.Primitives;

namespace DALTALIX.Store
{
    public interface ISubStore : IDisposable
    {
        ISubStore Copy(string description);
        StoreStats StatsTracker { get; }

        int Cleanup();
        bool IsAvailable();
        byte[] MungeBuffer { get; }
        bool IsStoreMunged { get; }

        int Size(string fileName, out int size);
        int Delete(string fileName);
        int DeleteAll(bool bUninstall);
        int List(out string[] fileList);

        int Read(string fileName, out byte[] buffer);
        int Read(string fileName, out UnmanagedMemory buffer);
        int ReadRaw(string fileName, out byte[] buffer);
        int ReadRaw(string fileName, out UnmanagedMemory buffer);
        int Write(string fileName, int size, byte[] buffer);
        int Write(string fileName, int size, UnmanagedMemory buffer);

        string StorePath();
        string GetFilePath(string fileName);

        int AccessTag1 { get; }
        int AccessTag2 { get; }
        int LastAccessTag { get; }
        int EnsureAccess(int accessTag);
        int ClearAccess(int accessTag);

        bool IsDefenseEnabled { get; }
        int DisableDefense();
        int EnableDefense();

        Mutex GetMutex();
        string GetMutexName();
    }
}
