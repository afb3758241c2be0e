/*
 * The volumes present and the device path prefixes that map to them, as Service.VolumeCache holds
 * them. The engine assembly implements it (DALTALIX.Engine.VolumeCacheSA).
 */
using System.Collections.Generic;

namespace DALTALIX.Volumes
{
	public interface IVolumeCache
	{
		void Current(out VolumeList volumes);
		void UpdateList(DALTALIX.Event.IEventProducer producer, DALTALIXThread thread, bool force);
		void CurrentPathMapList(out List<PathMap> pathMaps);
		void PathMapAdd(PathMap pathMap);
		/// <summary>
		/// Notes that the map was used, so it is kept.
		/// </summary>
		void PathMapUsed(PathMap pathMap);
	}
}
