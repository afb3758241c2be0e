/*
 * Pairs a numeric language ID with a string and can be cloned and serialised. Contains looks for
 * an item with the same ID and case-insensitively equal text, so strings that differ only in case
 * count as present. AlwaysTrue accepts any item and fits a Predicate<LangString>.
 */
using System;
using System.Collections.Generic;

namespace DALTALIX.USB
{
    [Serializable]
    public class LangString : ICloneable
    {
        public LangString()
        {
            langID = 0;
            langString = null;
        }
        public LangString(int lID, String lString)
        {
            langID = lID;
            langString = lString;
        }
        public LangString(LangString source)
        {
            langID = source.langID;
            langString = source.langString;
        }
        public object Clone()
        {
            return new LangString(this);
        }
        public int langID { get; set; }
        public String langString { get; set; }
        public override string ToString()
        {
            return String.Format("LangString: 0x{0:x}, {1}", langID, langString);
        }

        public static bool Contains(List<LangString> list, LangString lstring)
        {
            foreach (LangString item in list)
            {
                if (item.langID == lstring.langID && String.Compare(item.langString, lstring.langString, true) == 0)
                    return true;
            }
            return false;
        }

        public static bool AlwaysTrue(LangString s)
        {
            return true;
        }
    }
}
