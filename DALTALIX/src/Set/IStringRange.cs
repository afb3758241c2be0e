/*
 * A closed range of byte strings (network-order IP addresses) kept in a StringRangeSet. The set
 * cuts ranges with Clone(low, high) and combines the shared part of two ranges with Merge.
 */
namespace DALTALIX.Set
{
    public interface IStringRange
    {
        byte[] LowArray { get; }
        byte[] HighArray { get; }

        object Clone();

        /// <summary>
        /// A copy of this range on other bounds.
        /// </summary>
        object Clone(byte[] low, byte[] high);

        /// <summary>
        /// The range low..high where this range and addition overlap, combined.
        /// </summary>
        object Merge(byte[] low, byte[] high, IStringRange addition);
    }
}
