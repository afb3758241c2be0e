/*
 * Holds the application control list for one location and merges it across a hierarchy of
 * policies. The instance LoadLocationFromPolicy110 reads one policy's XML into a location and its
 * PolicyInfo. The static overload folds a list of policies together pairwise through Inherit,
 * which merges both the base location data and the control lists. Locations are written under
 * LocationList and read back by LoadLocations. FinalizeInheritance hands the merged control list
 * to AppControl.FinalizeInheritance.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using DALTALIX.Event;
using DALTALIX.Log;

namespace DALTALIX
{
	//------------------------------------------------------------------------
	// AppCtlLocation
	//------------------------------------------------------------------------
	public class AppCtlLocation: LocationBase, ICloneable
	{
		#region Constructors
		/// <summary>
		/// Every constructor calls this, so ControlList is never null right after construction.
		/// </summary>
		private void Init()
		{
			ControlList = new List<AppControl>();
		}
		
		public AppCtlLocation(string id): base(id)
		{
			Init();
		}

		public AppCtlLocation(): base()
		{
			Init();
		}

		/// <summary>
		/// Copies only the base location data; the control list starts empty.
		/// </summary>
		public AppCtlLocation(LocationBase source): base(source)
		{
			Init();
		}

		/// <summary>
		/// Deep copy: each AppControl is cloned, so editing the copy's controls leaves the source's
		/// controls intact.
		/// </summary>
		public AppCtlLocation(AppCtlLocation source): base(source)
		{
			Init();
			foreach (var ctl in source.ControlList)
				ControlList.Add((AppControl)ctl.Clone());
		}

		public object Clone()
		{
			return new AppCtlLocation(this);
		}

		#endregion

		#region Members

		public List<AppControl> ControlList { get; set; }
		#endregion

		#region Serialize

		/// <summary>
		/// Keeps the given list by reference rather than copying it, and records the policy's merge
		/// list on this location.
		/// </summary>
		public void Set(PolicyInfo pi, List<AppControl> list)
		{
			ControlList = list;

			AddMergeList(pi.GetMergeList);
		}

		/// <summary>
		/// Merges the incoming list into the current one through AppControl.Inherit instead of
		/// replacing it.
		/// </summary>
		public void Inherit(ILogSource iLog, PolicyInfo pi, List<AppControl> list)
		{
			ControlList = AppControl.Inherit(iLog, ControlList, list);

			AddMergeList(pi.GetMergeList);
		}

		public void FinalizeInheritance()
		{
			AppControl.FinalizeInheritance(ControlList);
		}

		public XmlNode AddXml(XmlNode parentNode, PolicyInfo pi)
		{
			XmlNode node = base.AddXml(parentNode);
			AppControl.AddXml(ControlList, node, pi);
			return node;
		}

		/// <summary>
		/// Without a PolicyInfo, the controls are written with pi set to null.
		/// </summary>
		public override XmlNode AddXml(XmlNode parentNode)
		{
			return AddXml(parentNode, null);
		}

		/// <summary>
		/// The reader must sit on the Location element. Base class elements are offered to
		/// ReadXmlSubNode first. A ControlList element replaces the current controls only when its
		/// subtree yields a node. Any other element is skipped as a whole.
		/// </summary>
		public void ReadXml(XmlReader reader)
		{
			// read base class attributes
			ReadAttributes(reader);

			while (reader.Read())
			{
				if (reader.NodeType != XmlNodeType.Element)
					continue;

				if (ReadXmlSubNode(reader))
				{
					continue;
				}

				if (reader.Name == "ControlList")
				{
					using (var data = reader.ReadSubtree())
					{
						if (data.Read())
						{
							List<AppControl> ctls = new List<AppControl>();
							AppControl.ReadXml(data, ctls);
							ControlList = ctls;
						}
					}
				}
				else
				{
					// unknown element, read and discard
					using (var data = reader.ReadSubtree())
					{
						data.Read();
					}
				}
			}
		}

		public override void ReadXml(string xml)
		{
			bool found;
			using (var reader = XmlHelper.FindElement(xml, "Location", out found))
			{
				if (found)
					ReadXml(reader);
			}
		}

		static public XmlNode AddXml(List<AppCtlLocation> list, XmlNode parent, PolicyInfo pi)
		{
			if (list.Count == 0)
				return null;

			XmlNode node = XmlHelper.AddElement("LocationList", null, parent, null);

			foreach (var loc in list)
			{
				loc.AddXml(node, pi);
			}

			return node;
		}

		/// <summary>
		/// Always returns a new list. A location whose Id is still null after reading is dropped.
		/// An empty result is logged as a warning together with the full policy text.
		/// </summary>
		static public void LoadLocations(string policy, out List<AppCtlLocation> list)
		{
			list = new List<AppCtlLocation>();

			bool found;
			using (var r = XmlHelper.FindElement(policy, "LocationList", out found))
			{
				if (found && r.ReadToDescendant("Location"))
				{
					do
					{
						AppCtlLocation loc = new AppCtlLocation();
						using (var location = r.ReadSubtree())
						{
							location.Read();
							loc.ReadXml(location);
							if (loc.Id != null)
								list.Add(loc);
						}
					}
					while (r.ReadToNextSibling("Location"));
				}
			}

			if (list.Count == 0)
				Service.Log.Write(LogSeverity.Warning1, LogCat.Policy, "LoadInternal, no locations found: {0}", policy);
		}

		/// <summary>
		/// EnsureOrder hands back the pair as a and b, and both the base-data merge and the control
		/// merge follow that order rather than the argument order. The result is written into
		/// merge.
		/// </summary>
		static private void Inherit(ILogSource iLog, AppCtlLocation locA, AppCtlLocation locB, AppCtlLocation merge)
		{
			IOrdering a, b;
			locA.EnsureOrder(locB, out a, out b);
			AppCtlLocation ctlLocA = (AppCtlLocation)a;
			AppCtlLocation ctlLocB = (AppCtlLocation)b;

			LocationBase.Inherit(iLog, ctlLocA, ctlLocB, merge);
			merge.ControlList = AppControl.Inherit(iLog, ctlLocA.ControlList, ctlLocB.ControlList);
		}

		/// <summary>
		/// Always fills pi. The location fields and controls are set only when assign.Id names an
		/// enabled location in this policy; otherwise this object keeps its empty defaults.
		/// Controls are loaded with conflict resolution any and rule type zone.
		/// </summary>
		public void LoadLocationFromPolicy110(ILogSource iLog, PolicyName pn, string xml, LocationAssignment assign, out PolicyInfo pi)
		{
			// read policy info
			pi = new PolicyInfo();
			pi.LoadFromPolicy110(iLog, xml, pn);
			pi.AddToMergeList(pn);

			List<AppControl> list = new List<AppControl>();

			// read message box list
			AppControl.LoadFrom110Xml(xml, pn, list, RuleConflictResolution.any, RuleType.zone);

			// read locations list, find this location
			List<LocationBase> locations = new List<LocationBase>();
			LocationBase.LoadFrom110Xml(iLog, pn, xml, locations);
			LocationBase loc = LocationBase.Find(locations, assign.Id);

			if (loc != null && loc.Enabled == true)
			{
				Name = loc.Name;
				Id = loc.Id;
				MsgId = loc.MsgId;
				SetOrder(loc, pn);
				Set(pi, list);
			}
		}

		/// <summary>
		/// Starts from the assignment's id, name and merge list. For each policy event it loads
		/// that policy's location and merges it with the running result into fresh objects, which
		/// become the left side of the next step. Once the accumulated PolicyInfo reports
		/// InheritFromHierarchy false, every later entry is only logged and skipped.
		/// </summary>
		static public void LoadLocationFromPolicy110(ILogSource iLog, List<PolicyEvent> pEList, LocationAssignment loc, out PolicyInfo pi, out AppCtlLocation appLoc)
		{
			appLoc = new AppCtlLocation();

			pi = new PolicyInfo();

			appLoc.Id = loc.Id;
			appLoc.Name = loc.Name;
			appLoc.AddMergeList(loc.GetMergeList);

			foreach (var ii in pEList)
			{
				Service.Log.Write(LogSeverity.Warning1, iLog, "Loading Policy:{0}/{1}-{2}, Order: {3}, Session: {4}", ii.PN.Name, ii.PN.Id, ii.PN.Version, ii.PN.Order, ii.PN.SessionTag);

				if (pi.InheritFromHierarchy == false)
				{
					Service.Log.Write(LogSeverity.Warning1, iLog, "Inheritance blocked for Policy:{0}/{1}-{2}, Order: {3}, Session: {4}", ii.PN.Name, ii.PN.Id, ii.PN.Version, ii.PN.Order, ii.PN.SessionTag);
					continue;
				}

				AppCtlLocation aAppLoc = new AppCtlLocation();
				PolicyInfo aPi;
				PolicyName pn = new PolicyName(ii);
				aAppLoc.LoadLocationFromPolicy110(iLog, pn, ii.xml, loc, out aPi);

				AppCtlLocation mergedAppLoc = new AppCtlLocation();
				PolicyInfo mergedPi = new PolicyInfo();

				AppCtlLocation.Inherit(iLog, appLoc, aAppLoc, mergedAppLoc);
				PolicyInfo.Inherit(iLog, pi, aPi, mergedPi);

				appLoc = mergedAppLoc;
				pi = mergedPi;
			}
		}

		/// <summary>
		/// Scans the list in order and returns the first location whose id matches by
		/// Helper.IdEqual, or null if none does.
		/// </summary>
		public static AppCtlLocation Find(List<AppCtlLocation> list, string id)
		{
			foreach (var item in list)
			{
				if (Helper.IdEqual(item.Id, id))
					return item;
			}

			return null;
		}

		#endregion
	}
}
