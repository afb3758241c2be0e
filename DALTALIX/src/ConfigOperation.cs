/*
 * How a configuration item from a policy or owner operation combines with the item already in the
 * configuration list: deleted, merged into it, kept only where nothing is there (loser), or put in
 * its place (winner). ConfigList.ConfigOperationTags names them in the stored XML.
 */
namespace DALTALIX
{
    public enum ConfigOperation
    {
        none = 0,
        delete = 1,
        merge = 2,
        loser = 3,
        winner = 4,
    }
}
