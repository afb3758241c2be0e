/*
 * The older name of the OS editions that ComponentFile compares OS.Edition with; each member is
 * the OS.EditionID of the same meaning.
 */
namespace DALTALIX.Primitives
{
    public static class Edition
    {
        public const OS.EditionID ee_XP = OS.EditionID.WinXP;
    }
}
