/*
 * Declares the contract of the component manager. Each kind of registered item gets a register
 * method, an unregister method, a count, and a method that appends the items to a list the caller
 * supplies. Features are driven through load, start, pause, continue and unload, plus a single
 * Upgrade call. ComponentFile.RegisterFiles and UnregisterFiles feed files in through RegisterFile
 * and UnregisterFile.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using DALTALIX.Event;
using DALTALIX.Log;

namespace DALTALIX
{
	/// <summary>
	/// The manager itself implements IComponentBase and ILogSource, so it can be passed wherever a
	/// component or a log source is expected, for example to Service.Assert.
	/// </summary>
	public abstract class ComponentManagerAbstract : IComponentBase, ILogSource
	{
		/// <summary>
		/// This is public static and not readonly, so any code can change the limit at run time.
		/// </summary>
		public static int MAX_UPGRADE_PHASES = 10;   // maximum times to call upgrade for each feature

		public abstract string ObjectName {get;}
		public abstract LogCat LCat {get;}
		public abstract LogCat LCat2 {get;}
		public abstract eSensitivity Sensitivity {get;}
		public abstract DALTALIXFeature Feature {get;}

		public abstract void Register(IComponentMin component);
		public abstract void Unregister(IComponentMin component);
		public abstract int ComponentCount();
        /// <summary>
        /// The list methods fill a list owned by the caller rather than returning a new one.
        /// </summary>
        public abstract void ComponentList(List<IComponentMin> list);

        public abstract void RegisterHostedComponent(IHostedComponent component);
        public abstract void UnregisterHostedComponent(IHostedComponent component);
        public abstract int HostedComponentCount();
        public abstract void HostedComponentList(List<IHostedComponent> list);
		
		public abstract void RegisterGroup(IComponentGroup group);
		public abstract void UnregisterGroup(IComponentGroup group);
		public abstract int ComponentGroupCount();
		public abstract void ComponentGroupList(List<IComponentGroup> list);

        public abstract void RegisterProvider(IPolicyProvider provider);
        public abstract void UnregisterProvider(IPolicyProvider provider);
        public abstract int ProviderCount();
        public abstract void ProviderList(List<IPolicyProvider> list);

		public abstract void RegisterArbitrator(IArbitrator arbitrator);
		public abstract void UnregisterArbitrator(IArbitrator arbitrator);
		public abstract int ArbitratorCount();
		public abstract void ArbitratorList(List<IArbitrator> list);

		public abstract void RegisterEnforcer(IEnforcer enforcer);
		public abstract void UnregisterEnforcer(IEnforcer enforcer);
		public abstract int EnforcerCount();
		public abstract void EnforcerList(List<IEnforcer> list);

		/// <summary>
		/// Upgrades are registered together with their component, and UpgradeList reports them as
		/// UpgradeItem pairs.
		/// </summary>
		public abstract void RegisterUpgrade(IComponentBase comp, IUpgrade upgrade);
		public abstract void UnregisterUpgrade(IComponentBase comp, IUpgrade upgrade);
		public abstract int UpgradeCount();
		public abstract void UpgradeList(List<UpgradeItem> list);

        public abstract void RegisterFile(ComponentFile file);
        public abstract void UnregisterFile(ComponentFile file);
        public abstract int FileCount();
        public abstract void FileList(List<ComponentFile> list);
		public abstract void FileInfo(XmlNode parentNode, int flags, int notFlags);

        public abstract void RegisterEventQ(IEventQueue que);
        public abstract void UnregisterEventQ(IEventQueue que);
        public abstract int EventQCount();
        public abstract void EventQList(List<IEventQueue> list);

        public abstract void RegisterDiagFile(string file);
        public abstract void UnregisterDiagFile(string file);
        public abstract int DiagFileCount();
        public abstract void DiagFileList(List<String> list);

		public abstract void RegisterDirectory(TrackDirectory dir);
		public abstract void UnregisterDirectory(TrackDirectory dir);
		public abstract int DirectoryCount();
		public abstract void DirectoryList(List<TrackDirectory> list);
		public abstract TrackDirectory FindDirectory(int directoryId);
		
		public abstract void RegisterPolicyTransform(RegisteredTransform transform);
		/// <summary>
		/// Transforms are unregistered by a string key rather than by the RegisteredTransform
		/// instance passed at registration.
		/// </summary>
		public abstract void UnregisterPolicyTransform(string type);
		public abstract int PolicyTransformCount();
		public abstract void PolicyTransformList(List<RegisteredTransform> list);

		public abstract void RegisterCSTransform(RegisteredTransform transform);
		public abstract void UnregisterCSTransform(string type);
		public abstract int CSTransformCount();
		public abstract void CSTransformList(List<RegisteredTransform> list);
		
		public abstract bool LoadFeature(DALTALIXFeature feature);
		/// <summary>
		/// Starting a feature also takes a phase string, and it returns a bool as LoadFeature does.
		/// </summary>
		public abstract bool StartFeature(String phase, DALTALIXFeature feature);
		public abstract void PauseFeature(DALTALIXFeature feature);
		public abstract void ContinueFeature(DALTALIXFeature feature);
		public abstract void UnloadFeature(DALTALIXFeature feature);
		public abstract bool Upgrade();
	}
}
