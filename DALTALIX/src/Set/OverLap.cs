/*
 * How two ranges lie to each other, as IURange.CompareRange reports it. CompareRange is asked of
 * an existing range with the new range as argument: contains means the new range encloses the
 * existing one, containedBy means the existing range encloses the new one.
 */
namespace DALTALIX.Set
{
    public enum OverLap
    {
        /// <summary>The ranges share no value.</summary>
        none = 0,
        /// <summary>Same low and high bounds.</summary>
        equal = 1,
        /// <summary>The argument encloses this range.</summary>
        contains = 2,
        /// <summary>This range encloses the argument.</summary>
        containedBy = 3,
        /// <summary>The ranges share part of their values; neither encloses the other.</summary>
        overlap = 4
    }
}
