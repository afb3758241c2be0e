/*
 * Models one firewall rule as a typed port range with a behavior, decides precedence between
 * rules, and resolves overlapping ranges into non-overlapping pieces. FWPort ranks two rules in
 * EnsureOrder by policy context and conflict resolution, then by policy, ACL and array order, and
 * it reads and writes itself as a Port element. FWPortRange wraps an FWPort as a range and, in
 * Resolve, merges one range against a sorted list of existing ones, keeping the winning behavior
 * for each stretch.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using DALTALIX.Log;
using DALTALIX.Ops;
using DALTALIX.Set;

namespace DALTALIX.Op.Firewall {
	#region class FWPort
	public class FWPort : Ordering, ICloneable {

		/// <summary>
		/// Resets AclOrder to 0 on every call; the constructors that carry an ACL order set it
		/// after calling Init.
		/// </summary>
		public void Init(string id, FWPortType portType, FWBehavior behavior, 
		                 ushort start, ushort end) {
			Id = id;
			Behavior = behavior;
			PortType = portType;
			PortStart = start;
			PortEnd = end;
			AclOrder = 0;
		}

		public FWPort() {
			Init(string.Empty, FWPortType.none, FWBehavior.inherit, 0, 65535);
		}

		public FWPort(string id, FWPortType portType, FWBehavior behavior) {
			Init(id, portType, behavior, 0, 65535);
		}

		public FWPort(string id, FWPortType portType, FWBehavior behavior, ushort start, ushort end) {
			Init(id, portType, behavior, start, end);
		}

		public FWPort(string id, FWPortType portType,
		              FWBehavior behavior, ushort start, ushort end,
		              PolicyName pn, int aclorder, int arrayorder) {
			Init(id, portType, behavior, start, end);
			SetArrayOrder(pn, ref arrayorder);
			AclOrder = aclorder;
		}

		/// <summary>
		/// The base constructor copies the ordering data; Init then copies the port fields, and
		/// AclOrder is restored afterwards because Init clears it.
		/// </summary>
		public FWPort(FWPort source) : base(source) {
			Init(source.Id, source.PortType, source.Behavior, source.PortStart, source.PortEnd);
			AclOrder = source.AclOrder;
		}

		public object Clone() {
			return new FWPort(this);
		}

		public string Id {
			get;set;
		}

		public FWPortType PortType {
			get;set;
		}

		public FWBehavior Behavior {
			get;set;
		}

		public ushort PortStart {
			get;set;
		}

		public ushort PortEnd {
			get;set;
		}

		public bool Same(FWPort portB, bool compareBehavior = true) {
			if (PortType != portB.PortType)
				return false;
			// need compare behavior for wsc, etc in the macro case
			if (compareBehavior && Behavior != portB.Behavior)
				return false;
			if (PortStart != portB.PortStart)
				return false;
			if (PortEnd != portB.PortEnd)
				return false;
			return true;
		}

		public int AclOrder {
			get;set;
		}

		public override string ToString() {
			return string.Format("{0} ({1}): {2} - {3}", TagList.Find(CONST.PortTypeTagList, (int)PortType),
			                     TagList.Find(CONST.BehaviorTagList, (int)Behavior), PortStart, PortEnd);
		}

		#region Range-based function

		public int IsInRange(FWPortType portType, ushort portStart, ushort portEnd) {
			if (PortType != portType) {
				return CONST.NOT_IN_RANGE;
			}
			return CONST.NOT_IN_RANGE;
		}
		#endregion

		/// <summary>
		/// Firewall setting resolution is done per port range basis, take all
		/// overlapped port ranges and split/resolve them to a list of non-overlapped port ranges
		/// </summary>
		public override void EnsureOrder(IOrdering b, out IOrdering o1, out IOrdering o2) {
			int ret;
			IOrdering lOrder = this;
			
			int lPNOrder = lOrder.PN == null ? 0 : lOrder.PN.Order;
			int rPNOrder = b.PN == null ? 0 : b.PN.Order;

			// Conflict resolution applies only when both rules have policy names from different
			// contexts and one is a device policy; the device rule starts in o1, the winning slot.
			if (lOrder.PN != null && b.PN != null && lOrder.PN.PolicyContext != b.PN.PolicyContext) {
				if (lOrder.PN.PolicyContext == PolicyType.device
				    || b.PN.PolicyContext == PolicyType.device) {
					if (lOrder.PN.PolicyContext == PolicyType.device) {
						o1 = lOrder;
						o2 = b;
					} else {
						o1 = b;
						o2 = lOrder;
					}
					// The device rule's setting decides: any falls through to the normal
					// comparison, userOnly and userLast give the win to a user rule and return,
					// and deviceOnly and deviceLast keep the device rule first and return; if the
					// other rule is not a user policy, userOnly and userLast also fall through.
					switch (o1.PN.ConflictResolution) {
					case PolicyConflictResolution.any:
						break;
					case PolicyConflictResolution.userOnly: case PolicyConflictResolution.userLast:
						if (o2.PN.PolicyContext == PolicyType.user) {
							IOrdering tmp = o1;
							o1 = o2;
							o2 = tmp;
							return;
						}
						break;
					case PolicyConflictResolution.deviceOnly: case PolicyConflictResolution.deviceLast:
						return;
					}
				}
			}
		
			// Fallback ranking is policy order (a missing policy name counts as 0), then AclOrder,
			// then ArrayOrder; the casts below expect b to be an FWPort.
			ret = CompareOrder(lPNOrder, rPNOrder);
			if (ret == 0) {
				FWPort lPort = (FWPort)lOrder;
				FWPort rPort = (FWPort)b;
				ret = CompareArrayOrder(lPort.AclOrder, rPort.AclOrder);
			    if (ret == 0) {
					ret = CompareArrayOrder(lOrder.ArrayOrder, b.ArrayOrder);
				}
			}

			// Only a strictly greater result keeps this rule first; a full tie puts b in o1.
			if (ret > 0) {
				o1 = lOrder;
				o2 = b;
			} else {
				o1 = b;
				o2 = lOrder;
			}
		}

		/// <summary>
		/// The behavior is passed in rather than taken from the port, so the caller chooses the
		/// State written; none omits the attribute.
		/// </summary>
		public void AddXml(XmlNode parentNode, FWBehavior behavior) {
			XmlNode node = XmlHelper.AddElement("Port", null, parentNode, null);
			if (!string.IsNullOrEmpty(Id)) {
				XmlHelper.AddAttribute<string>("ID", Id, node);
			}
			if (behavior != FWBehavior.none)
				XmlHelper.AddAttributeAsTag(CONST.BehaviorTagList, "State", (int)behavior, node);

			XmlHelper.AddAttributeAsTag(CONST.PortTypeTagList, "PortType", (int)PortType, node);
			XmlHelper.AddAttributeAsInt("Port", PortStart, node);
			// PortEnd and ACLOrder are written only when they differ from what ReadXml assumes, so
			// a single port 80 is written with Port="80" alone.
			if (PortStart != PortEnd) {
				XmlHelper.AddAttributeAsInt("PortEnd", PortEnd, node);
			}
			if (AclOrder != 0)
				XmlHelper.AddAttributeAsInt("ACLOrder", AclOrder, node);

			AddOrderXml(node);
		}
		
		public void ReadXml(XmlReader reader) {
			Id = XmlHelper.ReadAttributeAsString(reader, "ID", string.Empty);
			// Missing attributes default to none behavior, none type, port 0 and ACL order 0;
			// PortEnd defaults to the start value, so a single-port element reads back as a
			// one-port range.
			Behavior = (FWBehavior)XmlHelper.ReadAttributeAsTag(reader, CONST.BehaviorTagList, "State", (int)FWBehavior.none);
			PortType = (FWPortType)XmlHelper.ReadAttributeAsTag(reader, CONST.PortTypeTagList, "PortType", (int)FWPortType.none);
			PortStart = XmlHelper.ReadAttributeAsUShort(reader, "Port", 0);
			PortEnd = XmlHelper.ReadAttributeAsUShort(reader, "PortEnd", PortStart);
			AclOrder = XmlHelper.ReadAttributeAsInt(reader, "ACLOrder", 0);
			ReadOrderElement(reader);
		}
		
		/// <summary>
		/// IP ranges top out at 0xff (255); every other type, including none, at 0xffff (65535).
		/// </summary>
		public static ushort MaxRange(FWPortType pType) {
			if (pType == FWPortType.ip) {
				return 0xff;
			} else {
				return 0xffff;
			}
		}
	}
	#endregion

	#region class FWPortRange
	public class FWPortRange : URange, ICloneable {
		public FWPortRange(FWPort port) : base(port.PortStart, port.PortEnd) {
			Port = (FWPort)port.Clone();
		}
		
		public FWPortRange(FWPortRange source) : base(source.Low, source.High) {
			Port = (FWPort)source.Port.Clone();
		}

		public override object Clone() {
			return new FWPortRange(this);
		}
		
		public FWPort Port {
			get;set;
		}

		public ushort PortStart {
			get {return Port.PortStart;}
			// Setting a bound through these properties updates both the port and the base range;
			// Behavior only touches the port.
			set {Port.PortStart = value; Low = (ulong)value;}
		}

		public ushort PortEnd {
			get {return Port.PortEnd;}
			set {Port.PortEnd = value;High = (ulong)value;}
		}

		public FWBehavior Behavior {
			get {return Port.Behavior;}
			set {Port.Behavior = value;}
		}

		/// <summary>
		/// Ranks the two rules with EnsureOrder and takes the winner's behavior, or the other
		/// rule's behavior if the winner inherits.
		/// </summary>
		private FWBehavior OrderedBehavior(FWPort a, FWPort b) {			
			IOrdering resultA, resultB;
			a.EnsureOrder(b, out resultA, out resultB);
			FWPort resultPort = (FWPort)resultA;
			FWPort ordered = (FWPort)resultB;
			return CONST.FWBehaviorWinner(resultPort.Behavior, ordered.Behavior);
		}

		/// <summary>
		/// Handles a partial overlap. If A's behavior wins, A is returned whole and curRange is
		/// trimmed to the part past A, and it is marked used up when A lies above it; e.g. A 1-50
		/// against cur 30-80 leaves cur 51-80. Otherwise the returned piece is the part of A
		/// outside curRange.
		/// </summary>
		private void SplitOverlap(FWPortRange A, FWPortRange curRange, ref bool usedUp, out FWPortRange newRange) {
			newRange = null;
			Service.Assert(A.PortStart != curRange.PortStart && !(A.PortEnd == curRange.PortEnd),
				SO.FIREWALL, "Wrong overlap");
			FWBehavior winBehavior = OrderedBehavior(A.Port, curRange.Port);
			if (A.Behavior == winBehavior) {
				if (A.Low < curRange.Low) {
					newRange = A;
					curRange.PortStart = (ushort)(A.PortEnd+1);
				} else {
					curRange.PortEnd = (ushort)(A.PortStart-1);
					newRange = A; 
					usedUp = true;
				}
			} else {
				if (A.Low < curRange.Low) {
					newRange = (FWPortRange)A.Clone();
					newRange.PortStart = A.PortStart;
					newRange.PortEnd = (ushort)(curRange.PortStart-1);
				} else {
					newRange = (FWPortRange)A.Clone();
					newRange.PortStart = (ushort)(curRange.PortEnd+1);
					newRange.PortEnd = A.PortEnd;
					usedUp = true;
				}
			}
		}

		/// <summary>
		/// A encloses B; returns the parts of A below and above B, each null when the bounds
		/// coincide, e.g. A 10-100 around B 40-60 gives 10-39 and 61-100.
		/// </summary>
		private void SplitContainedBy(FWPortRange A, FWPortRange B, out FWPortRange lowRange, out FWPortRange highRange) {
			lowRange = null;
			highRange = null;
			if (A.Low != B.Low) {
				lowRange = (FWPortRange)A.Clone();
				lowRange.PortStart = A.PortStart;
				lowRange.PortEnd = (ushort)(B.PortStart-1);
			}
			if (A.High != B.High) {
				highRange = (FWPortRange)A.Clone();
				highRange.PortStart = (ushort)(B.PortEnd+1);
				highRange.PortEnd = A.PortEnd;
			}
		}

		/// <summary>
		/// cur encloses A; returns the part of cur before A, or null if they start together, and
		/// trims cur to start after A, or marks it used up when they end together; e.g. cur 1-100
		/// with A 20-30 gives leading 1-19 and cur 31-100.
		/// </summary>
		private void SplitContains(FWPortRange cur, FWPortRange A, out FWPortRange leading, ref bool usedUp) {
			leading = null;
			if (A.PortStart != cur.PortStart) {
				leading = (FWPortRange)cur.Clone();
				leading.PortStart = cur.PortStart;
				leading.PortEnd = (ushort)(A.PortStart-1);
			}
			if (A.PortEnd != cur.PortEnd) {
				cur.PortStart = (ushort)(A.PortEnd+1);
			} else {
				usedUp = true;
			}
		}

		/// <summary>
		/// Works on a copy, rSelf, which is trimmed as each existing range is handled in ascending
		/// key order; the result holds the pieces that cover the touched stretch, each with its
		/// winning behavior, and an empty list returns this range alone.
		/// </summary>
		public override List<IURange> Resolve(SortedList<ulong, IURange> rangeAList) {
			List<IURange> resultList = new List<IURange>();
			if (rangeAList.Count == 0) {
				resultList.Add(this);
				return resultList;
			}
			bool rSelfUsedUp = false;
			FWPortRange rSelf = new FWPortRange(this);
			foreach (IURange iteratorA in rangeAList.Values) {
				// The branches below treat contains as rSelf enclosing rA and containedBy as rA
				// enclosing rSelf.
				OverLap overlap = iteratorA.CompareRange(rSelf);
				FWBehavior winBehavior;
				FWPortRange rA = (FWPortRange)iteratorA;
				Service.Assert(!rSelfUsedUp, SO.FIREWALL, "Range was used up early");
				switch (overlap) {
				// Identical bounds: the winning rule's range is kept and rSelf is finished.
				case OverLap.equal:
					Service.Assert(rangeAList.Count==1, SO.FIREWALL, "Equal case, should only have one");
					winBehavior = OrderedBehavior(rA.Port, rSelf.Port);
					if (winBehavior == rA.Behavior) {
						resultList.Add(rA);
					} else {
						resultList.Add(rSelf);
					}
					rSelfUsedUp = true;
					break;
				case OverLap.contains:
					// When rSelf's behavior loses, rA is kept and rSelf gives up the part before
					// rA and continues from rA's end; when rSelf wins, nothing is added and rSelf
					// goes on whole.
					winBehavior = OrderedBehavior(rA.Port, rSelf.Port);
					if (rSelf.Behavior != winBehavior) {
						FWPortRange newRange;
						SplitContains(rSelf, rA, out newRange, ref rSelfUsedUp);
						resultList.Add(rA);
						if (newRange != null) {
							resultList.Add(newRange);
						}
					}
					break;
				case OverLap.containedBy:
					// rSelf lies inside rA: if rA wins it covers everything, otherwise rA is split
					// around rSelf; either way rSelf is finished.
					winBehavior = OrderedBehavior(rA.Port, rSelf.Port);
					if (rA.Behavior == winBehavior) {
						resultList.Add(rA);
					} else {
						FWPortRange lowRange, highRange;
						SplitContainedBy(rA, rSelf, out lowRange, out highRange);
						if (lowRange != null)
						  resultList.Add(lowRange);
						resultList.Add(rSelf);
						if (highRange != null) {
							resultList.Add(highRange);
						}
					}
					rSelfUsedUp = true;
					break;
				case OverLap.overlap:
					if (rA.Behavior == rSelf.Behavior) {
						if (rA.Low < rSelf.Low) {
							rSelf.PortStart = rA.PortStart;
						}
						if (rA.High > rSelf.High) {
							rSelf.PortEnd = rA.PortEnd;
							resultList.Add(rSelf);
							rSelfUsedUp = true;
						}
					} else {
						// Different behaviors: the two ranges are split, and the loser's piece
						// outside the winner keeps its own behavior.
						FWPortRange newRange;
						SplitOverlap(rA, rSelf, ref rSelfUsedUp, out newRange);
						if (rSelfUsedUp) {
							resultList.Add(rSelf);
						}
						resultList.Add(newRange);
					}
					break;
				default:
					Service.Assert(false, SO.FIREWALL, "unhandled overlap type of {0}", overlap);
					break;
				}
			}
			// Whatever remains of rSelf after all existing ranges is added as its own piece.
			if (!rSelfUsedUp) {
				resultList.Add(rSelf);
			}
			return resultList;
		}
	}
	#endregion
}
