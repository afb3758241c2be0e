/*
 * The Helper routines that report what they do to the log: copying and deleting files, and running
 * a command (optionally with its output kept in a file).
 */
using System;
using System.Diagnostics;
using System.IO;

using DALTALIX.Log;

namespace DALTALIX
{
	public static partial class Helper
	{
		/// <summary>
		/// Copies source over destination: 0, or the Windows error code of the failure (logged
		/// under cat with the description).
		/// </summary>
		public static int CopyFile(LogCat cat, string description, string source, string destination)
		{
			try
			{
				File.Copy(source, destination, true);
				Service.Log.Write(LogSeverity.Debug, cat, "{0}: copied {1} to {2}", description, source, destination);
				return Error.Success;
			}
			catch (Exception e)
			{
				Service.Log.Write(LogSeverity.Error, cat, e, "{0}: copy {1} to {2} failed", description, source, destination);
				if (e is FileNotFoundException)
					return Error.FileNotFound;
				if (e is DirectoryNotFoundException)
					return Error.PathNotFound;
				if (e is UnauthorizedAccessException)
					return Error.AccessDenied;
				return Error.GeneralFailure;
			}
		}

		/// <summary>
		/// True when the file was there and is gone; a failure is logged for the source.
		/// </summary>
		public static bool DeleteFile(ILogSource source, string path)
		{
			try
			{
				if (!File.Exists(path))
					return false;
				File.Delete(path);
				return true;
			}
			catch (Exception e)
			{
				Service.Log.Write(LogSeverity.Warning, source, e, "Delete of {0} failed", path);
				return false;
			}
		}

		/// <summary>
		/// Runs the command and waits for it: its exit code, or -1 when it could not be started
		/// (logged under cat).
		/// </summary>
		public static int ExecuteCommand(LogCat cat, string command, string arguments)
		{
			return ExecuteCommand(cat, command, arguments, null, true);
		}

		public static int ExecuteCommand(LogCat cat, string command, string arguments, string workingDirectory, bool hide)
		{
			try
			{
				return Shell(hide, command, arguments, workingDirectory, -1);
			}
			catch (Exception e)
			{
				Service.Log.Write(LogSeverity.Error, cat, e, "Execute Command failed: {0} {1}", command, arguments);
				return -1;
			}
		}

		/// <summary>
		/// Runs the command in directory and writes what it prints to outputFile there; waits at
		/// most timeout milliseconds. Its exit code, or -1 when it did not start or end in time.
		/// </summary>
		public static int ExecuteCommand(LogCat cat, string command, string arguments, string outputFile, string directory, int timeout, bool hide)
		{
			try
			{
				ProcessStartInfo info = new ProcessStartInfo(command, arguments ?? string.Empty);
				info.UseShellExecute = false;
				info.CreateNoWindow = hide;
				info.RedirectStandardOutput = true;
				info.RedirectStandardError = true;
				if (!string.IsNullOrEmpty(directory))
					info.WorkingDirectory = directory;
				using (Process process = new Process())
				using (StreamWriter writer = new StreamWriter(MakeFilePath(outputFile, directory), false, System.Text.Encoding.UTF8))
				{
					object sync = new object();
					DataReceivedEventHandler output = (sender, e) =>
					{
						if (e.Data != null)
						{
							lock (sync)
							{
								writer.WriteLine(e.Data);
							}
						}
					};
					process.StartInfo = info;
					process.OutputDataReceived += output;
					process.ErrorDataReceived += output;
					process.Start();
					process.BeginOutputReadLine();
					process.BeginErrorReadLine();
					if (!process.WaitForExit(timeout))
					{
						Service.Log.Write(LogSeverity.Warning, cat, "Execute Command timed out: {0} {1}", command, arguments);
						try
						{
							process.Kill();
						}
						catch (InvalidOperationException e)
						{
							e.DoNothing();
						}
						return -1;
					}
					process.WaitForExit();
					return process.ExitCode;
				}
			}
			catch (Exception e)
			{
				Service.Log.Write(LogSeverity.Error, cat, e, "Execute Command failed: {0} {1}", command, arguments);
				return -1;
			}
		}
	}
}
