/*
 * Numbers the test categories from 1, so Count is 7 with six categories.
 */
namespace DALTALIX.Diagnostics
{
    public enum TestCat
    {
        Policy = 1,
        ClientStatus = 2,
        Diagnostics = 3,
        Session = 4,
        XmlValidation = 5,
        MemUsage = 6,
        Count,
    }
}
