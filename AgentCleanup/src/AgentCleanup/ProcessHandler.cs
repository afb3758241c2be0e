/*
 * Stops the agent by killing its known processes by name, and checks whether the agent is present
 * at all by looking for the ZenworksWindowsService process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace AgentCleanup
{
	class ProcessHandler
	{
		public static void StopZenProcesses(out bool isSuccess)
		{
			isSuccess = true;
            var processNames = new List<string>() { "ZenworksWindowsService", "ZenUserDaemon", "ZenNotifyIcon", "ZenworksUninstall", "ZPA_Iface", "ZENPreAgent" };

			foreach (var name in processNames)
			{
				// A name that fails adds to Util's error count, and the loop still moves on to the
				// next name.
				bool stopped = stopProcess(name);
				if(!stopped)
				{
					isSuccess = false;
					Util.updateErrorCount();
				}
			}
		}

		public static bool stopProcess(string processName)
		{
			// With no running instance the array is empty and the method returns true.
			Process[] proc = Process.GetProcessesByName(processName);
			Util.Log("Found " + proc.Length + " instances of " + processName);

			try
			{
				// The first Kill that throws ends the loop and returns false, leaving any later
				// instances of that name running.
				foreach (Process p in proc)
				{
					p.Kill();
					p.Close();

				}
				
				Util.Log("Stopped" + processName);
				
			}
			catch (Exception)
			{
				Util.Log("exception stopping process " + processName);
				return false;
			}
			return true;
		}
        public static void IsAgnetinstall(string Path,bool casaArgument)
        {
            Process[] processnames = Process.GetProcessesByName("ZenworksWindowsService");
            // Without the service process, the run continues only when casaArgument is true.
            // Otherwise it waits for Enter and exits with code 1.
            if (processnames.Length == 0)
            {
                if (casaArgument)
                {
                    Util.Consoleout("Agent not found but argument passed with CASA");
                    Util.Log("Agent not found but argument passed with CASA");
                    return;
                }
                Util.Consoleout("Agent not found");
                Util.Log("Agent not found");
                Console.WriteLine("Press Enter to exit");
                Console.ReadLine();
                Environment.Exit(1);
            }
        }
    }
}
