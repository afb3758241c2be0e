/*
 * An ordered set of non-overlapping unsigned ranges. Add hands the ranges a new one overlaps to
 * the new range's Resolve and puts the pieces it returns in their place, so the set stays
 * ordered by Low and free of overlaps.
 */
using System.Collections;
using System.Collections.Generic;

namespace DALTALIX.Set
{
    public class URangeSet : IEnumerable<IURange>
    {
        private List<IURange> m_ranges = new List<IURange>();

        public URangeSet()
        {
        }

        public int Count
        {
            get { return m_ranges.Count; }
        }

        public void Add(URange range)
        {
            SortedList<ulong, IURange> touched = new SortedList<ulong, IURange>();
            foreach (IURange item in m_ranges)
            {
                if (item.CompareRange(range) != OverLap.none)
                {
                    touched.Add(item.Low, item);
                }
            }

            foreach (IURange item in touched.Values)
            {
                m_ranges.Remove(item);
            }

            foreach (IURange piece in range.Resolve(touched))
            {
                Insert(piece);
            }
        }

        private void Insert(IURange range)
        {
            int ix = 0;
            while (ix < m_ranges.Count && m_ranges[ix].Low <= range.Low)
            {
                ix++;
            }
            m_ranges.Insert(ix, range);
        }

        public void Clear()
        {
            m_ranges.Clear();
        }

        public IEnumerator<IURange> GetEnumerator()
        {
            return m_ranges.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
