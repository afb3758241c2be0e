/*
 * Expands a protection feature, or a list of them, into every feature it needs by walking a fixed
 * table of direct dependencies breadth first. Both public ExpandFeatureList overloads seed a queue
 * and hand it to ProcessQ. ProcessQ looks each dequeued feature up in the static Map through
 * FindFeature and queues that feature's direct dependencies. The result holds each feature once,
 * in the order it was first reached, starting with the inputs.
 */
using System;
using System.Collections.Generic;

namespace DALTALIX
{
    public class FeatureDependency
    {
        /// <summary>
        /// Each entry pairs a base feature with its direct dependencies only; indirect ones come
        /// from the walk, so Script reaches USBMonitor through USB. FindFeature stops at the first
        /// entry for a feature, so a second entry for the same base would never be read.
        /// </summary>
        private static List<FeatureDependency> Map = new List<FeatureDependency>()
        {
            new FeatureDependency(DALTALIXFeature.AppControl,new DALTALIXFeature[] { DALTALIXFeature.ProcessMonitor,DALTALIXFeature.UserProcess } ),
            new FeatureDependency(DALTALIXFeature.Hardware,new DALTALIXFeature[] { DALTALIXFeature.Adapter,DALTALIXFeature.Firewall,DALTALIXFeature.WiFi,DALTALIXFeature.DeviceMonitor  } ),
            new FeatureDependency(DALTALIXFeature.Firewall,new DALTALIXFeature[] { DALTALIXFeature.Firewall,DALTALIXFeature.Adapter  } ),
            new FeatureDependency(DALTALIXFeature.SES,new DALTALIXFeature[] { DALTALIXFeature.Volume,DALTALIXFeature.USB,DALTALIXFeature.UserProcess   } ),
            new FeatureDependency(DALTALIXFeature.Volume,new DALTALIXFeature[] { DALTALIXFeature.USB,DALTALIXFeature.VolumeMonitor } ),
            new FeatureDependency(DALTALIXFeature.USB,new DALTALIXFeature[] { DALTALIXFeature.USBMonitor,DALTALIXFeature.VolumeMonitor } ),
            new FeatureDependency(DALTALIXFeature.VPN,new DALTALIXFeature[] { DALTALIXFeature.Adapter } ),
            new FeatureDependency(DALTALIXFeature.WiFi,new DALTALIXFeature[] { DALTALIXFeature.Firewall,DALTALIXFeature.WiFiMonitor } ),
            new FeatureDependency(DALTALIXFeature.Script,new DALTALIXFeature[] {
                DALTALIXFeature.AppControl,
                DALTALIXFeature.Firewall,
                DALTALIXFeature.Hardware,
                DALTALIXFeature.USB,
                DALTALIXFeature.Volume,
                DALTALIXFeature.VPN,
                DALTALIXFeature.WiFi,
                DALTALIXFeature.UserProcess
            }),
            new FeatureDependency(DALTALIXFeature.FDE,new DALTALIXFeature[] { DALTALIXFeature.VolumeMonitor, DALTALIXFeature.UserProcess, DALTALIXFeature.DeviceMonitor }),
            new FeatureDependency(DALTALIXFeature.MSEncryption,new DALTALIXFeature[] { DALTALIXFeature.VolumeMonitor, DALTALIXFeature.UserProcess, DALTALIXFeature.DeviceMonitor, DALTALIXFeature.AppControl })
        };

        public FeatureDependency(DALTALIXFeature feature, params DALTALIXFeature[] list)
        {
            this.baseFeature = feature;
            this.featureList = list;
        }

        private DALTALIXFeature baseFeature { get; set; }
        private DALTALIXFeature[] featureList { get; set; }

        /// <summary>
        /// Returns null, not an empty array, for a feature with no entry, such as the monitors,
        /// which end the walk.
        /// </summary>
        private static DALTALIXFeature[] FindFeature(DALTALIXFeature feature)
        {
            foreach (var itr in Map)
            {
                if (itr.baseFeature == feature)
                {
                    return itr.featureList;
                }
            }
            return null;
        }

        /// <summary>
        /// Breadth-first walk that drains the caller's queue. Example: AppControl yields
        /// AppControl, ProcessMonitor, UserProcess. Firewall yields Firewall, Adapter; the Firewall
        /// entry in its own list is skipped because Firewall is already visited.
        /// </summary>
        private static List<DALTALIXFeature> ProcessQ(Queue<DALTALIXFeature> baseQ)
        {
            var finalList = new List<DALTALIXFeature>();
            var visitedList = new List<DALTALIXFeature>();
            while (baseQ.Count > 0)
            {
                var nextFeature = baseQ.Dequeue();
                // A feature can be queued twice before it is first dequeued: SES queues USB
                // directly and again through Volume. This check, not the one at enqueue time,
                // keeps the output free of duplicates.
                if (!visitedList.Contains(nextFeature))
                {
                    visitedList.Add(nextFeature);
                    finalList.Add(nextFeature);
                    var features = FindFeature(nextFeature);
                    if (features != null)
                    {
                        foreach (var itr in features)
                        {
                            if (!visitedList.Contains(itr))
                            {
                                baseQ.Enqueue(itr);
                            }
                        }
                    }
                }
            }
            return finalList;
        }

        public static List<DALTALIXFeature> ExpandFeatureList(DALTALIXFeature feature)
        {
            var baseQ = new Queue<DALTALIXFeature>();
            baseQ.Enqueue(feature);
            return ProcessQ(baseQ);
        }

        /// <summary>
        /// Duplicates in baseList are collapsed, and an empty list gives an empty result.
        /// </summary>
        public static List<DALTALIXFeature> ExpandFeatureList(List<DALTALIXFeature> baseList)
        {
            var baseQ = new Queue<DALTALIXFeature>(baseList);
            return ProcessQ(baseQ);
        }
    }
}
