/*
 * Holds one protected folder entry (path, folder type, key type, uninstalling flag) and converts
 * lists of entries to and from a flat "DirListXml" string. SaveDirs stores that string encrypted
 * as "DirList.xml" in the service store, and GetDirs reads it back for XmlToList to parse.
 * DeleteDirs removes the file. GetStdtDirsInPolicy instead asks the SES driver for its current
 * directories.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Runtime.InteropServices;
using DALTALIX.DriverIO.SES;
using DALTALIX.Auth;
using DALTALIX.Log;
using DALTALIX.Interface;
using DALTALIX.Store;

namespace DALTALIX
{
    public class DirsInPolicy
    {
        public string dirPath;
        public Int32 dirType;
        public Int32 keyType;
        public Int32 dirUninstalling;

        public DirsInPolicy() { }
        public DirsInPolicy(string path, Int32 type, Int32 key, Int32 uninstalling)
        {
            dirPath = path;
            dirType = type;
            keyType = key;
            dirUninstalling = uninstalling;
        }
        public static SESDriver mDriver;
        public static void SetSesDriver(SESDriver driver)
        {
            mDriver = driver;
        }

        /// <summary>
        /// Compares path, folder type and key type exactly (paths are case-sensitive) and ignores
        /// the uninstalling flag, so entries that differ only in that flag count as equal.
        /// </summary>
        public static Boolean DirsInPolicyAreEqual(DirsInPolicy dir, DirsInPolicy dir2)
        {
            if (dir.dirPath == dir2.dirPath && dir.dirType == dir2.dirType && dir.keyType == dir2.keyType)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Linear search with DirsInPolicyAreEqual; an empty list gives false.
        /// </summary>
        public static Boolean Find(DirsInPolicy dir, List<DirsInPolicy> list)
        {
            Boolean found = false;
            foreach (DirsInPolicy item in list)
            {
                if (DirsInPolicyAreEqual(item, dir))
                {
                    found = true;
                    break;
                }
            }
            return found;
        }
        //listXml format:
        //"<DirListXml><Dir Value=\"C:\Example\EVD\" DirType=\"0\" KeyType=\"0\" Uninstalling=\"0\" />
        //<Dir Value=\"C:\\Example\\EVD\\EBC\\\" DirType=\"0\" KeyType=\"0\" Uninstalling=\"0\" /></DirListXml>"

        public static String ListToXml(List<DirsInPolicy> list)
        {
            String xml = "<DirListXml>";
            foreach (DirsInPolicy item in list)
            {
                // Only the path can contain markup characters, so only it is escaped; quotes,
                // ampersands and angle brackets become entities and the attribute stays well
                // formed.
                xml += "<Dir Value=\"" + System.Security.SecurityElement.Escape(item.dirPath) + "\" DirType=\"" + item.dirType.ToString() +
                "\" KeyType=\"" + item.keyType.ToString() + "\" Uninstalling=\"" + item.dirUninstalling.ToString() + "\" />";
            }
            xml += "</DirListXml>";
            return xml;
        }

        public static void XmlToList(string s, ref List<DirsInPolicy> l)
        {
            // Null, empty or whitespace input adds nothing. Entries are appended to the caller's
            // list without clearing it, and any exception is swallowed, so malformed input leaves
            // whatever entries were read before the error.
            if ((s ?? "").Trim().Length != 0)
            {
                try
                {
                    Boolean found;
                    using (XmlReader file = XmlHelper.FindElement(s, "DirListXml", out found))
                    {
                        if (found && file.ReadToDescendant("Dir"))
                        {
                            do
                            {
                                using (XmlReader DirReader = file.ReadSubtree())
                                {
                                    if (DirReader.Read())
                                    {
                                        // A Dir without Value gives an entry with a null path;
                                        // missing numeric attributes become 0.
                                        string curPath = XmlHelper.ReadAttributeAsString(DirReader, "Value", null);
                                        Int32 curType = XmlHelper.ReadAttributeAsInt(DirReader, "DirType", 0);
                                        Int32 curKey = XmlHelper.ReadAttributeAsInt(DirReader, "KeyType", 0);
                                        Int32 curUninstalling = XmlHelper.ReadAttributeAsInt(DirReader, "Uninstalling", 0);
                                        DirsInPolicy x = new DirsInPolicy(curPath, curType, curKey, curUninstalling);
                                        l.Add(x);
                                    }
                                }
                            } while (file.ReadToNextSibling("Dir"));
                        }
                    }
                }
                catch (Exception e)
                {
                    e.DoNothing();
                }
            }
        }

        public static void DeleteDirs()
        {

            using (ServiceStore ss = new ServiceStore("DeleteDirsInPolicy"))
            {
                ss.DeleteEncyrptedFile("DirList.xml");
            }
        }

        public static void SaveDirs(String s)
        {

            using (ServiceStore ss = new ServiceStore("SaveDirsInPolicy"))
            {
                // The string is stored as given; nothing checks that it parses.
                ss.WriteEncryptedFile("DirList.xml", s);
            }
        }

        public static String GetDirs()
        {
            string s = "";
            using (ServiceStore ss = new ServiceStore("ReadDirsInPolicy"))
            {
                ss.ReadEncryptedFile("DirList.xml", out s);
            }

            return s;
        }

        public static Boolean HasDirs
        {

            get
            {
                // Decrypts the stored file on every access; any non-empty content counts, even
                // with no Dir elements.
                String s = DirsInPolicy.GetDirs();
                return !String.IsNullOrEmpty(s);
            }
        }

        public static void  GetStdtDirsInPolicy(out DirectoryPolicyInfo2 [] directories)
        {
            using (SESDriver d = new SESDriver("GetStdtDirsInPolicy"))
            {
                // directories stays null when the driver throws SESException; other exceptions
                // reach the caller.
                directories = null;
                try
                {
                    // A new Guid is created for every call and passed as the transient key.
                    Guid srmTransientKey = Guid.NewGuid();

                    d.DirectoriesInPolicy2(srmTransientKey, out directories);

                }
                catch (SESException e)
                {
                    Service.Log.Write(LogSeverity.Error, LogCat.EventProcessor, e, "GetStdtDirsInPolicy - ");
                }
            }
        }
    }
}
