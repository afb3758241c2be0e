/*
 * The command table of a process as Service.Management holds it: handlers register their command
 * lines, and a command is run by name for the kind of caller given in the flags.
 */
using System;

namespace DALTALIX
{
	/// <summary>
	/// A command line handler: gets the arguments (the command first), returns the result code.
	/// </summary>
	public delegate int CommandDelegate(string[] argv);

	/// <summary>
	/// Who may run a command, and from where. A command runs for a request when the two share a
	/// flag.
	/// </summary>
	[Flags]
	public enum CmdFlags : uint
	{
		None = 0,
		Service = 0x0001,
		StandAlone = 0x0002,
		StandAloneFirst = 0x0004,
		StandAloneOnly = 0x0008,
		CommandOnly = 0x0010,
		Gui = 0x0020,
		Help = 0x0040,
		HelpOnly = 0x0080,
		Remote = 0x0100,
		Client = 0x0200,
		Session = 0x0400,
		LocalOnly = 0x0800,
		Local = 0x1000,
		/// <summary>
		/// A command as it came in over IPC.
		/// </summary>
		Original = 0x2000,
		Any = 0xFFFFFFFF
	}

	public interface IManagement
	{
		void Register(CmdLineItem[] items);
		void Unregister(CmdLineItem[] items);
		bool HasCommand(CmdFlags flags, string command);
		int Execute(CmdFlags flags, string[] argv);
		bool VerifySecurityToken(string token, bool resetISAT);
	}
}
