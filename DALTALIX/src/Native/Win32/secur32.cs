using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace DALTALIX.Native.Win32
{
    public static class secur32
    {

        [StructLayout(LayoutKind.Sequential)]
        public struct LSA_UNICODE_STRING
        {
            public UInt16 Length;
            public UInt16 MaximumLength;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string buffer;

            public override string ToString()
            {
                return buffer;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct LUID
        {
            public UInt32 LowPart;
            public UInt32 HighPart;

            public override string ToString()
            {
                return String.Format("{0:x8}-{1:x8}", this.HighPart, this.LowPart);
            }
        }

        public enum SECURITY_LOGON_TYPE : uint
        {
            Interactive = 2, //The security principal is logging on interactively.
            Network, //The security principal is logging using a network.
            Batch, //The logon is for a batch process.
            Service, //The logon is for a service account.
            Proxy, //Not supported.
            Unlock, //The logon is an attempt to unlock a workstation.
            NetworkCleartext, //The logon is a network logon with cleartext credentials.
            NewCredentials, //Allows the caller to clone its current token and specify new credentials for outbound connections.
            RemoteInteractive, //A terminal server session that is both remote and interactive.
            CachedInteractive, //Attempt to use the cached credentials without going out across the network.
            CachedRemoteInteractive, // Same as RemoteInteractive, except used internally for auditing purposes.
            CachedUnlock // The logon is an attempt to unlock a workstation.
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SECURITY_LOGON_SESSION_DATA
        {
            public UInt32 Size;
            public LUID LoginID;
            public LSA_UNICODE_STRING Username;
            public LSA_UNICODE_STRING LoginDomain;
            public LSA_UNICODE_STRING AuthenticationPackage;
            public UInt32 LogonType;
            public Int32 Session;
            public IntPtr PSiD;
            public UInt64 LoginTime;
            public LSA_UNICODE_STRING LogonServer;
            public LSA_UNICODE_STRING DnsDomainName;
            public LSA_UNICODE_STRING Upn;
        }

        public class LoginData
        {
            public LUID LoginID;
            public string SID;
            public bool IsAccountSID;
            public WellKnownSidType SidType;
            public string Username;
            public string LoginDomain;
            public string AuthenticationPackage;
            public SECURITY_LOGON_TYPE LogonType;
            public Int32 Session;
            public UInt64 LoginTicks;
            public DateTime LoginDate;
            public string LogonServer;
            public string DnsDomainName;
            public string Upn;
            public bool IsInteractive 
            { 
                get
                {
                    return (this.IsAccountSID ||
                            this.LogonType == SECURITY_LOGON_TYPE.Interactive ||
                            this.LogonType == SECURITY_LOGON_TYPE.RemoteInteractive ||
                            this.LogonType == SECURITY_LOGON_TYPE.CachedInteractive ||
                            this.LogonType == SECURITY_LOGON_TYPE.CachedRemoteInteractive ||
                            this.LogonType == SECURITY_LOGON_TYPE.CachedUnlock);
                }
            }
        }

        [DllImport("secur32.dll", SetLastError = false)]
        public static extern int LsaFreeReturnBuffer(IntPtr buffer);

        [DllImport("Secur32.dll")]
        public static extern int LsaEnumerateLogonSessions(out UInt64 LogonSessionCount, out IntPtr LogonSessionList);

        [DllImport("Secur32.dll")]
        public static extern int LsaGetLogonSessionData(IntPtr luid, out IntPtr ppLogonSessionData);

        [DllImport("advapi32", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool ConvertSidToStringSid(IntPtr pSid, out string strSid);
    }
}
