/*
 * Translates between Windows account names and SID strings through advapi32, resolves SID strings
 * back to domain and user name, and reads the user of a running process from its access token.
 * Both lookup paths call the Win32 function twice: first with empty buffers to learn the sizes,
 * then with buffers of those sizes. The unmanaged SID is freed in a finally block. The process
 * helpers open a token with the QUERY flag, wrap it in a WindowsIdentity and close the raw handle
 * themselves, and ProcessSID, ProcessUserSID and ProcessUserInfo all go through ProcessIdentity.
 */
using System;
using System.Text;

using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Security.Principal;
using System.Diagnostics;

using DALTALIX.Native.Enum;

namespace DALTALIX
{
    public class SID
    {
        /// <summary>
        /// Contains SIDs for various well-known accounts and applications.
        /// </summary>
        public const string EVERYONE      = "S-1-1-0";
        public const string SERVICE       = "S-1-5-6";
        public const string LOCAL_SYSTEM  = "S-1-5-18";
        public const string LOCAL_SERVICE = "S-1-5-19";

        /// <summary>
        /// cbName and cbReferencedDomainName are in-out: they hold the buffer capacities on entry
        /// and the needed lengths after a too-small call, which GetUserInfo relies on.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool LookupAccountSid(
        [In, MarshalAs(UnmanagedType.LPTStr)] string systemName,
        IntPtr sid,
        [Out, MarshalAs(UnmanagedType.LPTStr)] StringBuilder name,
        ref int cbName,
        StringBuilder referencedDomainName,
        ref int cbReferencedDomainName,
        out int use);

        // получает SID по имени пользователя
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool LookupAccountName(
            [In, MarshalAs(UnmanagedType.LPTStr)] string systemName,
            [In, MarshalAs(UnmanagedType.LPTStr)] string accountName,
            IntPtr sid,
            ref int cbSid,
            StringBuilder referencedDomainName,
            ref int cbReferencedDomainName,
            out int use);

