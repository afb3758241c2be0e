/*
 * The feature names as the settings and the command line write them, and the request that makes
 * the policy sources send every setting again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace DALTALIX
{
	public static partial class Helper
	{
		/// <summary>
		/// Every feature under its own name, All first and Count left out.
		/// </summary>
		public static readonly TagList[] FeatureList = MakeFeatureList();

		static TagList[] MakeFeatureList()
		{
			List<TagList> list = new List<TagList>();
			for (DALTALIXFeature f = DALTALIXFeature.All; f < DALTALIXFeature.Count; f++)
			{
				list.Add(new TagList((int)f, Array.Find(typeof(DALTALIXFeature).GetFields(BindingFlags.Public | BindingFlags.Static), i => (int)i.GetValue(null) == (int)f).Name));
			}
			return list.ToArray();
		}

		/// <summary>
		/// The stored settings can no longer be trusted (a store key failed its check): the list
		/// of policy versions the agent holds is emptied, so that the next policy update sends all
		/// of them again.
		/// </summary>
		public static void ForceResendAllSettings(Event.IEventProducer producer)
		{
			Service.Log.Write(Log.LogSeverity.Warning, Log.LogCat.Store, "Settings will be requested again in full, for {0}", producer == null ? string.Empty : producer.ObjectName);
			Service.Settings.PolicyAddTags(new List<TaggedVersion>());
		}
	}
}
