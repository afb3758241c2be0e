/*
 * The engine the service host runs (IZESEngine). Load starts the library in the order its classes
 * read each other: the Service slots, Directories, the log, the CommonModule and ResourceAuth
 * handshakes, Secure, the store tags, ConfigStore and the settings documents, the event and
 * component managers, the connections, the command table with the in-service command handler, and
 * the IPC server channel that the admin command line and the user process reach (its GUID is
 * written to the registry values "management" and "portal").
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.ServiceProcess;
using System.Threading;
using DALTALIX.Auth;
using DALTALIX.Engine.Management;
using DALTALIX.Event;
using DALTALIX.Log;
using DALTALIX.Management;
using DALTALIX.Store;

namespace DALTALIX.Engine
{
    public class ZESEngine : IZESEngine, IEventProducer
    {
        private const string EveryoneSid = "S-1-1-0";
        private const string PortalRegKey = "portal";

        #region member variables
        private LocalCommandHandler m_handler;
        private IpcServerChannel m_channel;
        private EventMgr m_event;
        private EventMgr m_report;
        private bool m_stopped;
        #endregion

        #region IComponentBase Members
        public string ObjectName
        {
            get { return "Engine"; }
        }

        public LogCat LCat
        {
            get { return LogCat.Startup; }
        }

        public LogCat LCat2
        {
            get { return LogCat.None; }
        }

        public DALTALIXFeature Feature
        {
            get { return DALTALIXFeature.CommonElement; }
        }

        public eSensitivity Sensitivity
        {
            get { return eSensitivity.ES_Low; }
        }
        #endregion

        #region Authentication
        /// <summary>
        /// The hash ResourceAuth checks its tokens with.
        /// </summary>
        private void ResourceMunge(Guid[] tokens, out UInt32 rdwHash)
        {
            UInt32 hash = 0;

            for (int i = 0; i < tokens.Length; i++)
            {
                RawGUID val = (RawGUID)AuthBase.RawDataToObject(tokens[i].ToByteArray(), typeof(RawGUID));

                hash += val.Data1;
                hash -= val.Data2;
                hash |= val.Data3;
                hash += val.Data4[0];
                hash -= val.Data4[1];
                hash += 1;
            }
            rdwHash = hash;
        }
        #endregion

        #region IZESEngine Members

        public bool Override
        {
            get { return false; }
        }

        /// <summary>
        /// p is the host's answer to the CommonModule handshake.
        /// </summary>
        public bool Load(IWindowsService service, Authenticate p)
        {
            Service.ProcessType = ProcessTypeID.Service;
            Service.Engine = this;
            Service.WindowsService = service;
            Service.Stop = false;

            Directories.Instance.Load();
            Service.Directories = Directories.Instance;

            string auditGroup = SID.GetName(ConfigStore.Instance.Item("Debug", "LogAuthGroupSID", EveryoneSid));
            LogMgr.Instance.Load("Service", LogMgr.INCLUDE_EVENT_LOG | LogMgr.INCLUDE_FILE_LOG, auditGroup);
            Service.Log = LogMgr.Instance;
            Service.Log.Write(LogSeverity.Always, this, "Engine loading: {0} {1}", service.ServiceName, service.Version);

            Service.Log.Write(LogSeverity.Information, LogCat.Startup, "Loading Common Library");
            if (CommonModule.Instance.Load(p) == false)
            {
                Service.Log.Write(LogSeverity.Alert, LogCat.Startup, "Loading Common Library failed authentication");
                return false;
            }

            if (ResourceAuth.Instance.Load(ResourceMunge) == false)
            {
                Service.Log.Write(LogSeverity.Alert, LogCat.Startup, "Loading Resource Library failed authentication");
                return false;
            }

            string reason;
            int hr = IOWrapper.Secure.Init(out reason);
            if (hr != 0)
            {
                Service.Log.Write(LogSeverity.Alert, LogCat.Startup, "Load of Secure lib failed: 0x{0:x} : {1}", hr, reason);
                return false;
            }

            XmlHelper.DefaultNS = "http://www.novell.com/XSD/DALTALIX";
            XmlHelper.DefaultNSPrefix = "esm";

            ServiceStore.AccessTag1 = 1808;
            ServiceStore.AccessTag2 = 1809;
            ZIDStore.AccessTag1 = 1808;
            ZIDStore.AccessTag2 = 1809;
            CommonStore.AccessTag1 = 1808;
            CommonStore.AccessTag2 = 1809;

            using (ServiceStore encStore = new ServiceStore("Engine Load", true, false))
            {
                ConfigStore.Instance.Read(encStore, "Engine", this, true, (int)PerfPriority.High);
            }

            m_event = new EventMgr("Event Manager");
            m_report = new EventMgr("Report Manager");
            Service.Event = m_event;
            Service.Report = m_report;
            Service.Component = new ComponentManager("Component Manager", LogCat.Component);
            Service.AddressCache = AddressCache.Instance;

            hr = Service.Settings.Read(this);
            if (hr != (int)Error.Success)
            {
                Service.Log.Write(LogSeverity.Information, this, "Error Reading settings data doc. hr = 0x{0:x}", hr);
            }
            using (ServiceStore iStore = new ServiceStore("Engine Load: Tagged Data Store", true, false))
            {
                TaggedDataStore.Instance.Read(iStore, "Engine", this);
            }
            FDESettings.Instance.Read(this);

            Service.USBCache = new USB.USBCacheSA();
            Service.VolumeCache = new VolumeCacheSA();

            Service.Connections = new Connections();
            Commands.Instance.Load(true);
            Service.Management = Commands.Instance;
            m_handler = new LocalCommandHandler(ProcessTypeID.Remote);
            if (m_handler.Load() == false)
            {
                return false;
            }

            return StartChannel();
        }

        /// <summary>
        /// One server channel carries the management and the portal objects; its GUID goes to
        /// both registry values the clients read.
        /// </summary>
        private bool StartChannel()
        {
            Guid channelGuid = Guid.NewGuid();
            IDictionary props = new Hashtable();
            props["name"] = "DALTALIX IPC";
            props["portName"] = channelGuid.ToString("N");
            props["authorizedGroup"] = SID.GetName(EveryoneSid);

            try
            {
                m_channel = new IpcServerChannel(props, new BinaryServerFormatterSinkProvider());
                ChannelServices.RegisterChannel(m_channel, false);

                RemotingServices.Marshal(new CmdLine(), CmdLine.UriName);
                RemotingServices.Marshal(new AuthService(ConnectionType.management), AuthService.ManagementUriName);
                RemotingServices.Marshal(new AuthService(ConnectionType.portal), AuthService.PortalUriName);
                RemotingServices.Marshal(new PortalMessage(), PortalMessage.UriName);
            }
            catch (Exception ex)
            {
                Service.Log.Write(LogSeverity.Error, this, ex, "IPC server channel failed");
                return false;
            }

            RegHelper.SetRegistryString(Directories.Instance.RegKeyPath, DALTALIX.Management.Const.ChannelRegKey, channelGuid.ToString());
            RegHelper.SetRegistryString(Directories.Instance.RegKeyPath, PortalRegKey, channelGuid.ToString());
            Service.Log.Write(LogSeverity.Information, this, "IPC channel {0}", channelGuid);
            return true;
        }

        public void LoadConfiguration()
        {
            Service.Component.LoadFeature(DALTALIXFeature.All);
        }

        public bool Start()
        {
            foreach (string phase in ComponentManager.PhaseOrder)
            {
                Service.Component.StartFeature(phase, DALTALIXFeature.All);
            }
            UpdateLists(true);

            Service.Started = true;
            Service.NeedPreStop = true;
            Service.Log.Write(LogSeverity.Always, this, "Engine started");
            return true;
        }

        public void PreStop(bool bShutdown)
        {
            Service.ShutdownInProgress = bShutdown;
            Service.NeedPreStop = false;
            Service.Stop = true;
            Service.Event.PostEvent(this, new BoolEvent(DataEvents.PreStopEvent, bShutdown));
            Service.Log.Write(LogSeverity.Always, this, "Engine stopping (shutdown: {0})", bShutdown);
        }

        public void Stop()
        {
            Service.Stop = true;
            Service.Started = false;
            if (m_channel != null)
            {
                m_channel.StopListening(null);
                ChannelServices.UnregisterChannel(m_channel);
                m_channel = null;
            }
            Service.Component.UnloadFeature(DALTALIXFeature.All);
            m_stopped = true;
        }

        public void Pause(bool bAllowPause)
        {
            Service.Pause = bAllowPause;
            if (bAllowPause)
            {
                Service.Component.PauseFeature(DALTALIXFeature.All);
            }
        }

        public void Continue()
        {
            Service.Pause = false;
            Service.Component.ContinueFeature(DALTALIXFeature.All);
        }

        public void Unload()
        {
            if (m_handler != null)
            {
                m_handler.Unload();
                m_handler = null;
            }
            Service.Management = null;
            Commands.Instance.Unload();
            Service.Connections = null;
            Service.Event = null;
            Service.Report = null;
            if (m_event != null)
            {
                m_event.Dispose();
                m_report.Dispose();
            }

            Service.Log.Write(LogSeverity.Always, this, "Engine unloaded");
            LogMgr.Instance.Unload();
            Directories.Instance.Unload();
            Service.Engine = null;
        }

        public ILogger Logger
        {
            get { return Service.Log; }
        }

        public void Debug(Exception e, string format, params object[] arg)
        {
            Service.Log.Write(LogSeverity.Debug, this, e, format, arg);
        }

        public void Info(Exception e, string format, params object[] arg)
        {
            Service.Log.Write(LogSeverity.Info, this, e, format, arg);
        }

        public void Warning(Exception e, string format, params object[] arg)
        {
            Service.Log.Write(LogSeverity.Warning, this, e, format, arg);
        }

        public void SystemError(Exception e, string format, params object[] arg)
        {
            Service.Log.SystemWrite(LogSeverity.Error, this, e, format, arg);
        }

        public void SystemFatal(Exception e, string format, params object[] arg)
        {
            Service.Log.SystemWrite(LogSeverity.Fatal, this, e, format, arg);
        }

        public void Always(Exception e, string format, params object[] arg)
        {
            Service.Log.Write(LogSeverity.Always, this, e, format, arg);
        }

        /// <summary>
        /// Waits sleepInterval ms (less when the engine stops); false once it has stopped.
        /// </summary>
        public bool DoWork(int sleepInterval, int count)
        {
            for (int waited = 0; waited < sleepInterval && Service.Stop == false; waited += 100)
            {
                Thread.Sleep(100);
            }
            return Service.Stop == false;
        }

        public void UpdateLists(bool force)
        {
            DALTALIXThread zt = new DALTALIXThread("UpdateLists");
            Service.USBCache.UpdateList(this, zt, force);
            Service.VolumeCache.UpdateList(this, zt, force);
        }

        public bool ShutdownComplete()
        {
            return m_stopped;
        }

        public void PostPowerEvent(PowerBroadcastStatus status)
        {
            Service.Event.PostEvent(this, new IntEvent(DataEvents.PowerChangeEvent, (int)status));
        }

        public void PostSessionEvent(SessionChangeDescription2 change)
        {
            Service.Event.PostEvent(this, new XmlEvent(DataEvents.WTSSessionChangeEvent, eSensitivity.Detailed,
                string.Format("<SessionChange Reason=\"{0}\" SessionId=\"{1}\"/>", change.Reason, change.SessionId)));
        }

        public void PostDeviceChangeEvent(DeviceChangeEvent change)
        {
            Service.Event.PostEvent(this, new XmlEvent(DataEvents.DeviceChangeEvent, eSensitivity.Detailed,
                string.Format("<DeviceChange Reason=\"{0}\" ClassGuid=\"{1}\" Name=\"{2}\"/>", change.Reason, change.ClassGuid, System.Security.SecurityElement.Escape(change.Name))));
        }

        public int ProcessId
        {
            get
            {
                using (Process p = Process.GetCurrentProcess())
                {
                    return p.Id;
                }
            }
        }

        #endregion
    }
}
