/*
 * Hardware device control policy values: the kinds of hardware a location controls, the access
 * it grants each kind, and how virtual adapters are matched. Inherit is -1, as for the volume and
 * USB access levels, so an access read from XML without an attribute keeps inheriting; the tag
 * tables give the XML names.
 */
namespace DALTALIX.HDC
{
    public enum HardwareType
    {
        none = 0,
        any,
        unknown,
        net,
        wired,
        wireless,
        modem,
        bridge,
        bluetooth,
        irda,
        firewire,
        serialPort,
        parallelPort,
        ports,
        virtualPort,
        virtualAdapter,
    }

    public enum HardwareAccess
    {
        inherit = -1,
        nochange = 0,
        enable,
        disable,
        block,
        disableWhenWired,
        blockWhenWired,
    }

    /// <summary>
    /// Which policy a virtual adapter rule belongs to.
    /// </summary>
    public enum vaPolicy
    {
        none = 0,
        Adapter,
        WiFi,
        NetworkConnections,
        LocationAware,
    }

    public static class HDCPolicy
    {
        public static TagList[] HardwareTypeTags = new TagList[]
        {
            new TagList((int)HardwareType.none, "none"),
            new TagList((int)HardwareType.any, "any"),
            new TagList((int)HardwareType.unknown, "unknown"),
            new TagList((int)HardwareType.net, "net"),
            new TagList((int)HardwareType.wired, "wired"),
            new TagList((int)HardwareType.wireless, "wireless"),
            new TagList((int)HardwareType.modem, "modem"),
            new TagList((int)HardwareType.bridge, "bridge"),
            new TagList((int)HardwareType.bluetooth, "bluetooth"),
            new TagList((int)HardwareType.irda, "irda"),
            new TagList((int)HardwareType.firewire, "firewire"),
            new TagList((int)HardwareType.serialPort, "serialPort"),
            new TagList((int)HardwareType.parallelPort, "parallelPort"),
            new TagList((int)HardwareType.ports, "ports"),
            new TagList((int)HardwareType.virtualPort, "virtualPort"),
            new TagList((int)HardwareType.virtualAdapter, "virtualAdapter"),
        };

        public static TagList[] HardwareAccessTags = new TagList[]
        {
            new TagList((int)HardwareAccess.inherit, "inherit"),
            new TagList((int)HardwareAccess.nochange, "nochange"),
            new TagList((int)HardwareAccess.enable, "enable"),
            new TagList((int)HardwareAccess.disable, "disable"),
            new TagList((int)HardwareAccess.block, "block"),
            new TagList((int)HardwareAccess.disableWhenWired, "disableWhenWired"),
            new TagList((int)HardwareAccess.blockWhenWired, "blockWhenWired"),
        };
    }
}
