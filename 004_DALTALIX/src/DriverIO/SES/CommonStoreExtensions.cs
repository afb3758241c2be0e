/*
 * Deleting a plain (unencrypted) entry of the common store, as SESDriver removes its persisted
 * directory list. The store gives the entry's file path; a missing entry is ERROR_FILE_NOT_FOUND.
 * An EncStore.DeleteFile member, when the store has one, takes precedence over this extension.
 */
using System;
using System.IO;
using DALTALIX.Store;

namespace DALTALIX.DriverIO.SES
{
    internal static class CommonStoreExtensions
    {
        internal static int DeleteFile(this CommonStore store, string fileName)
        {
            string path = store.GetFilePath(fileName);
            if (!File.Exists(path))
            {
                return (int)ServiceControl.Win32ErrorCode.ERROR_FILE_NOT_FOUND;
            }
            File.Delete(path);
            return 0;
        }
    }
}
