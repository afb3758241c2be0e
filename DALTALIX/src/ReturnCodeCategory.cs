/*
 * The result codes a Response element carries (ResponseXML): Success, or the general failure a
 * response without an ErrorCode stands for.
 */
namespace DALTALIX
{
    public enum ReturnCodeCategory
    {
        Success = 0,
        FailGeneralError = 1
    }
}
