/*
 * STAND-IN for the Windows Security Center helper (DALTALIXWsc.dll): Windows Security Center and
 * Windows Firewall don't exist off Windows. It answers the loader's handshake and keeps the two
 * states that the helper would change in the registry (under Mono, the emulated one), under
 * HKLM\SOFTWARE\Microsoft\Security Center: "WindowsFirewallState" (the profile flags of Windows
 * Firewall, 7 = all on until set) and "ThirdPartyFirewall" (the state the product firewall was
 * registered with, 0 = not registered). Registering the product firewall turns Windows Firewall
 * off; unregistering sets Windows Firewall to the state the caller passes.
 */
using System;
using DALTALIX;
using DALTALIX.Log;
using Microsoft.Win32;

public class DALTALIXWsc : IZESWsc
{
    private const string KeyPath = @"SOFTWARE\Microsoft\Security Center";

    public uint Authenticate(ILogger Logger, string path, byte[] input, long random)
    {
        return 508215919u ^ (uint)random ^ (uint)(random >> 32);
    }

    public int SetDALTALIXFirewallState(ILogger Logger, int State, int NewWindowsFirewallState, out int OldWindowsFirewallState)
    {
        OldWindowsFirewallState = GetWindowsFirewallState(Logger);
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPath))
        {
            key.SetValue("ThirdPartyFirewall", State);
            key.SetValue("WindowsFirewallState", State == 0 ? NewWindowsFirewallState : 0);
        }
        Logger.Write(LogSeverity.Information, LogCat.WSC, "WSC stand-in: product firewall state {0}", State);
        return 0;
    }

    public int GetWindowsFirewallState(ILogger engine)
    {
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPath))
        {
            return key == null ? 7 : Convert.ToInt32(key.GetValue("WindowsFirewallState", 7));
        }
    }
}
