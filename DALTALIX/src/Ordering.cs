/*
 * The precedence of an item read from a policy: the policy it came from (PN, whose Order ranks the
 * policies) and its place in that policy's list (ArrayOrder). When two items meet, the one of the
 * policy with the lower Order wins (after the device/user conflict resolution of the policies),
 * and within one policy the one listed first. Rules, locations,
 * triggers and the other policy items derive from Ordering; AddOrderXml and the Read* methods keep
 * the precedence in the item's XML (attribute ArrayOrder, child OrderPolicy).
 */
using System;
using System.Xml;

namespace DALTALIX
{
	public interface IOrdering
	{
		PolicyName PN { get; set; }
		int ArrayOrder { get; set; }
	}

	public class Ordering : IOrdering
	{
		public const string OrderPolicyElement = "OrderPolicy";

		public Ordering()
		{
		}

		public Ordering(IOrdering source)
		{
			SetArrayOrder(source);
		}

		/// <summary>
		/// The policy the item came from; null for an item of no policy.
		/// </summary>
		public PolicyName PN { get; set; }

		/// <summary>
		/// The item's place in its policy's list, from 0.
		/// </summary>
		public int ArrayOrder { get; set; }

		#region Setting the order
		/// <summary>
		/// The item is number arrayOrder of the policy pn; arrayOrder moves on to the next.
		/// </summary>
		public void SetArrayOrder(PolicyName pn, ref int arrayOrder)
		{
			PN = pn;
			ArrayOrder = arrayOrder++;
		}

		/// <summary>
		/// Takes the precedence of source.
		/// </summary>
		public void SetArrayOrder(IOrdering source)
		{
			if (source == null)
			{
				PN = null;
				ArrayOrder = 0;
				return;
			}
			PN = source.PN;
			ArrayOrder = source.ArrayOrder;
		}

		/// <summary>
		/// A merge of two items takes the precedence of the winner (first, as EnsureOrder put it).
		/// </summary>
		public void InheritOrder(IOrdering first, IOrdering second)
		{
			SetArrayOrder(first);
		}
		#endregion

		#region Comparing
		/// <summary>
		/// Greater than 0 when the left policy Order wins, that is, when it is the lower one.
		/// </summary>
		public static int CompareOrder(int left, int right)
		{
			return left < right ? 1 : (left > right ? -1 : 0);
		}

		/// <summary>
		/// Greater than 0 when the left item comes first in its list.
		/// </summary>
		public static int CompareArrayOrder(int left, int right)
		{
			return left < right ? 1 : (left > right ? -1 : 0);
		}

		/// <summary>
		/// Puts the winner of this item and b into o1. Between a device and a user policy, the
		/// device policy's conflict resolution decides first (userOnly and userLast give the win
		/// to the user policy, deviceOnly and deviceLast keep the device policy); otherwise the
		/// lower policy Order wins (no policy counts as 0), then the earlier place in the list.
		/// A full tie puts b in o1.
		/// </summary>
		public virtual void EnsureOrder(IOrdering b, out IOrdering o1, out IOrdering o2)
		{
			IOrdering lOrder = this;
			int lPNOrder = lOrder.PN == null ? 0 : lOrder.PN.Order;
			int rPNOrder = b.PN == null ? 0 : b.PN.Order;

			if (lOrder.PN != null && b.PN != null && lOrder.PN.PolicyContext != b.PN.PolicyContext)
			{
				if (lOrder.PN.PolicyContext == PolicyType.device || b.PN.PolicyContext == PolicyType.device)
				{
					if (lOrder.PN.PolicyContext == PolicyType.device)
					{
						o1 = lOrder;
						o2 = b;
					}
					else
					{
						o1 = b;
						o2 = lOrder;
					}
					switch (o1.PN.ConflictResolution)
					{
						case PolicyConflictResolution.userOnly:
						case PolicyConflictResolution.userLast:
							if (o2.PN.PolicyContext == PolicyType.user)
							{
								IOrdering tmp = o1;
								o1 = o2;
								o2 = tmp;
								return;
							}
							break;
						case PolicyConflictResolution.deviceOnly:
						case PolicyConflictResolution.deviceLast:
							return;
					}
				}
			}

			int ret = CompareOrder(lPNOrder, rPNOrder);
			if (ret == 0)
			{
				ret = CompareArrayOrder(lOrder.ArrayOrder, b.ArrayOrder);
			}
			if (ret > 0)
			{
				o1 = lOrder;
				o2 = b;
			}
			else
			{
				o1 = b;
				o2 = lOrder;
			}
		}

		/// <summary>
		/// True when both come from the same policy (PolicyName.SameOrder) at the same place.
		/// </summary>
		public bool SameOrder(IOrdering other)
		{
			if (other == null || ArrayOrder != other.ArrayOrder)
				return false;
			if (PN == null || other.PN == null)
				return PN == null && other.PN == null;
			return PolicyName.SameOrder(PN, other.PN);
		}
		#endregion

		#region XML
		/// <summary>
		/// Writes the precedence onto the item's element; nothing for an item of no policy.
		/// </summary>
		public void AddOrderXml(XmlNode node)
		{
			XmlHelper.AddAttributeAsInt("ArrayOrder", ArrayOrder, node);
			if (PN != null)
			{
				XmlNode policyNode = PN.AddXmlWithoutLocations(OrderPolicyElement, node);
				if (PN.Order != SessionConst.ORDER_NOT_SET)
					XmlHelper.AddAttributeAsInt("Order", PN.Order, policyNode);
			}
		}

		/// <summary>
		/// Reads the attributes AddOrderXml wrote, the reader on the item's element.
		/// </summary>
		public void ReadOrderAttributes(XmlReader reader)
		{
			ArrayOrder = XmlHelper.ReadAttributeAsInt(reader, "ArrayOrder", 0);
		}

		/// <summary>
		/// Reads the attributes and the child AddOrderXml wrote; the reader ends on the item's end
		/// tag.
		/// </summary>
		public void ReadOrderElement(XmlReader reader)
		{
			ReadOrderAttributes(reader);
			using (XmlReader subReader = reader.ReadSubtree())
			{
				subReader.Read();
				while (subReader.Read())
					ReadOrderSubNode(subReader);
			}
		}

		/// <summary>
		/// Claims the child element AddOrderXml wrote (the reader on it): true when it was that
		/// one and has been read, false for any other child.
		/// </summary>
		public bool ReadOrderSubNode(XmlReader reader)
		{
			if (reader.NodeType != XmlNodeType.Element || reader.Name != OrderPolicyElement)
				return false;
			PolicyName pn = new PolicyName();
			pn.ReadXml(reader);
			PN = pn;
			return true;
		}
		#endregion
	}
}
