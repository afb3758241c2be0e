/*
 * Element and attribute names of the status documents the diagnostics and client status write
 * (DiagnosticsXmlStatus, FileClientStatus).
 */
namespace DALTALIX.Diagnostics
{
    public static class XN
    {
        public const string TabGroup = "TabGroup";
        public const string TabItem = "TabItem";
        public const string TabName = "TabName";
        public const string ClientStatusGroup = "ClientStatusGroup";
        public const string GlobalData = "GlobalData";
        public const string Item = "Item";
        public const string Name = "Name";
        public const string Date = "Date";
        public const string Last = "Last";
        public const string Consumer = "Consumer";
        public const string Feature = "Feature";
        public const string File = "File";
        public const string FullDocument = "FullDocument";
        public const string XmlDocument = "XmlDocument";
        public const string SizeExceeded = "SizeExceeded";
    }
}
