/*
 * A closed range of unsigned values (ports, protocol numbers) kept in a URangeSet.
 */
using System.Collections.Generic;

namespace DALTALIX.Set
{
    public interface IURange
    {
        ulong Low { get; }
        ulong High { get; }

        /// <summary>
        /// Where other lies relative to this range (see OverLap).
        /// </summary>
        OverLap CompareRange(IURange other);

        /// <summary>
        /// Merges this range into the existing ranges it touches (keyed by their Low) and returns
        /// the pieces that replace them.
        /// </summary>
        List<IURange> Resolve(SortedList<ulong, IURange> rangeAList);
    }
}
