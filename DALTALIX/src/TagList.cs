/*
 * A code table entry: an integer tag and the name it is written under. Tables are plain arrays
 * searched in order, so the first entry with a tag or name wins. Names match without regard to
 * case.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace DALTALIX
{
	[DebuggerDisplay("{Tag}: {Description}")]
	public class TagList
	{
		public TagList(int tag, string description)
		{
			Tag = tag;
			Description = description;
		}

		public TagList(uint tag, string description)
			: this(unchecked((int)tag), description)
		{
		}

		public TagList(long tag, string description)
			: this(unchecked((int)tag), description)
		{
		}

		public TagList(Enum tag, string description)
			: this(Convert.ToInt32(tag), description)
		{
		}

		public int Tag { get; private set; }

		public string Description { get; private set; }

		public override string ToString()
		{
			return Description;
		}

		#region Lookup
		/// <summary>
		/// The name of the first entry with the tag, or null when there is none.
		/// </summary>
		public static string Find(TagList[] list, int tag)
		{
			if (list != null)
			{
				foreach (TagList item in list)
				{
					if (item.Tag == tag)
						return item.Description;
				}
			}
			return null;
		}

		/// <summary>
		/// The tag of the first entry with the name (case ignored), or defaultValue when there is
		/// none.
		/// </summary>
		public static int Find(TagList[] list, string description, int defaultValue)
		{
			if (list != null && description != null)
			{
				foreach (TagList item in list)
				{
					if (string.Compare(item.Description, description, true) == 0)
						return item.Tag;
				}
			}
			return defaultValue;
		}

		/// <summary>
		/// As Find with the name, giving 0 (the first value of most tag tables: none, notset) when
		/// there is no such entry.
		/// </summary>
		public static int Find(TagList[] list, string description)
		{
			return Find(list, description, 0);
		}

		/// <summary>
		/// As Find, but an unknown tag gives the number itself.
		/// </summary>
		public static string FindWithDefault(TagList[] list, int tag)
		{
			return Find(list, tag) ?? tag.ToString();
		}

		/// <summary>
		/// As Find, but an unknown tag gives the name of defaultTag.
		/// </summary>
		public static string FindWithDefault(TagList[] list, int tag, int defaultTag)
		{
			return Find(list, tag) ?? FindWithDefault(list, defaultTag);
		}

		public static bool Has(TagList[] list, int tag)
		{
			return Find(list, tag) != null;
		}

		public static bool Has(TagList[] list, string description)
		{
			return Find(list, description, Int32.MinValue) != Int32.MinValue;
		}

		/// <summary>
		/// Names the bits of a flag value: the names of the entries whose bits are all set,
		/// joined by '|', followed by any bits no entry names, in hex.
		/// </summary>
		public static string Mask(TagList[] list, int flags)
		{
			StringBuilder sb = new StringBuilder();
			int rest = flags;
			if (list != null)
			{
				foreach (TagList item in list)
				{
					if (item.Tag != 0 && (flags & item.Tag) == item.Tag)
					{
						if (sb.Length > 0)
							sb.Append('|');
						sb.Append(item.Description);
						rest &= ~item.Tag;
					}
				}
			}
			if (rest != 0 || sb.Length == 0)
			{
				if (sb.Length > 0)
					sb.Append('|');
				sb.AppendFormat("0x{0:x}", rest);
			}
			return sb.ToString();
		}
		#endregion
	}
}
