/*
 * Describes a file a component needs, with a directory number, bit flags and a group tag, and
 * registers or unregisters arrays of such files with a ComponentManagerAbstract. Registration
 * filters on the running OS edition through FLAG_XP and FLAG_VISTA.
 */
using System;
using System.IO;
using System.Text;

namespace DALTALIX
{
    public class ComponentFile
    {
		public static int FLAG_PROTECT = (1 << 0);
		public static int FLAG_DISPLAY_ABOUT_BOX = (1 << 1);
		public static int FLAG_XP = (1 << 2);
		public static int FLAG_VISTA = (1 << 3);
		public static int FLAG_FDE = (1 << 4);
		public static int FLAG_DISPLAY_FDE_ABOUT_BOX = (1 << 5);
		public static int FLAG_DONT_DISPLAY_SERVER_MODE = (1 << 6);
		public static int FLAG_LOCK_DIRECTORY = (1 << 7);
		
		public ComponentFile(string file, int directory, int flags, int groupTag = 768)
		{
			Name = file;
			Directory = directory;
			Flags = flags;
			GroupTag = groupTag;
		}

		public String Name { get; private set;}
		public int Directory { get; private set; }
		public int Flags { get; private set; }
		public int GroupTag { get; private set; }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
			// GroupTag is left out of this text.
			builder.AppendFormat("Name: {0}, Directory: {1}, Flags: {2}", Name, Directory, Flags);
            return builder.ToString();
        }

		// Static interface for registering and unregistering required windows files.
		public static void RegisterFiles(ComponentManagerAbstract mgr, ComponentFile[] fileList)
		{
			foreach (ComponentFile curFile in fileList)
			{
				// A file carrying neither OS flag registers on every edition. A file carrying both
				// registers on any edition. A file carrying one registers only on the matching
				// edition.
				if ((curFile.Flags & (FLAG_XP|FLAG_VISTA)) != 0)
				{
					// Editions ordered at or below ee_XP take the XP branch; every later edition
					// takes the Vista branch.
					if (DALTALIX.Primitives.OS.Edition <= DALTALIX.Primitives.Edition.ee_XP)
					{
						if ((curFile.Flags & FLAG_XP) != 0) mgr.RegisterFile(curFile);
					}
					else
					{
						if ((curFile.Flags & FLAG_VISTA) != 0) mgr.RegisterFile(curFile);
					}
				}
				else
				{
					mgr.RegisterFile(curFile);
				}
			}
		}

		public static void UnregisterFiles(ComponentManagerAbstract mgr, ComponentFile[] fileList)
		{
			foreach (ComponentFile curFile in fileList)
			{
				// A file without an OS flag unregisters on every edition; otherwise only files
				// flagged for the running edition reach UnregisterFile, matching RegisterFiles.
				if ((curFile.Flags & (FLAG_XP|FLAG_VISTA)) == 0)
				{
					mgr.UnregisterFile(curFile);
				}
				else if (DALTALIX.Primitives.OS.Edition <= DALTALIX.Primitives.Edition.ee_XP)
				{
					if ((curFile.Flags & FLAG_XP) != 0) mgr.UnregisterFile(curFile);
				}
				else
				{
					if ((curFile.Flags & FLAG_VISTA) != 0) mgr.UnregisterFile(curFile);
				}
			}
		}
    }
}
