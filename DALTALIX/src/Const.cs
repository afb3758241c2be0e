namespace DALTALIX
{
    // General purpose constants.  Put them all in one place

    
    #region Class: Const
    /// <summary>
    /// Definitions of constants
    /// </summary>
    public class Const
    {
        public const char UNICODE_BOM = '\uFEFF';
    }
    #endregion
}