        /// <summary>
        /// The string is marshaled back into pStringSid, and callers read it only after a true
        /// result.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool ConvertSidToStringSid(
            IntPtr sid,
            [In, Out, MarshalAs(UnmanagedType.LPTStr)] ref string pStringSid);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool ConvertStringSidToSid(
            [In, MarshalAs(UnmanagedType.LPTStr)] string pStringSid,
            ref IntPtr sid);

        public static string Get(string accountName)
        {
            return Get(null, accountName);
        }

        /// <summary>
        /// Resolves an account on systemName, where null means the local machine, and returns its
        /// SID string, throwing Win32Exception on any lookup or conversion failure.
        /// </summary>
        public static string Get(string systemName, string accountName)
        {
            IntPtr ptrSid = IntPtr.Zero;
            int sidLen = 0;
            int refDomLen = 0;
            int use = 0;
            StringBuilder refDomName = new StringBuilder();
            int lastError = 0;

            string sid = "";

            // This sizing call passes a zero pointer and zero lengths so that it fails and fills
            // sidLen and refDomLen with the sizes the second call needs; its return value is
            // ignored.
            LookupAccountName(systemName, accountName, ptrSid, ref sidLen, refDomName, ref refDomLen, out use);

            lastError = Marshal.GetLastWin32Error();

            // Only 122 is accepted as the result of the sizing call, and any other error code
            // throws before any memory is allocated.
            if (lastError != 122)
            {
                throw new Win32Exception(lastError);
            }

            // refDomLen now holds the domain length reported by the sizing call, so the builder
            // gets exactly that capacity.
            refDomName = new StringBuilder(refDomLen);

            try
            {
                // Allocate buffer for operation
                ptrSid = Marshal.AllocHGlobal(sidLen);

                if (!LookupAccountName(systemName, accountName, ptrSid, ref sidLen, refDomName, ref refDomLen, out use))
                {
                    lastError = Marshal.GetLastWin32Error();
                    throw new Win32Exception(lastError);
                }

                // Convert binary SID into its string representation
                if (!ConvertSidToStringSid(ptrSid, ref sid))
                {
                    lastError = Marshal.GetLastWin32Error();
                    throw new Win32Exception(lastError);
                }
            }
            finally
            {
                // Release buffer
                if (ptrSid != IntPtr.Zero) Marshal.FreeHGlobal(ptrSid);
            }

            return sid;
        }

        /// <summary>
        /// Converts the SID string to a binary SID and then resolves it on the local machine with
        /// the same two-call pattern; here sidLen carries the account-name length, not a SID size.
        /// </summary>
        public static void GetUserInfo(string sid, out string userName, out string domain)
        {
            IntPtr ptrSid = IntPtr.Zero;
            int sidLen = 0;
            int refDomLen = 0;
            int use = 0;
            StringBuilder refDomName = new StringBuilder();
            StringBuilder name = new StringBuilder();

            try
            {
                if (!ConvertStringSidToSid(sid, ref ptrSid))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                // This sizing call's result is ignored, and only the lengths it writes back are
                // used to size the builders below.
                LookupAccountSid(null, ptrSid, name, ref sidLen, refDomName, ref refDomLen, out use);
 
                refDomName = new StringBuilder(refDomLen);
                name = new StringBuilder(sidLen);

                if (!LookupAccountSid(null, ptrSid, name, ref sidLen, refDomName, ref refDomLen, out use))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                domain = refDomName.ToString();
                userName = name.ToString();
            }
            finally
            {
                // Frees the pointer from ConvertStringSidToSid on both the success and the
                // exception paths.
                if (ptrSid != IntPtr.Zero) Marshal.FreeHGlobal(ptrSid);
            }
        }

        public static string GetName(string sid)
        {
            string userName, domain;
            GetUserInfo(sid, out userName, out domain);
            // For example, domain DOMAIN and user svc give DOMAIN\svc.
            return (domain + '\\' + userName);
        }

        /// <summary>
        /// Reads the User SID from the identity returned by ProcessIdentity and disposes the
        /// identity afterwards.
        /// </summary>
        public static SecurityIdentifier ProcessSID(Process p)
        {
            using(WindowsIdentity id = ProcessIdentity(p))
            {
                if (id == null) throw new InvalidOperationException("The process has exited.");
                return id.User;
            }
        }

        /// <summary>
        /// Returns null when the process has already exited; otherwise it opens the process token
        /// and throws Win32Exception if that fails.
        /// </summary>
        public static WindowsIdentity ProcessIdentity(Process p)
        {
            IntPtr hToken = IntPtr.Zero;

            try
            {
                if (!p.HasExited)
                {
                    if (Native.Win32.advapi.OpenProcessToken(p.Handle, (uint)tTOKEN.QUERY, out hToken))
                    {
                        return new WindowsIdentity(hToken);
                    }
                    else
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                }

                return null;
            }
            finally
            {
                // Runs on every path, including after the identity is built, and closes the raw
                // token handle whenever one was obtained.
                if (hToken != IntPtr.Zero) Native.Win32.kernel.CloseHandle(hToken);
            }
        }

        public static string ProcessUserSID(Process p)
        {
            return ProcessSID(p).ToString();
        }

        /// <summary>
        /// Finds the process by id and splits its identity name at the first backslash; for
        /// example, DOMAIN\svc gives domain DOMAIN and userName svc.
        /// </summary>
        public static void ProcessUserInfo(int Id, out string domain, out string userName)
        {
            try
            {
                using(Process p = Process.GetProcessById(Id))
                {
                    using (WindowsIdentity id = ProcessIdentity(p))
                    {
                        // If the name has no backslash, j is -1 and Substring throws, which the
                        // catch below turns into empty strings.
                        int j = id.Name.IndexOf('\\');
                        domain = id.Name.Substring(0, j);
                        userName = id.Name.Substring(j + 1);
                    }
                }
            }
            catch (Exception e)
            {
                e.DoNothing();

                // Any failure ends here with both outputs set to empty strings, whether it is an
                // unknown id, an exited process whose identity is null, or a token that cannot be
                // opened.
                domain = userName = "";
            }
        }
    }
}
