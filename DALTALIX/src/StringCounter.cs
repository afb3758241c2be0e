/*
 * Counts how often each distinct reason string occurs, stamps the first and last time it was
 * counted, and writes the counts as XML. Instances serve as both key and value in a
 * NoThrowDictionary whose comparer matches on Reason alone, so a new counter built from a reason
 * finds the stored entry. Callers raise Count through its setter, which updates the timestamps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DALTALIX.Collections.Generic;
using System.Xml;
using System.Collections;

namespace DALTALIX
{
///
/// This class is used to count occurances of identical strings.
///
public class StringCounter : ICloneable
{
    public StringCounter(string reason)
    {
        Reason = reason;
        m_count = 0;
    }

    public StringCounter(StringCounter source)
    {
        Reason = source.Reason;
        // The field is copied directly instead of through Count, so the copy keeps the source's
        // First and Last rather than being stamped with the current time.
        m_count = source.Count;
        First = source.First;
        Last = source.Last;
    }

    #region ICloneable Members

    public object Clone()
    {
        return new StringCounter(this);
    }

    #endregion

    #region Properties
    public string Reason { get; private set; }

    ulong m_count;
    public ulong Count
    { 
        set
        {
            // Example: setting 1 stamps both First and Last with now, and setting 2 later moves
            // only Last. A counter whose count is first set above 1 keeps First at DateTime's
            // default value.
            if (value == 1)
            {
                First = DateTime.Now;
            }
            Last = DateTime.Now;

            m_count = value;
        }
        get
        {
            return m_count;
        }
    }

    public DateTime Last { get; private set; }
    public DateTime First { get; private set; }
    #endregion

    #region Dictionary
    /// <summary>
    /// This class is an IEqualityComparer implemented to compare
    /// StringCounter reasons against each other.
    /// </summary>
    private class Comparer : IEqualityComparer<StringCounter>
    {
    
        public int GetHashCode(StringCounter ec)
        {
            // Hashes Reason only, in line with Equals; a null Reason cannot be hashed and throws.
            return ec.Reason.GetHashCode();
        }

        public bool Equals(StringCounter ecA, StringCounter ecB)
        {
            // Two counters are equal when their reasons compare equal, whatever their counts or
            // times.
            if (System.String.Compare(ecA.Reason, ecB.Reason) == 0)
                return true;

            return false;
        }
    }

    /// <summary>
    /// This property returns a StringCounter.Comparer object.
    /// </summary>
    static public IEqualityComparer<StringCounter> ReasonComparer
    {
        get
        {
            return new StringCounter.Comparer();
        }
    }
    #endregion

    #region Xml
    /// <summary>
    /// This method adds the contents of the StringCounter collection
    /// to a node in given doc.
    /// </summary>
    /// <param name="counterList"></param>
    /// <param name="elemName"></param>
    /// <param name="parent"></param>
    /// <returns></returns>
    public static XmlNode ToXml(NoThrowDictionary<StringCounter, StringCounter> counterList, string elemName, XmlNode parent)
    {
        ulong Count = 0;
        XmlNode ret = XmlHelper.AddElement(elemName, null, parent);
        foreach (KeyValuePair<StringCounter, StringCounter> pair in counterList)
        {
            StringCounter StringCnt = pair.Value;
            XmlNode parentNode = XmlHelper.AddElement("Counter", null, ret);
            XmlHelper.AddAttribute("Reason", StringCnt.Reason, parentNode);
            XmlHelper.AddAttributeAsUInt64("Count", StringCnt.Count, parentNode);
            XmlHelper.AddAttributeAsDate("FirstSeen", StringCnt.First , parentNode);
            XmlHelper.AddAttributeAsDate("LastSeen", StringCnt.Last, parentNode);
            // Totals all counts for the parent element's Count attribute; counters of 3 and 5 give
            // Count 8.
            Count += StringCnt.Count;
        }
        XmlHelper.AddAttributeAsUInt64("Count", Count, ret);
        return ret;
    }
    #endregion

    /// <summary>
    /// This method returns a NoThrowDictionary that uses the ReasonComparer class
    /// so we can compare reasons and return counts of matching strings.
    /// </summary>
    /// <returns></returns>
    public static NoThrowDictionary<StringCounter, StringCounter> NewCounterList()
    {
        // Using ReasonComparer lets a lookup with a new StringCounter(reason) find the counter
        // stored for that reason.
        return new NoThrowDictionary<StringCounter, StringCounter>(StringCounter.ReasonComparer);
    }
}
}
