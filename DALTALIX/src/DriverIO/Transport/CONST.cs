/*
 * Names of the network access rule values the transport driver takes: the access (1 allows the
 * application on the network, 2 restricts it) and the entry types (which devices a rule covers,
 * FPEntryType 0 to 6).
 */
namespace DALTALIX.DriverIO.Transport
{
    public static class CONST
    {
        public static TagList[] AccessTags = new TagList[]
        {
            new TagList(0, "NotSet"),
            new TagList(1, "Allow"),
            new TagList(2, "Deny"),
        };

        public static TagList[] EntryTypeTags = new TagList[]
        {
            new TagList(0, "Local"),
            new TagList(1, "Removable"),
            new TagList(2, "LocalAndNet"),
            new TagList(3, "Net"),
            new TagList(4, "Prefix"),
            new TagList(5, "Subnet"),
            new TagList(6, "All"),
        };
    }
}
