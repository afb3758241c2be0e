/*
 * An ordered set of non-overlapping byte-string ranges (IP ranges). Adding a range that overlaps
 * stored ones cuts them at the new range's bounds: the parts outside stay with their own range
 * (Clone on the part's bounds), the shared parts become existing.Merge(part, added), and the gaps
 * of the new range between stored ones are filled with pieces of the new range.
 */
using System.Collections;
using System.Collections.Generic;

namespace DALTALIX.Set
{
    public class StringRangeSet : IEnumerable<IStringRange>
    {
        private List<IStringRange> m_ranges = new List<IStringRange>();

        public StringRangeSet()
        {
        }

        public int Count
        {
            get { return m_ranges.Count; }
        }

        public IStringRange First()
        {
            return m_ranges.Count > 0 ? m_ranges[0] : null;
        }

        public void Add(IStringRange range)
        {
            byte[] addLow = range.LowArray;
            byte[] addHigh = range.HighArray;

            List<IStringRange> touched = m_ranges.FindAll(
                (item) => ExIPRange.CompareBytes(item.LowArray, addHigh) <= 0 &&
                          ExIPRange.CompareBytes(item.HighArray, addLow) >= 0);
            if (touched.Count == 0)
            {
                Insert(range);
                return;
            }

            foreach (IStringRange item in touched)
            {
                m_ranges.Remove(item);
            }

            List<IStringRange> pieces = new List<IStringRange>();
            byte[] cursor = addLow;
            bool more = true;
            byte[] before, after;
            foreach (IStringRange item in touched)
            {
                if (ExIPRange.CompareBytes(item.LowArray, addLow) < 0)
                {
                    ExIPRange.Decrement(addLow, out before);
                    pieces.Add((IStringRange)item.Clone(item.LowArray, before));
                }
                if (more && ExIPRange.CompareBytes(item.LowArray, cursor) > 0)
                {
                    ExIPRange.Decrement(item.LowArray, out before);
                    pieces.Add((IStringRange)range.Clone(cursor, before));
                }

                byte[] low = ExIPRange.CompareBytes(item.LowArray, addLow) > 0 ? item.LowArray : addLow;
                byte[] high = ExIPRange.CompareBytes(item.HighArray, addHigh) < 0 ? item.HighArray : addHigh;
                pieces.Add((IStringRange)item.Merge(low, high, range));

                if (ExIPRange.CompareBytes(item.HighArray, addHigh) > 0)
                {
                    ExIPRange.Increment(addHigh, out after);
                    pieces.Add((IStringRange)item.Clone(after, item.HighArray));
                }
                more = ExIPRange.Increment(high, out cursor);
            }
            if (more && ExIPRange.CompareBytes(cursor, addHigh) <= 0)
            {
                pieces.Add((IStringRange)range.Clone(cursor, addHigh));
            }

            foreach (IStringRange piece in pieces)
            {
                Insert(piece);
            }
        }

        private void Insert(IStringRange range)
        {
            int ix = 0;
            while (ix < m_ranges.Count && ExIPRange.CompareBytes(m_ranges[ix].LowArray, range.LowArray) <= 0)
            {
                ix++;
            }
            m_ranges.Insert(ix, range);
        }

        public void Clear()
        {
            m_ranges.Clear();
        }

        public IEnumerator<IStringRange> GetEnumerator()
        {
            return m_ranges.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
