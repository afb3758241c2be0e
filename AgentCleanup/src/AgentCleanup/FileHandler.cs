/*
 * Deletes files and directory trees. Any item that cannot be removed now is added to the shared
 * undeletedFiles list and registered with MoveFileEx for deletion at the next reboot. removeFile
 * first tries a recursive Directory.Delete, then runs removeFileRecursive over whatever is left.
 * removeFileRecursive handles files before subdirectories and returns true whenever something
 * under the path was left for reboot. It uses that result, together with undeletedFiles, to decide
 * whether the parent directory must also be scheduled. The list is static and only grows, so it
 * persists across calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;

namespace AgentCleanup
{
	class FileHandler
	{

        //Shared Variables
        public static List<String> undeletedFiles;

        /// <summary>
        /// With a null new name and the delay-until-reboot flag, this Win32 call queues the path
        /// for deletion when Windows next starts instead of moving it now.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern bool MoveFileEx(
            string lpExistingFileName, string lpNewFileName,
            MoveFileFlags dwFlags);

        /// <summary>
        /// Flags that specify how to move the file.
        /// </summary>
        internal enum MoveFileFlags
        {
            MOVEFILE_REPLACE_EXISTING = 0x00000001,
            MOVEFILE_COPY_ALLOWED = 0x00000002,
            /// <summary>
            /// removeFileInUse passes only this flag.
            /// </summary>
            MOVEFILE_DELAY_UNTIL_REBOOT = 0x00000004,
            MOVEFILE_WRITE_THROUGH = 0x00000008
        }
        internal static void removeAllFiles()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        internal static void removeFile(string path, out bool isSuccess)
		{			
			isSuccess = true;
			// The quick recursive delete fails as a whole on the first locked item, so its failure
			// is only logged and the recursive pass below handles what remains.
			if (Directory.Exists(path))
			{
				try
				{
					Directory.Delete(path, true);
				}
				catch (Exception exe)
				{
                    Util.Log("Exception in removeFile " + exe);
				}
			}
            // If the tree is already gone, removeFileRecursive finds neither a directory nor a
            // file and returns false.
            isSuccess = !removeFileRecursive(path);
		}

        //Remove the files or directories recursively
		internal static bool removeFileRecursive(string path)
		{
            // A directory whose full path contains esm anywhere, case-sensitive and including
            // parent folder names, skips this branch. File.Exists is then false for it, so it is
            // left untouched and false is returned.
            if ((path != null) && (Directory.Exists(path)) && (! path.Contains("esm")))
            {
                // res becomes true once any child was left for reboot, and stays false only if
                // every child was deleted outright.
                bool res = false;
                try
                {
                    string[] files = Directory.GetFiles(path);
                    foreach (string file in files)
                    {
                        Util.Log(">>>>>>calling delete for file  " + file);
                        bool res1 = FileHandler.removeFileRecursive(file);
                        // This is a logical OR: once true it stays true, so one queued file among
                        // ten marks the whole directory as left behind.
                        res = res ? true : res1;
                    }

                    string[] dirs = Directory.GetDirectories(path);
                    foreach (string dir in dirs)
                    {
                        Util.Log(">>>>>>calling delete for directory  " + dir);
                        bool res1 = FileHandler.removeFileRecursive(dir);
                        res = res ? true : res1;
                    }


                    // All children are gone, so the now-empty directory can be deleted directly,
                    // and if that fails it is queued for reboot instead.
                    if (res == false)
                    {
                        //if it is not in use then delete
                        try
                        {
                            Directory.Delete(path);

                            Util.Log("deleted directory " + path);
                        }
                        catch (IOException)
                        {
                            removeFileInUse(path);
                            Util.Log(">>>>>>Directory " + path + " in use will be deleted on next reboot");
                            res = true;
                        }
                        catch (UnauthorizedAccessException)
                        {
                            removeFileInUse(path);
                            Util.Log(">>>>>>Directory " + path + "  unauthorized access,  will be deleted on next reboot");
                            res = true;
                        }
                        catch (Exception e)
                        {
                            removeFileInUse(path);
                            Util.Log(">>>>>>File " + path + "  exception " + e);
                            res = true;
                        }
                    }
                    else
                    {
                        //even if one file is not deleted then delete the cd again
                        bool dFlag = true;
                        // The directory itself is scheduled only if every file and subdirectory
                        // still present was already queued for reboot, because a reboot-time
                        // delete of a directory needs it to be empty. If undeletedFiles is null,
                        // nothing is checked and dFlag stays true.
                        string[] fileNames = Directory.GetFiles(path);
                        foreach (String fileAprFa in fileNames)
                        {
                            if (undeletedFiles != null && !undeletedFiles.Contains(fileAprFa))
                            {
                                //the files are not deleted in the directory
                                dFlag = false;
                                break;
                            }
                        }

                        string[] dirNames = Directory.GetDirectories(path);
                        // Subdirectories are checked only if all files passed. Example: with a.dll
                        // queued and b.txt not queued, dFlag becomes false, so the directory is
                        // neither deleted nor queued, yet res stays true.
                        if (dFlag == true)
                        {
                            foreach (String dirAprFa in dirNames)
                            {
                                if (undeletedFiles != null && !undeletedFiles.Contains(dirAprFa))
                                {
                                    //the files are not deleted in the directory
                                    dFlag = false;
                                    break;
                                }
                            }
                        }

                        //there are some files which are not deleted
                        if (dFlag == true)
                        {
                            // The children were queued earlier in the recursion, so their entries
                            // come before the parent's and the directory can be empty by the time
                            // its own entry runs.
                            removeFileInUse(path);
                            Util.Log(">>>>>>Directory " + path + " in use will be deleted on next reboot");
                            res = true;
                        }
                    }
                }
                catch (IOException)
                {
                    // Failures while listing or walking the directory land here, and the directory
                    // itself is queued and reported as left behind.
                    removeFileInUse(path);
                    Util.Log(">>>>>>File " + path + " in use will be deleted on next reboot");
                    res = true;
                }
                catch (UnauthorizedAccessException)
                {
                    removeFileInUse(path);
                    Util.Log(">>>>>>File " + path + "  unauthorized access,  will be deleted on next reboot");
                    res = true;
                }
                catch (Exception e)
                {
                    removeFileInUse(path);
                    Util.Log(">>>>>>File " + path + "  exception " + e);
                    res = true;
                }
                return res;
            }

            //if it is a file then delete it or schedule for deletion 
            //if it is in use
            if (File.Exists(path))
            {
                Util.Log("Trying to delete" + path);
                try
                {
                    //Remove the readonly attribute before deleting
                    File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);

                    // If ReadOnly were not cleared first, File.Delete would throw
                    // UnauthorizedAccessException and the file would be queued for reboot instead.
                    File.Delete(path);
                    
                    Util.Log("deleted leftover file" + path);
                    // False tells the caller nothing was left behind for this path.
                    return false;
                }
                catch (IOException)
                {
                    removeFileInUse(path);
                    Util.Log(">>>>>>File " + path + " in use will be deleted on next reboot");
                    return true;
                }
                catch (UnauthorizedAccessException)
                {
                    removeFileInUse(path);
                    Util.Log(">>>>>>File " + path + "  unauthorized access,  will be deleted on next reboot");
                    return true;
                }
                catch (Exception e)
                {
                    removeFileInUse(path);
                    Util.Log(">>>>>>File " + path + "  exception " + e);
                    return true;

                }
            }
            else
            {
                // A path that exists as neither file nor directory counts as removed.
                return false;
            }
            

        }
        
		/// <summary>
		/// Records the path once, creating the list on first use, then queues it for deletion at
		/// reboot.
		/// </summary>
		internal static void removeFileInUse(string path)
		{
            if (undeletedFiles == null)
            {
                undeletedFiles = new List<String>();
            }

            if (path != null && !undeletedFiles.Contains(path))
            {
                undeletedFiles.Add(path);
            }
			
			
			MoveFileEx(path, null, MoveFileFlags.MOVEFILE_DELAY_UNTIL_REBOOT);
		}
	}
}
