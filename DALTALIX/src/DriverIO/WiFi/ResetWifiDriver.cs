/*
 * Holds Wi-Fi diagnostic data and formats it as indented text. The formatted data covers adapter
 * counters and filter state, access-point filter entries whose SSID and MAC lines appear only when
 * their flag bits are set, and a set of capability sizes. Flag values become readable names
 * through TagList lookups against CONST tables.
 */
using System;
using System.Net.NetworkInformation;
using System.Text;

using DALTALIX.Accessors;
using DALTALIX.Native.Win32;
using DALTALIX.Primitives;

// Driver diagnostics:	Use Process Monitor for Driver IO statistics

namespace DALTALIX.DriverIO.WiFi
{
    public class WiFiAdapterInfo
    {
        public UInt32   FilterState;
        public UInt32   PacketsSent;
        public UInt32   PacketsReceived;
        public string   AdapterId;
        public string   DeviceName;
        public string   FriendlyName;
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            // Every line starts with tabs and ends with Environment.NewLine, so several adapters
            // can be concatenated into one report.
            sb.AppendFormat("\tID: {0}" + System.Environment.NewLine, AdapterId);
            sb.AppendFormat("\tDevice Name: {0}" + System.Environment.NewLine, DeviceName);
            sb.AppendFormat("\tFriendly Name: {0}" + System.Environment.NewLine, FriendlyName);
            // FilterState is shown twice: as the name found for its value in
            // CONST.FilterStateList, and in hex, where a value of 31 prints as 0x1f.
            sb.AppendFormat("\t\tFilterState: {0} (0x{1:x})" + System.Environment.NewLine, TagList.Find(CONST.FilterStateList, (int)FilterState), FilterState);
            sb.AppendFormat("\t\tPacketSent: {0}" + System.Environment.NewLine, PacketsSent);
            sb.AppendFormat("\t\tPacketReceived: {0}" + System.Environment.NewLine, PacketsReceived);

            return sb.ToString();
        }
    } // WiFiAdapterInfo class

    public class APFilter
    {
        public UInt32               matchFlags;
        public string               ssid;
        public PhysicalAddress      mac;
        public override string ToString()
        {
            StringBuilder sb  = new StringBuilder();

            // TagList.Mask turns the set bits into names against CONST.FilterMatchList, and the
            // raw value follows in hex.
            sb.AppendFormat("\tFlags: {0} 0x{1:x}" + System.Environment.NewLine, TagList.Mask(CONST.FilterMatchList, (int)matchFlags), matchFlags);
            // Either bit of a pair is enough. For matchFlags 0x201, the test against 0x101 gives
            // 0x001 and the test against 0x202 gives 0x200, so both the SSID and MAC lines print,
            // while 0x004 prints neither.
            if ((matchFlags & 0x101u) != 0)
            { 
                sb.AppendFormat("\tSSID: {0}" + System.Environment.NewLine, ssid);
            }
            if ((matchFlags & 0x202u) != 0)
            {
                sb.AppendFormat("\tMAC: {0}" + System.Environment.NewLine,Helper.PhysicalAddressToString(mac));
            }
            return sb.ToString();
        }
    } // APFilter

    /// <summary>
    /// Plain holder of unsigned counts with no behaviour of its own.
    /// </summary>
    public class EXTSTA_CAPABILITY
    {
	    public uint uScanSSIDListSize;
	    public uint uDesiredBSSIDListSize;
	    public uint uDesiredSSIDListSize;
	    public uint uExcludedMacAddressListSize;
	    public uint uPrivacyExemptionListSize;
	    public uint uKeyMappingTableSize;
	    public uint uDefaultKeyTableSize;
	    public uint uWEPKeyValueMaxLength;
	    public uint uPMKIDCacheSize;
	    public uint uMaxNumPerSTADefaultKeyTables;
    }
} // namespace
