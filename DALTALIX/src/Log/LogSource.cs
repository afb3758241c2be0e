/*
 * A plain ILogSource for code that logs under a name and categories of its own without being an
 * ILogSource itself (a static helper, one method, one task).
 */
using DALTALIX.Log;

namespace DALTALIX
{
    public class LogSource : ILogSource
    {
        public LogSource(string objectName, LogCat cat, eSensitivity sensitivity = eSensitivity.Normal, LogCat cat2 = LogCat.None)
        {
            ObjectName = objectName;
            LCat = cat;
            LCat2 = cat2;
            Sensitivity = sensitivity;
        }

        public string ObjectName { get; private set; }
        public LogCat LCat { get; private set; }
        public LogCat LCat2 { get; private set; }
        public eSensitivity Sensitivity { get; private set; }

        public override string ToString()
        {
            return ObjectName;
        }
    }
}
