/*
 * Command line helpers: find a switch among the arguments (taking it out), and join arguments back
 * into one command line.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DALTALIX
{
	public static class Util
	{
		/// <summary>
		/// The index of the switch "-name" or "/name" (case ignored) in args, or -1. With remove,
		/// the switch is taken out of args.
		/// </summary>
		public static int ArgFound(ref string[] args, string name, bool remove)
		{
			if (args == null)
				return -1;
			for (int i = 0; i < args.Length; i++)
			{
				string arg = args[i];
				if (!string.IsNullOrEmpty(arg) && arg.Length > 1 && (arg[0] == '-' || arg[0] == '/')
					&& string.Compare(arg.Substring(1), name, StringComparison.OrdinalIgnoreCase) == 0)
				{
					if (remove)
					{
						List<string> list = new List<string>(args);
						list.RemoveAt(i);
						args = list.ToArray();
					}
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// The arguments from start on, joined by spaces; an argument with a space in it is quoted.
		/// </summary>
		public static string GetArgumentString(string[] argv, int start)
		{
			StringBuilder sb = new StringBuilder();
			if (argv != null)
			{
				for (int i = Math.Max(0, start); i < argv.Length; i++)
				{
					if (sb.Length > 0)
						sb.Append(' ');
					string arg = argv[i] ?? string.Empty;
					if (arg.IndexOf(' ') >= 0 && !arg.StartsWith("\""))
						sb.Append('"').Append(arg).Append('"');
					else
						sb.Append(arg);
				}
			}
			return sb.ToString();
		}
	}
}
