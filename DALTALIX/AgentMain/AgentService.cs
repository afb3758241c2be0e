/*
 * The service host: a Windows service (run by the SCM, or by mono-service) that loads the engine,
 * starts it and runs its DoWork / UpdateLists loop on a worker thread until the service stops,
 * then stops and unloads it. It passes power and session changes on to the engine. With the
 * -console switch the same host runs in the console until a line (or end of input) is read.
 */
using System;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using DALTALIX.Engine;
using DALTALIX.Log;

namespace DALTALIX.AgentMain
{
    public class AgentService : ServiceBase, IWindowsService
    {
        public const string DALTALIXServiceName = "DALTALIXService";
        private const int WorkInterval = 1000;
        private const int UpdateListsEvery = 60;

        #region member variables
        private IZESEngine m_engine;
        private Thread m_worker;
        private string[] m_args = new string[0];
        private bool m_console;
        private ManualResetEvent m_consoleStop = new ManualResetEvent(false);
        #endregion

        public AgentService()
        {
            ServiceName = DALTALIXServiceName;
            CanStop = true;
            CanShutdown = true;
            CanPauseAndContinue = true;
            CanHandlePowerEvent = true;
            CanHandleSessionChangeEvent = true;
            AutoLog = false;
        }

        #region Main
        static int Main(string[] args)
        {
            AgentService service = new AgentService();
            if (args.Length > 0 && string.Compare(args[0].TrimStart('-', '/'), "console", true) == 0)
            {
                return service.RunInConsole(args);
            }

            ServiceBase.Run(service);
            return 0;
        }

        /// <summary>
        /// Runs until a line or the end of input is read, Ctrl+C, or the engine asks to stop.
        /// </summary>
        private int RunInConsole(string[] args)
        {
            m_console = true;
            OnStart(args);
            if (m_engine == null)
            {
                return 1;
            }

            Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e)
            {
                e.Cancel = true;
                m_consoleStop.Set();
            };
            Thread input = new Thread(delegate()
            {
                Console.In.ReadLine();
                m_consoleStop.Set();
            });
            input.IsBackground = true;
            input.Start();

            m_consoleStop.WaitOne();
            OnStop();
            return 0;
        }
        #endregion

        #region Authentication
        /// <summary>
        /// The host's answer to the CommonModule handshake that the engine's Load runs.
        /// </summary>
        private static void CommonMunge(Guid[] tokens, out UInt32 rdwHash)
        {
            UInt32 hash = 0;

            for (int i = 0; i < tokens.Length; i++)
            {
                RawGUID val = (RawGUID)AuthBase.RawDataToObject(tokens[i].ToByteArray(), typeof(RawGUID));

                hash += val.Data1;
                hash -= val.Data2;
                hash |= val.Data3;
                hash += 5;
            }
            rdwHash = hash;
        }
        #endregion

        #region ServiceBase
        protected override void OnStart(string[] args)
        {
            m_args = args ?? new string[0];
            ZESEngine engine = new ZESEngine();
            if (engine.Load(this, CommonMunge) == false)
            {
                Service.Log.Write(LogSeverity.Fatal, LogCat.Startup, "Engine load failed");
                engine.Unload();
                if (m_console == false)
                {
                    ExitCode = 1;
                    new Thread(Stop).Start();
                }
                return;
            }
            engine.LoadConfiguration();
            engine.Start();
            m_engine = engine;

            m_worker = new Thread(delegate() { Work(engine); });
            m_worker.Name = "Engine Work";
            m_worker.Start();
        }

        private void Work(IZESEngine engine)
        {
            int count = 0;
            while (engine.DoWork(WorkInterval, count++))
            {
                if (count % UpdateListsEvery == 0)
                {
                    engine.UpdateLists(false);
                }
            }
        }

        private void StopEngine(bool bShutdown)
        {
            IZESEngine engine = m_engine;
            if (engine == null)
            {
                return;
            }
            m_engine = null;

            engine.PreStop(bShutdown);
            engine.Stop();
            m_worker.Join();
            while (engine.ShutdownComplete() == false)
            {
                Thread.Sleep(100);
            }
            engine.Unload();
        }

        protected override void OnStop()
        {
            StopEngine(false);
        }

        protected override void OnShutdown()
        {
            StopEngine(true);
        }

        protected override void OnPause()
        {
            m_engine.Pause(true);
        }

        protected override void OnContinue()
        {
            m_engine.Continue();
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            m_engine.PostPowerEvent(powerStatus);
            return true;
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            m_engine.PostSessionEvent(new SessionChangeDescription2(changeDescription));
        }
        #endregion

        #region IWindowsService Members
        public int RequestStop()
        {
            if (m_console)
            {
                m_consoleStop.Set();
            }
            else
            {
                new Thread(Stop).Start();
            }
            return 0;
        }

        public int RequestPause()
        {
            OnPause();
            return 0;
        }

        public int RequestContinue()
        {
            OnContinue();
            return 0;
        }

        public string Version
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }

        public string WorkingDir
        {
            get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
        }

        public string ExeName
        {
            get { return Path.GetFileName(Assembly.GetExecutingAssembly().Location); }
        }

        public string[] Args
        {
            get { return m_args; }
        }

        /// <summary>
        /// Registers this executable as the service (AgentInstaller).
        /// </summary>
        public void InstallService()
        {
            ManagedInstallerClass.InstallHelper(new string[] { Assembly.GetExecutingAssembly().Location });
        }
        #endregion
    }
}
