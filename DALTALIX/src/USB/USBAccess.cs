/*
 * Access levels of the USB and volume policies, and the device type codes that the file system
 * driver and the USB storage marshalling use. As with VolumeAccess, Inherit is -1, so a level read
 * from XML with a missing attribute (-1) inherits; the other spellings that callers use are
 * aliases of the same values.
 */
namespace DALTALIX
{
    public enum USBAccess
    {
        Inherit = -1,
        Default_Access = 0,
        Block = 1,
        Allow = 2,
        Always_Allow = 3,
        Always_Block = 4,
        /// <summary>
        /// No decision of its own: the device keeps asking the rules, as with Inherit.
        /// </summary>
        Ask = 5,

        // The same values as other callers spell them
        Default = Default_Access,
        AlwaysAllow = Always_Allow,
        AlwaysBlock = Always_Block,
    }

    public enum USBBusAccess
    {
        Inherit = -1,
        Deny = 0,
        Allow = 1,

        // The same value as FinalizeInheritance spells it
        Enable = Allow,
    }

    public enum AutoPlayAccess
    {
        Inherit = -1,
        AllowAutoPlay = 0,
        BlockAutoplay = 1,
        BlockAutoRun = 2,

        // The same values as the script and location code spell them
        inherit = Inherit,
        Allow_AutoPlay = AllowAutoPlay,
    }

    /// <summary>
    /// Device type codes of the file system driver: 1 fixed, 2 optical, 3 removable and 4 floppy,
    /// as Volume.DriveSTDACTranslation and Volume.LoadZESMDriveType read them.
    /// </summary>
    public static class FSFD_Type
    {
        public const int UNKNOWN = 0;
        public const int FIXED = 1;
        public const int CDROM = 2;
        public const int REMOVABLE = 3;
        public const int FLOPPY_DISK = 4;
        public const int WPD = 5;
        public const int MOUSE = 6;
        public const int KEYBOARD = 7;
    }

    /// <summary>
    /// The same device type codes as the USB storage marshalling names them; NOCHECK is a device
    /// whose type is not checked.
    /// </summary>
    public static class MarshalUSBStorClass
    {
        public const int MARSHAL_DT_NOCHECK = FSFD_Type.UNKNOWN;
        public const int MARSHAL_DT_DISK = FSFD_Type.FIXED;
        public const int MARSHAL_DT_CDROM = FSFD_Type.CDROM;
        public const int MARSHAL_DT_REMOVABLE = FSFD_Type.REMOVABLE;
        public const int MARSHAL_DT_FLOPPY = FSFD_Type.FLOPPY_DISK;
        public const int MARSHAL_DT_PORTABLE = FSFD_Type.WPD;
    }
}
