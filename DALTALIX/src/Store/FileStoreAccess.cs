/*
 * The Windows access control of a FileStore folder. EnsureStoreAccessInternal gives the current
 * account full control of the folder under an access tag, and ClearStoreAccessInternal takes the
 * grant of that tag away again. EnableStoreDefenseInternal protects the folder: inherited rules are
 * dropped and only the local system account and the administrators keep full control, besides the
 * grants made through Ensure; DisableStoreDefenseInternal lets the inherited rules back in.
 * Where the platform has no file ACLs (Mono) these calls change nothing and return success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DALTALIX.Store
{
    internal static class FileStoreAccess
    {
        private const InheritanceFlags INHERIT = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;

        private static object m_monitor = new object();
        /// <summary>
        /// The folder and account of each tag's grant, so Clear can remove it.
        /// </summary>
        private static Dictionary<int, KeyValuePair<string, IdentityReference>> m_grants = new Dictionary<int, KeyValuePair<string, IdentityReference>>();
        /// <summary>
        /// The folder that EnableStoreDefenseInternal protected, by tag.
        /// </summary>
        private static Dictionary<int, string> m_defended = new Dictionary<int, string>();

        internal static int EnsureStoreAccessInternal(int accessTag, string path)
        {
            lock (m_monitor)
            {
                return Apply(path, delegate(DirectorySecurity sec)
                {
                    IdentityReference user = WindowsIdentity.GetCurrent().User;
                    sec.AddAccessRule(new FileSystemAccessRule(user, FileSystemRights.FullControl, INHERIT, PropagationFlags.None, AccessControlType.Allow));
                    m_grants[accessTag] = new KeyValuePair<string, IdentityReference>(path, user);
                });
            }
        }

        internal static int ClearStoreAccessInternal(int accessTag)
        {
            lock (m_monitor)
            {
                KeyValuePair<string, IdentityReference> grant;
                if (!m_grants.TryGetValue(accessTag, out grant))
                    return winerror.ERROR_SUCCESS;

                m_grants.Remove(accessTag);
                return Apply(grant.Key, delegate(DirectorySecurity sec)
                {
                    sec.RemoveAccessRule(new FileSystemAccessRule(grant.Value, FileSystemRights.FullControl, INHERIT, PropagationFlags.None, AccessControlType.Allow));
                });
            }
        }

        internal static int EnableStoreDefenseInternal(int accessTag, string path)
        {
            lock (m_monitor)
            {
                int iRet = Apply(path, delegate(DirectorySecurity sec)
                {
                    sec.SetAccessRuleProtection(true, false);
                    foreach (WellKnownSidType owner in new WellKnownSidType[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
                    {
                        sec.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(owner, null), FileSystemRights.FullControl, INHERIT, PropagationFlags.None, AccessControlType.Allow));
                    }
                });
                if (iRet == winerror.ERROR_SUCCESS)
                    m_defended[accessTag] = path;
                return iRet;
            }
        }

        internal static int DisableStoreDefenseInternal(int accessTag)
        {
            lock (m_monitor)
            {
                string path;
                if (!m_defended.TryGetValue(accessTag, out path))
                    return winerror.ERROR_SUCCESS;

                int iRet = Apply(path, delegate(DirectorySecurity sec)
                {
                    sec.SetAccessRuleProtection(false, false);
                });
                if (iRet == winerror.ERROR_SUCCESS)
                    m_defended.Remove(accessTag);
                return iRet;
            }
        }

        /// <summary>
        /// Reads the folder's ACL, lets change alter it and writes it back. A platform without file
        /// ACLs counts as success; an account without the right to change the ACL gets
        /// ERROR_ACCESS_DENIED.
        /// </summary>
        private static int Apply(string path, Action<DirectorySecurity> change)
        {
            try
            {
                DirectorySecurity sec = Directory.GetAccessControl(path);
                change(sec);
                Directory.SetAccessControl(path, sec);
                return winerror.ERROR_SUCCESS;
            }
            catch (PlatformNotSupportedException)
            {
                return winerror.ERROR_SUCCESS;
            }
            catch (NotImplementedException)
            {
                return winerror.ERROR_SUCCESS;
            }
            catch (UnauthorizedAccessException)
            {
                return winerror.ERROR_ACCESS_DENIED;
            }
            catch (DirectoryNotFoundException)
            {
                return winerror.ERROR_FILE_NOT_FOUND;
            }
        }
    }
}
