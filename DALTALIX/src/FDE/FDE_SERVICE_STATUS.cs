/*
 * The enforcement status of the full-disk-encryption service, as FDESettings and the directory
 * report keep it. NOT_SET is the status before the service has reported one; ReportConst names the
 * statuses in the XML documents.
 */
namespace DALTALIX.FDE
{
    public enum FDE_SERVICE_STATUS
    {
        NOT_SET = 0x50000005,
    }

    public static class ReportConst
    {
        public static readonly TagList[] FDE_SERVICE_STATUS_TAGS = new TagList[]
        {
            new TagList((int)FDE_SERVICE_STATUS.NOT_SET, "NotSet"),
        };
    }
}
