/*
 * Holds small lookup types. TaggedString pairs a tag with a value and offers linear searches over
 * lists of them; tags always match without regard to case, and values follow a flag that defaults
 * to ignoring case. ParmString pairs a tag with an argument array. TagRangeList and EnumRangeList
 * map an integer to the first inclusive range that contains it. Translation and StringTranslation
 * are code tables searched in array order, forward by the first tag and backward by the second.
 * Every search returns the first match, so the order of entries in a table decides ties.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace DALTALIX
{
	[DebuggerDisplay("{Tag}: {Value}")]
	public class TaggedString : ICloneable
	{

		public TaggedString(string tag, string value)
		{
			Tag = tag;
			Value = value;
		}

		/// <summary>
		/// Copies both strings, so a clone can have its Tag or Value reassigned without touching
		/// the source.
		/// </summary>
		public TaggedString(TaggedString source)
		{
			Tag = source.Tag;
			Value = source.Value;
		}

		public object Clone()
		{
			return new TaggedString(this);
		}

		public string Tag { get; set; }
		public string Value { get; set; }

		#region Contains
		public static TaggedString FindByValue(IList<TaggedString> list, string value, bool bCaseInsentive)
		{
			foreach (TaggedString str in list)
				if (string.Compare(value, str.Value, bCaseInsentive) == 0)
					return str;
			return null;
		}

		public static bool InListByValue(IList<TaggedString> list, string value, bool bCaseInsentive)
		{
			if (FindByValue(list, value, bCaseInsentive) == null)
				return false;
			return true;
		}

		public static bool InListByValue(IList<TaggedString> list, string value)
		{
			return InListByValue(list, value, true);
		}

		public static TaggedString FindByValue(IList<TaggedString> list, string value)
		{
			return FindByValue(list, value, true);
		}

		/// <summary>
		/// Collects every entry with the tag, ignoring case. The result is a new list, and it is
		/// empty, never null, when nothing matches.
		/// </summary>
		public static IList<TaggedString> FindByTag(IList<TaggedString> list, string tag)
		{
			List<TaggedString> foundList = new List<TaggedString>();
			foreach (TaggedString str in list)
				if (string.Compare(tag, str.Tag, true) == 0)
					foundList.Add(str);

			return foundList;
		}

		public static bool InListByTag(IList<TaggedString> list, string tag)
		{
			if (FindByTag(list, tag).Count == 0 )
				return false;
			return true;
		}

		public static TaggedString Find(IList<TaggedString> list, string tag, string value, bool bCaseInsentive)
		{
			foreach (TaggedString str in list)
				if (string.Compare(tag, str.Tag, true) == 0)
					if (string.Compare(value, str.Value, bCaseInsentive) == 0)
						return str;
			return null;
		}

		/// <summary>
		/// When no entry's tag matches by Helper.IdEqual, a new TaggedString carrying the default
		/// is returned. It is not added to the list.
		/// </summary>
		public static TaggedString FindWithDefault(IList<TaggedString> list, string tag, string defaultValue)
		{
			foreach (TaggedString str in list)
				if (Helper.IdEqual(tag,str.Tag))
					return str;

			return new TaggedString(tag, defaultValue);
		}

		public static bool InList(IList<TaggedString> list, string tag, string value, bool bCaseInsentive)
		{
			if (Find(list, tag, value, bCaseInsentive) == null)
				return false;
			return true;
		}

		/// <summary>
		/// Keeps the entries whose tag appears in filterList, ignoring case, in their original
		/// order. A null filterList keeps nothing, because StringListHelper.InList finds nothing in
		/// a null list.
		/// </summary>
		public static List<TaggedString> FilteredList(IList<string> filterList, List<TaggedString> tsList)
		{
			List<TaggedString> newList = new List<TaggedString>();

			foreach (TaggedString ts in tsList)
			{
				if (StringListHelper.InList(filterList, ts.Tag))
					newList.Add(ts);
			}

			return newList;
		}

		public static List<string> ValueList(List<TaggedString> tsList)
		{
			List<string> newList = new List<string>();

			foreach (TaggedString ts in tsList)
			{
				newList.Add(ts.Value);
			}

			return newList;
		}

		/// <summary>
		/// Returns distinct tags in first-seen order, and drops a later tag that differs only in
		/// case. For example, [("A",1),("a",2),("B",3)] gives ["A","B"].
		/// </summary>
		public static List<string> TagList(List<TaggedString> tsList)
		{
			List<string> newList = new List<string>();

			foreach (TaggedString ts in tsList)
			{
				if (!StringListHelper.InList(newList, ts.Tag))
					newList.Add(ts.Tag);
			}

			return newList;
		}
		#endregion

		#region Compare

		/// <summary>
		/// Needs equal counts and, for every entry in each list, a tag-and-value match in the
		/// other. Tags ignore case and values follow bCaseInsentive, so ("T","abc") matches
		/// ("t","ABC") only when the flag is true.
		/// </summary>
		public static bool Same(List<TaggedString> list1, List<TaggedString> list2, bool bCaseInsentive)
		{
			if (list1.Count != list2.Count)
				return false;

			foreach (TaggedString ts in list1)
				if (Find(list2, ts.Tag, ts.Value, bCaseInsentive) == null)
					return false;

			foreach (TaggedString ts in list2)
				if (Find(list1, ts.Tag, ts.Value, bCaseInsentive) == null)
					return false;

			return true;
		}
		#endregion
	}

	public class ParmString : ICloneable
	{
		public ParmString(string tag, params object[] args)
		{
			Tag = tag;
			Value = args;
		}

		/// <summary>
		/// The copy shares the source's argument array rather than copying its elements, so Clone
		/// is shallow for the arguments.
		/// </summary>
		public ParmString(ParmString source)
		{
			Tag = source.Tag;
			Value = source.Value;
		}

		public object Clone()
		{
			return new ParmString(this);
		}

		public string Tag { get; set; }
		public object[] Value { get; set; }
	}

	public class TagRangeList
	{
		int m_startTag, m_endTag;
		string m_description;

		public TagRangeList(int startTag, int endTag, string description)
		{
			m_startTag = startTag;
			m_endTag = endTag;
			m_description = description;
		}

		public int StartTag { get { return m_startTag; } }
		public int EndTag { get { return m_endTag; } }
		public string Description { get { return m_description; } }

		/// <summary>
		/// Bounds are inclusive: with a range of 100 to 199, tags 100 and 199 both map to its
		/// description. The first containing range wins, and null means no range holds the tag.
		/// </summary>
		public static string Find(TagRangeList[] list, int tag)
		{
			foreach (TagRangeList tr in list)
			{
				if (tag >= tr.StartTag && tag <= tr.EndTag)
					return tr.Description;
			}
			return null;
		}
	}

	public class EnumRangeList
	{
		public int StartTag { get; private set; }			// first integer
		public int EndTag { get; private set; }				// last integer
		public int EnumTag { get; private set; }			// real response

		public EnumRangeList(int startTag, int endTag, int enumTag)
		{
			StartTag = startTag;
			EndTag = endTag;
			EnumTag = enumTag;
		}

		/// <summary>
		/// Uses the same inclusive, first-match rule as TagRangeList.Find, but returns the mapped
		/// integer, or defaultValue when no range holds the tag.
		/// </summary>
		public static int Find(EnumRangeList[] list, int tag, int defaultValue)
		{
			foreach (EnumRangeList eff in list)
			{
				if (tag >= eff.StartTag && tag <= eff.EndTag)
					return eff.EnumTag;
			}
			return defaultValue;
		}
	}

	public class Translation
	{
		int m_tag1;
		int m_tag2;
		string m_description;

		public Translation(int tag1, int tag2, string description)
		{
			m_tag1 = tag1;
			m_tag2 = tag2;
			m_description = description;
		}

		public int Tag1 { get { return m_tag1; } }
		public int Tag2  { get { return m_tag2; } }
		public string Description { get { return m_description; } }

		public static Translation Find(Translation[] list, int tag1)
		{
			foreach (Translation tr in list)
				if (tr.Tag1 == tag1)
					return tr;

			return null;
		}

		public static Translation Reverse(Translation[] list, int tag2)
		{
			foreach (Translation tr in list)
				if (tr.Tag2 == tag2)
					return tr;

			return null;
		}

		public static Translation Find(Translation[] list, string description)
		{
			foreach (Translation tr in list)
				if (string.Compare(tr.Description, description, true) == 0)
					return tr;

			return null;
		}

		/// <summary>
		/// A description match, ignoring case, returns at once. Otherwise the fallback is the last
		/// entry whose Tag1 equals defaultTag1, because later matches overwrite earlier ones, or
		/// null if there is none.
		/// </summary>
		public static Translation Find(Translation[] list, string description, int defaultTag1)
		{
			Translation defaultTr = null;
			foreach (Translation tr in list)
			{
				if (string.Compare(tr.Description, description, true) == 0)
					return tr;

				if (tr.Tag1 == defaultTag1)
					defaultTr = tr;

			}
			return defaultTr;
		}
	}

	public class StringTranslation
	{
		string m_tag1;
		string m_tag2;
		int m_value;

		/// <summary>
		/// Lets a table list the integer first; it only reorders the arguments for the main
		/// constructor.
		/// </summary>
		public StringTranslation (int valueTag, string tag1, string tag2) : this(tag1, tag2, valueTag) {}

		public StringTranslation(string tag1, string tag2, int valueTag)
		{
			m_tag1 = tag1;
			m_tag2 = tag2;
			m_value = valueTag;
		}

		public string Tag1 { get { return m_tag1; } }
		public string Tag2  { get { return m_tag2; } }
		public int ValueTag { get { return m_value; } }

		public static StringTranslation Find(StringTranslation[] list, string tag1)
		{
			foreach (StringTranslation tr in list)
				if (string.Compare(tr.Tag1, tag1, true) == 0)
					return tr;

			return null;
		}

		public static StringTranslation Find(StringTranslation[] list, int valueTag)
		{
			foreach (StringTranslation tr in list)
				if (valueTag == tr.ValueTag)
					return tr;

			return null;
		}

		/// <summary>
		/// Tag1 is compared with tag1 ignoring case, but the fallback compares defaultTag exactly
		/// with ==, so a default that differs in case is not found. The first entry that matches
		/// the default is kept.
		/// </summary>
		public static StringTranslation Find(StringTranslation[] list, string tag1, string defaultTag)
		{
			StringTranslation defaultTr = null;
			foreach (StringTranslation tr in list)
			{
				if (string.Compare(tag1, tr.Tag1, true) == 0)
					return tr;

				if (defaultTr == null && defaultTag == tr.Tag1)
					defaultTr = tr;
			}
			return defaultTr;
		}

		public static StringTranslation Reverse(StringTranslation[] list, string tag2)
		{
			foreach (StringTranslation tr in list)
				if (string.Compare(tr.Tag2, tag2, true) == 0)
					return tr;

			return null;
		}
	}
}
