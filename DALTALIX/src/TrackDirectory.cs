/*
 * Describes one directory for the agent to track. It holds a root string and a relative directory,
 * joined by plain concatenation, along with an id, a list of driver service names, bit flags and a
 * grouping tag. CLIENT through REPORT number the possible roots, and the FLAG_ values combine into
 * flags.
 */
using System;
using System.Collections.Generic;

// Track a directory based on it's role in ZENworks and system.  The UserProcess will create the
// directory based on information provided in the instances of this class.  The directory should be
// assigned the proper security privileges so that only authenticated users can access the directory
// and contents within.
namespace DALTALIX
{
    public class TrackDirectory
    {
        /// <summary>
        /// These bits start at 1 &lt;&lt; 1, so bit 0 is never used by these flags; test a flag
        /// with (flags &amp; FLAG_PROTECT) != 0.
        /// </summary>
        public static int FLAG_PROTECT = (1 << 1);          // true if the directory should be protected
        public static int FLAG_LOCK_DIRECTORY = (1 << 2);   // true if the directory should always exist

        // Directory roots:
        public static int CLIENT = 1;      // client program files root
        public static int DRIVER = 2;      // ssetup driver root
        public static int SYSTEM32 = 3;    // windows system32 folder
        public static int RESOURCE = 4;    // resource root
        public static int REPORT = 5;      // Report root

        /// <summary>
        /// GroupTag defaults to 768 when omitted. dList is stored by reference, so later changes to
        /// the caller's list show through deviceList.
        /// </summary>
        public TrackDirectory(int Id, List<string> dList,
                              string Root, string dir, int Flags, int GroupTag = 768)
        {
            root = Root;
            id = Id;
            deviceList = dList;
            directory = dir;
            flags = Flags;
            groupTag = GroupTag;
        }

        // Fields within the structure
        public string root { get; private set; }              // directory root
        public int id { get; private set; }                   // directory identifier
        public List<String> deviceList { get; private set; }  // driver service list
        public string directory { get; private set; }         // the directory to track, based on directory root
        /// <summary>
        /// No separator is inserted between root and directory, so one of them must supply the
        /// backslash: root "C:\A\" and directory "B" give "C:\A\B".
        /// </summary>
        public string directoryPath {
            get { return root + directory; }
        }
        public int flags { get; private set; }                // Directory flags, any combination of FLAG_XXX 
        public int groupTag { get; private set; }			  // Secure Storage grouping applied, see TaggedData.ItemGroupTag

        /// <summary>
        /// Unlike directoryPath, this always inserts a backslash before fileName: root "C:\A\",
        /// directory "B" and file "x.dll" give "C:\A\B\x.dll".
        /// </summary>
        public String FullFilePath(String fileName)
        {
            return root + directory + "\\" + fileName;
        }

        /// <summary>
        /// Same as FullFilePath but without the root, giving "B\x.dll" for the example above.
        /// </summary>
        public String FilePath(String fileName)
        {
            return directory + "\\" + fileName;
        }
    }
}
