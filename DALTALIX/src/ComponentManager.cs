/*
 * The component manager behind Service.Component. It keeps the registers that
 * ComponentManagerAbstract declares (components, hosted components, groups, providers,
 * arbitrators, enforcers, upgrades, files, event queues, diagnostic files, directories and
 * transforms), each under its own lock, and drives features through their life: LoadFeature loads
 * the registered groups, StartFeature starts the components for one init phase at a time in
 * InitPhase order, Pause/Continue pause and resume running components, and UnloadFeature unloads
 * the components in the reverse order and then the groups. Upgrade runs every registered upgrade
 * step whose stored version is older, phase by phase.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;

using DALTALIX.Event;
using DALTALIX.Log;

namespace DALTALIX
{
    public class ComponentManager : ComponentManagerAbstract
    {
        /// <summary>
        /// The init phases in the order a feature passes through them.
        /// </summary>
        public static readonly string[] PhaseOrder =
        {
            InitPhase.INIT, InitPhase.BASE_STARTED, InitPhase.SETTINGS, InitPhase.SESSION, InitPhase.INSTALL_PRE_CHECK,
            InitPhase.DRIVER, InitPhase.DRIVER_COMPLETE, InitPhase.POLICY, InitPhase.FINAL, InitPhase.COMPLETE
        };

        /// <summary>
        /// One register: a list kept in registration order, guarded by its own lock.
        /// </summary>
        private class Registry<T>
        {
            private List<T> m_items = new List<T>();

            public void Add(T item)
            {
                lock (m_items)
                {
                    if (!m_items.Contains(item))
                        m_items.Add(item);
                }
            }

            public void Remove(T item)
            {
                lock (m_items)
                {
                    m_items.Remove(item);
                }
            }

            public void RemoveAll(Predicate<T> match)
            {
                lock (m_items)
                {
                    m_items.RemoveAll(match);
                }
            }

            public int Count
            {
                get
                {
                    lock (m_items)
                    {
                        return m_items.Count;
                    }
                }
            }

            public void CopyTo(List<T> list)
            {
                lock (m_items)
                {
                    list.AddRange(m_items);
                }
            }

            public List<T> Snapshot()
            {
                List<T> list = new List<T>();
                CopyTo(list);
                return list;
            }
        }

        private Registry<IComponentMin> m_components = new Registry<IComponentMin>();
        private Registry<IHostedComponent> m_hosted = new Registry<IHostedComponent>();
        private Registry<IComponentGroup> m_groups = new Registry<IComponentGroup>();
        private Registry<IPolicyProvider> m_providers = new Registry<IPolicyProvider>();
        private Registry<IArbitrator> m_arbitrators = new Registry<IArbitrator>();
        private Registry<IEnforcer> m_enforcers = new Registry<IEnforcer>();
        private Registry<UpgradeItem> m_upgrades = new Registry<UpgradeItem>();
        private Registry<ComponentFile> m_files = new Registry<ComponentFile>();
        private Registry<IEventQueue> m_eventQs = new Registry<IEventQueue>();
        private Registry<string> m_diagFiles = new Registry<string>();
        private Registry<TrackDirectory> m_directories = new Registry<TrackDirectory>();
        private Registry<RegisteredTransform> m_policyTransforms = new Registry<RegisteredTransform>();
        private Registry<RegisteredTransform> m_csTransforms = new Registry<RegisteredTransform>();
        /// <summary>
        /// Index in PhaseOrder of the last phase each feature was started in.
        /// </summary>
        private Dictionary<DALTALIXFeature, int> m_phases = new Dictionary<DALTALIXFeature, int>();

        private string m_name;
        private LogCat m_lcat;
        private DALTALIXFeature m_feature;

        public ComponentManager(string name, LogCat lcat, DALTALIXFeature feature = DALTALIXFeature.All)
        {
            m_name = name;
            m_lcat = lcat;
            m_feature = feature;
        }

        #region ILogSource, IComponentBase
        public override string ObjectName { get { return m_name; } }
        public override LogCat LCat { get { return m_lcat; } }
        public override LogCat LCat2 { get { return LogCat.EventProcessor; } }
        public override eSensitivity Sensitivity { get { return eSensitivity.Medium; } }
        public override DALTALIXFeature Feature { get { return m_feature; } }
        #endregion

        #region Registers
        public override void Register(IComponentMin component) { m_components.Add(component); }
        public override void Unregister(IComponentMin component) { m_components.Remove(component); }
        public override int ComponentCount() { return m_components.Count; }
        public override void ComponentList(List<IComponentMin> list) { m_components.CopyTo(list); }

        public override void RegisterHostedComponent(IHostedComponent component) { m_hosted.Add(component); }
        public override void UnregisterHostedComponent(IHostedComponent component) { m_hosted.Remove(component); }
        public override int HostedComponentCount() { return m_hosted.Count; }
        public override void HostedComponentList(List<IHostedComponent> list) { m_hosted.CopyTo(list); }

        public override void RegisterGroup(IComponentGroup group) { m_groups.Add(group); }
        public override void UnregisterGroup(IComponentGroup group) { m_groups.Remove(group); }
        public override int ComponentGroupCount() { return m_groups.Count; }
        public override void ComponentGroupList(List<IComponentGroup> list) { m_groups.CopyTo(list); }

        public override void RegisterProvider(IPolicyProvider provider) { m_providers.Add(provider); }
        public override void UnregisterProvider(IPolicyProvider provider) { m_providers.Remove(provider); }
        public override int ProviderCount() { return m_providers.Count; }
        public override void ProviderList(List<IPolicyProvider> list) { m_providers.CopyTo(list); }

        public override void RegisterArbitrator(IArbitrator arbitrator) { m_arbitrators.Add(arbitrator); }
        public override void UnregisterArbitrator(IArbitrator arbitrator) { m_arbitrators.Remove(arbitrator); }
        public override int ArbitratorCount() { return m_arbitrators.Count; }
        public override void ArbitratorList(List<IArbitrator> list) { m_arbitrators.CopyTo(list); }

        public override void RegisterEnforcer(IEnforcer enforcer) { m_enforcers.Add(enforcer); }
        public override void UnregisterEnforcer(IEnforcer enforcer) { m_enforcers.Remove(enforcer); }
        public override int EnforcerCount() { return m_enforcers.Count; }
        public override void EnforcerList(List<IEnforcer> list) { m_enforcers.CopyTo(list); }

        public override void RegisterUpgrade(IComponentBase comp, IUpgrade upgrade)
        {
            m_upgrades.Add(new UpgradeItem() { component = comp, upgrade = upgrade });
        }
        public override void UnregisterUpgrade(IComponentBase comp, IUpgrade upgrade)
        {
            m_upgrades.RemoveAll(item => item.component == comp && item.upgrade == upgrade);
        }
        public override int UpgradeCount() { return m_upgrades.Count; }
        public override void UpgradeList(List<UpgradeItem> list) { m_upgrades.CopyTo(list); }

        public override void RegisterFile(ComponentFile file) { m_files.Add(file); }
        public override void UnregisterFile(ComponentFile file) { m_files.Remove(file); }
        public override int FileCount() { return m_files.Count; }
        public override void FileList(List<ComponentFile> list) { m_files.CopyTo(list); }

        /// <summary>
        /// Adds a File element for each registered file that has one of flags (or any file when
        /// flags is 0) and none of notFlags, with its path in its tracked directory and, when the
        /// file is there, its version.
        /// </summary>
        public override void FileInfo(XmlNode parentNode, int flags, int notFlags)
        {
            foreach (ComponentFile file in m_files.Snapshot())
            {
                if (flags != 0 && (file.Flags & flags) == 0)
                    continue;
                if ((file.Flags & notFlags) != 0)
                    continue;

                XmlNode fileNode = XmlHelper.AddElement("File", null, parentNode);
                XmlHelper.AddAttribute("Name", file.Name, fileNode);
                XmlHelper.AddAttributeAsInt("Directory", file.Directory, fileNode);
                XmlHelper.AddAttributeAsInt("Flags", file.Flags, fileNode);
                TrackDirectory dir = FindDirectory(file.Directory);
                if (dir != null)
                {
                    string path = dir.FullFilePath(file.Name);
                    XmlHelper.AddAttribute("Path", path, fileNode);
                    if (File.Exists(path))
                    {
                        XmlHelper.AddAttribute("Version", FileVersionInfo.GetVersionInfo(path).FileVersion, fileNode);
                    }
                }
            }
        }

        public override void RegisterEventQ(IEventQueue que) { m_eventQs.Add(que); }
        public override void UnregisterEventQ(IEventQueue que) { m_eventQs.Remove(que); }
        public override int EventQCount() { return m_eventQs.Count; }
        public override void EventQList(List<IEventQueue> list) { m_eventQs.CopyTo(list); }

        public override void RegisterDiagFile(string file) { m_diagFiles.Add(file); }
        public override void UnregisterDiagFile(string file) { m_diagFiles.Remove(file); }
        public override int DiagFileCount() { return m_diagFiles.Count; }
        public override void DiagFileList(List<String> list) { m_diagFiles.CopyTo(list); }

        public override void RegisterDirectory(TrackDirectory dir) { m_directories.Add(dir); }
        public override void UnregisterDirectory(TrackDirectory dir) { m_directories.Remove(dir); }
        public override int DirectoryCount() { return m_directories.Count; }
        public override void DirectoryList(List<TrackDirectory> list) { m_directories.CopyTo(list); }
        public override TrackDirectory FindDirectory(int directoryId)
        {
            return m_directories.Snapshot().Find(dir => dir.id == directoryId);
        }

        public override void RegisterPolicyTransform(RegisteredTransform transform) { m_policyTransforms.Add(transform); }
        public override void UnregisterPolicyTransform(string type)
        {
            m_policyTransforms.RemoveAll(t => string.Compare(t.Transform, type, true) == 0);
        }
        public override int PolicyTransformCount() { return m_policyTransforms.Count; }
        public override void PolicyTransformList(List<RegisteredTransform> list) { m_policyTransforms.CopyTo(list); }

        public override void RegisterCSTransform(RegisteredTransform transform) { m_csTransforms.Add(transform); }
        public override void UnregisterCSTransform(string type)
        {
            m_csTransforms.RemoveAll(t => string.Compare(t.Transform, type, true) == 0);
        }
        public override int CSTransformCount() { return m_csTransforms.Count; }
        public override void CSTransformList(List<RegisteredTransform> list) { m_csTransforms.CopyTo(list); }
        #endregion

        #region Feature life
        private static bool ForFeature(IComponentBase comp, DALTALIXFeature feature)
        {
            return feature == DALTALIXFeature.All || comp.Feature == feature;
        }

        /// <summary>
        /// The components of a feature in start order: plain and hosted components, then the
        /// providers that feed policy, the arbitrators and last the enforcers.
        /// </summary>
        private List<IComponentMin> Components(DALTALIXFeature feature)
        {
            List<IComponentMin> list = new List<IComponentMin>();
            foreach (IComponentMin comp in m_components.Snapshot())
                list.Add(comp);
            foreach (IComponentMin comp in m_hosted.Snapshot())
                list.Add(comp);
            foreach (IComponentMin comp in m_providers.Snapshot())
                list.Add(comp);
            foreach (IComponentMin comp in m_arbitrators.Snapshot())
                list.Add(comp);
            foreach (IComponentMin comp in m_enforcers.Snapshot())
                list.Add(comp);
            List<IComponentMin> result = new List<IComponentMin>();
            foreach (IComponentMin comp in list)
            {
                if (ForFeature(comp, feature) && !result.Contains(comp))
                    result.Add(comp);
            }
            return result;
        }

        /// <summary>
        /// Loads every registered group of the feature that its LoadBase has authenticated and
        /// registered; false when one of them fails.
        /// </summary>
        public override bool LoadFeature(DALTALIXFeature feature)
        {
            bool success = true;
            foreach (IComponentGroup group in m_groups.Snapshot())
            {
                if (!ForFeature(group, feature) || group.State != ComponentState.Loaded)
                    continue;
                try
                {
                    if (!group.LoadGroup())
                    {
                        Service.Log.Write(LogSeverity.Error, this, "LoadFeature {0}: group {1} failed to load", feature, group.ObjectName);
                        success = false;
                    }
                }
                catch (Exception ex)
                {
                    Service.Log.Write(LogSeverity.Error, this, ex, "LoadFeature {0}: group {1} threw", feature, group.ObjectName);
                    success = false;
                }
            }
            return success;
        }

        /// <summary>
        /// Starts the feature's components for one phase. Phases go forward in PhaseOrder: an
        /// unknown phase, or one before the phase the feature already reached, is refused.
        /// </summary>
        public override bool StartFeature(String phase, DALTALIXFeature feature)
        {
            int index = Array.IndexOf(PhaseOrder, phase);
            if (index < 0)
            {
                Service.Log.Write(LogSeverity.Error, this, "StartFeature {0}: unknown phase {1}", feature, phase);
                return false;
            }
            lock (m_phases)
            {
                int reached;
                if (m_phases.TryGetValue(feature, out reached) && index < reached)
                {
                    Service.Log.Write(LogSeverity.Error, this, "StartFeature {0}: phase {1} comes before {2}", feature, phase, PhaseOrder[reached]);
                    return false;
                }
                m_phases[feature] = index;
            }

            bool success = true;
            foreach (IComponentMin comp in Components(feature))
            {
                try
                {
                    comp.Start(phase);
                }
                catch (Exception ex)
                {
                    Service.Log.Write(LogSeverity.Error, this, ex, "StartFeature {0}/{1}: {2} threw", feature, phase, comp.ObjectName);
                    success = false;
                }
            }
            return success;
        }

        public override void PauseFeature(DALTALIXFeature feature)
        {
            foreach (IComponentMin comp in Components(feature))
            {
                if (comp.State == ComponentState.Running)
                    Call(comp, "Pause", comp.Pause);
            }
        }

        public override void ContinueFeature(DALTALIXFeature feature)
        {
            foreach (IComponentMin comp in Components(feature))
            {
                if (comp.State == ComponentState.Paused)
                    Call(comp, "Continue", comp.Continue);
            }
        }

        /// <summary>
        /// Unloads the components in the reverse of their start order, then the groups.
        /// </summary>
        public override void UnloadFeature(DALTALIXFeature feature)
        {
            List<IComponentMin> comps = Components(feature);
            comps.Reverse();
            foreach (IComponentMin comp in comps)
            {
                if (comp.State != ComponentState.Unload)
                    Call(comp, "Unload", comp.Unload);
            }
            List<IComponentGroup> groups = m_groups.Snapshot();
            groups.Reverse();
            foreach (IComponentGroup group in groups)
            {
                if (!ForFeature(group, feature))
                    continue;
                Call(group, "UnloadGroup", group.UnloadGroup);
                Call(group, "UnloadBase", group.UnloadBase);
            }
            lock (m_phases)
            {
                m_phases.Remove(feature);
            }
        }

        private void Call(IComponentBase comp, string what, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Service.Log.Write(LogSeverity.Error, this, ex, "{0}: {1} threw", what, comp.ObjectName);
            }
        }

        /// <summary>
        /// Runs the registered upgrade steps phase by phase (0 to MAX_UPGRADE_PHASES - 1). A step
        /// runs when the version stored for its component and tag is older than its own; after it
        /// succeeds its version is stored, so it does not run again. False when a step failed.
        /// </summary>
        public override bool Upgrade()
        {
            bool success = true;
            List<UpgradeItem> items = m_upgrades.Snapshot();
            for (int phase = 0; phase < MAX_UPGRADE_PHASES; phase++)
            {
                foreach (UpgradeItem item in items)
                {
                    if (item.upgrade.UpgradPhase != phase)
                        continue;
                    string owner = item.component.ObjectName;
                    long current = Service.TaggedData.TaggedVersion(owner, item.upgrade.UpgradeTag);
                    if (current >= item.upgrade.UpgradeVersion)
                        continue;
                    bool done;
                    try
                    {
                        done = item.upgrade.Upgrade(item.component, current);
                    }
                    catch (Exception ex)
                    {
                        Service.Log.Write(LogSeverity.Error, this, ex, "Upgrade {0}/{1} threw", owner, item.upgrade.UpgradeTag);
                        done = false;
                    }
                    if (done)
                        Service.TaggedData.SetLocalVersion(ObjectName, TaggedDataSource.Service, owner, item.upgrade.UpgradeTag, item.upgrade.UpgradeVersion);
                    else
                        success = false;
                }
            }
            return success;
        }
        #endregion
    }
}
