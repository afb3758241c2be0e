/*
 * Treats plain string lists as sets, matching without regard to case by default. Find is the one
 * lookup that InList, Add and Remove build on, so Add skips a value already present and Remove
 * deletes the list's own spelling of the match. Equals checks that the counts are equal and that
 * each item of the first list is found in the second. AddXml writes a list as an element of Item
 * children, each holding a Value attribute, and the ReadXml overloads read that shape back.
 */
using System.Collections.Generic;

using System.Xml;

namespace DALTALIX
{
	public static class StringListHelper
	{
		/// <summary>
		/// Determine if the two string lists of the same - have the same elements.
		/// </summary>
		public static bool Equals(IList<string> sl1, IList<string> sl2, bool bCaseInsentive = true)
		{
			// A null list counts as empty, so a null list and an empty list compare equal.
			int count1 = (sl1 != null) ? sl1.Count : 0;
			int count2 = (sl2 != null) ? sl2.Count : 0;

			if (count1 == 0 && count2 == 0)
				return true;
			// Counts are compared before the lookups, so {"A","b"} and {"a","B"} pass both checks
			// and are equal when case is ignored.
			if (count1 != count2)
				return false;

			foreach (string s1 in sl1)
				if (!InList(sl2, s1, bCaseInsentive))
					return false;

			return true;
		}

		public static string Find(IList<string> list, string value, bool bCaseInsentive)
		{
			if (list == null)
				return null;
			// Returns the stored item rather than the argument, so callers get the list's own
			// casing. No match gives an empty string rather than null.
			foreach (string test in list)
				if (string.Compare(value, test, bCaseInsentive) == 0)
					return test;
			return string.Empty;
		}

		public static bool InList(IList<string> list, string value, bool bCaseInsentive)
		{
			string find = Find(list, value, bCaseInsentive);
			if (string.IsNullOrEmpty(find))
				return false;
			return true;
		}

		public static void Add(IList<string> list, string value, bool bCaseInsentive)
		{
			string find = Find(list, value, bCaseInsentive);
			if (string.IsNullOrEmpty(find))
				list.Add(value);
		}

		public static void Add(IList<string> dest, List<string> source, bool bCaseInsentive)
		{
			foreach (string value in source)
			{
				Add(dest, value, bCaseInsentive);
			}
		}

		public static void Remove(IList<string> list, string value, bool bCaseInsentive)
		{
			string find = Find(list, value, bCaseInsentive);
			if (!string.IsNullOrEmpty(find))
				list.Remove(find);
		}

		public static bool InList(IList<string> list, string value)
		{
			return InList(list, value, true);
		}

		public static string Find(IList<string> list, string value)
		{
			return Find(list, value, true);
		}

		public static void Add(IList<string> list, string value)
		{
			Add(list, value, true);
		}

		public static void Remove(IList<string> list, string value)
		{
			Remove(list, value, true);
		}

		#region XMl
		public static void AddXml(IList<string> list, XmlNode parent, string elementName)
		{
			// Nothing is written for a null or empty list, so no empty wrapper element appears.
			if (list != null && list.Count > 0)
			{
				XmlNode node = XmlHelper.AddElement(elementName, null, parent, null);
				foreach (string s in list)
				{
					XmlNode node1 = XmlHelper.AddElement("Item", null, node, null);
					XmlHelper.AddAttribute("Value", s, node1);
				}
			}
		}

		public static void ReadXml(XmlReader reader, IList<string> list)
		{
			using (XmlReader reader1 = reader.ReadSubtree())
			{
				// The first Read moves onto the wrapper element itself, and the loop then walks
				// the elements inside it.
				reader1.Read();
				while (reader1.Read())
				{
					if (reader1.NodeType == XmlNodeType.Element && reader1.Name == "Item")
					{
						string s = XmlHelper.ReadAttributeAsString(reader1, "Value", string.Empty);
						if (!string.IsNullOrEmpty(s))
							list.Add(s);
					}
				}
			}
		}

		public static List<string> ReadXml(string xml, string elementTag)
		{
			List<string> list = new List<string>();
			
			if (!string.IsNullOrEmpty(xml))
			{
				bool bFound;
				using (XmlReader reader = XmlHelper.FindElement(xml, elementTag, out bFound))
				{
					if (bFound)
					{
						StringListHelper.ReadXml(reader, list);
					}
				}
			}

			return list;
		}
		#endregion
	}
}
