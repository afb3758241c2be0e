/*
 * The admin command line: every command goes to LocalCommandHandler, which sends it to the service
 * over IPC when the service answers and runs it here (stand-alone) when it does not.
 */
using System;
using DALTALIX.Engine.Management;

namespace DALTALIX.RemoteAdmin
{
    static class Program
    {
        /// <summary>
        /// Returns the command's result code.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            Service.ProcessType = ProcessTypeID.Engine;
            return LocalCommandHandler.ProcessCommandLine(args, ProcessTypeID.Engine);
        }
    }
}
