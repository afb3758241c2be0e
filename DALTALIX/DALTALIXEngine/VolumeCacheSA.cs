/*
 * The volume cache of a process (Service.VolumeCache): the volumes present, read again by
 * UpdateList through VolumeList, and the device path prefixes found to map to them.
 * LocalCommandHandler creates it by name from this assembly; the engine uses it too.
 */
using System.Collections.Generic;
using DALTALIX.Event;
using DALTALIX.Volumes;

namespace DALTALIX.Engine
{
    public class VolumeCacheSA : IVolumeCache
    {
        #region member variables
        private object m_monitor = new object();
        private VolumeList m_volumes = new VolumeList();
        private List<PathMap> m_pathMaps = new List<PathMap>();
        #endregion

        #region IVolumeCache Members

        public void Current(out VolumeList volumes)
        {
            lock (m_monitor)
            {
                volumes = m_volumes;
            }
        }

        /// <summary>
        /// Enumerates the volumes, their mount points and their device interfaces into a new list.
        /// </summary>
        public void UpdateList(IEventProducer producer, DALTALIXThread thread, bool force)
        {
            VolumeList volumes = new VolumeList();
            volumes.EnumVolumes(true);
            if (thread != null && thread.Stop)
            {
                return;
            }
            volumes.EnumVolumeInterfaces();

            lock (m_monitor)
            {
                m_volumes = volumes;
            }
        }

        public void CurrentPathMapList(out List<PathMap> pathMaps)
        {
            lock (m_monitor)
            {
                pathMaps = new List<PathMap>(m_pathMaps);
            }
        }

        public void PathMapAdd(PathMap pathMap)
        {
            lock (m_monitor)
            {
                if (m_pathMaps.Contains(pathMap) == false)
                {
                    m_pathMaps.Add(pathMap);
                }
            }
        }

        public void PathMapUsed(PathMap pathMap)
        {
            lock (m_monitor)
            {
                pathMap.MatchCount++;
            }
        }

        #endregion
    }
}
