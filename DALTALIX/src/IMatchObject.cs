/*
 * A script-visible object that a script can look up by a value (ObjMatchList_COM.Find).
 */
namespace DALTALIX
{
    public interface IMatchObject
    {
        /// <summary>
        /// True when value names this object.
        /// </summary>
        bool Match(string value);
    }
}
