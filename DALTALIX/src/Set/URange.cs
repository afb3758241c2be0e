/*
 * Base of an unsigned range held in a URangeSet. A subclass carries its payload (FWPortRange
 * carries the FWPort) and decides in Resolve how it combines with the ranges it overlaps.
 */
using System;
using System.Collections.Generic;

namespace DALTALIX.Set
{
    public abstract class URange : IURange, ICloneable
    {
        protected URange(ulong low, ulong high)
        {
            Low = low;
            High = high;
        }

        public ulong Low { get; set; }
        public ulong High { get; set; }

        public abstract object Clone();

        public OverLap CompareRange(IURange other)
        {
            return Compare(Low, High, other.Low, other.High);
        }

        /// <summary>
        /// Where the range b lies relative to the range a.
        /// </summary>
        public static OverLap Compare(ulong aLow, ulong aHigh, ulong bLow, ulong bHigh)
        {
            if (bHigh < aLow || bLow > aHigh)
                return OverLap.none;
            if (aLow == bLow && aHigh == bHigh)
                return OverLap.equal;
            if (bLow <= aLow && bHigh >= aHigh)
                return OverLap.contains;
            if (aLow <= bLow && aHigh >= bHigh)
                return OverLap.containedBy;
            return OverLap.overlap;
        }

        /// <summary>
        /// By default the new range replaces whatever it overlaps.
        /// </summary>
        public virtual List<IURange> Resolve(SortedList<ulong, IURange> rangeAList)
        {
            return new List<IURange> { this };
        }

        public override string ToString()
        {
            return string.Format("{0}-{1}", Low, High);
        }
    }
}
