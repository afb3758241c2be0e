/*
 * Builds a table of text macros and expands them in strings. LoadMacroList fills the table with
 * the product's paths, written as %%Name%%. When asked, it also adds every machine-level
 * environment variable as %NAME%, flagged as an environment macro. ExpandMacro applies the table
 * in order, replacing every occurrence of one macro before moving to the next, and it can skip
 * environment entries. A table can therefore be built once and reused across many expansions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using DALTALIX.Volumes;

namespace DALTALIX
{
	/// <summary>
	/// Macros can be embedded into rulepacks so that it can be portable
	/// - across a heterogeneous population of deployed agents.  Macros here
	/// - can be defined as corresponding to environment variables as sensed
	/// - on an endpoint, or as custom defined strings.
	/// </summary>
	public class EnvironmentMacro
	{
		public EnvironmentMacro()
		{
			IsEnvironmentMacro = false;
		}

		/// <summary>
		/// The value that is found in rulepack code.
		/// </summary>
		public string Macro { get; set; }

		/// <summary>
		/// The value that should replace the macro.
		/// </summary>
		public string Replacement { get; set; }

		/// <summary>
		/// Is the macro defined as an OS-level environment variable value, as opposed
		/// - to a value only for general rulepack code macro.
		/// </summary>
		public bool IsEnvironmentMacro { get; set; }

		/// <summary>
		/// Load the list of macro values
		/// </summary>
		/// <param name="includeEnvironment">Include values that correspond to environment.</param>
		/// <returns>The list of macro values with a corresponding replacement value.</returns>
		public static List<EnvironmentMacro> LoadMacroList(bool includeEnvironment)
		{
			List<EnvironmentMacro> list = new List<EnvironmentMacro>();

			EnvironmentMacro macro = new EnvironmentMacro();
			macro.Macro = "%%DALTALIXInstallPath%%";
			macro.Replacement = Service.Directories.ExecPath;
			list.Add(macro);

			macro = new EnvironmentMacro();
			macro.Macro = "%%DALTALIXServiceExe%%";
			Assembly assy = Assembly.GetEntryAssembly();
			macro.Replacement = assy.Location;
			list.Add(macro);

			macro = new EnvironmentMacro();
			macro.Macro = "%%DALTALIXSystemPath%%";
			macro.Replacement = Service.Directories.SystemPath;
			list.Add(macro);

			macro = new EnvironmentMacro();
			macro.Macro = "%%DALTALIXWindowsPath%%";
			macro.Replacement = Service.Directories.WindowsPath;
			list.Add(macro);

			macro = new EnvironmentMacro();
			macro.Macro = "%%DALTALIXServiceRegPath%%";
			macro.Replacement = Service.Directories.RegKeyPath;
			list.Add(macro);

			// ZENInstallPath is the parent directory of ExecPath. ZENInstallDir is the dirName
			// part that Volume.SplitPath gives for that directory.
			string dirPath = Path.GetDirectoryName(Service.Directories.ExecPath);
			macro = new EnvironmentMacro();
			macro.Macro = "%%ZENInstallPath%%";
			macro.Replacement = dirPath;
			list.Add(macro);

			Volume v;
			string dirName, fileName;
			Volume.SplitPath(dirPath, out v, out dirName, out fileName);

			macro = new EnvironmentMacro();
			macro.Macro = "%%ZENInstallDir%%";
			macro.Replacement = dirName;
			list.Add(macro);

			// Environment entries come after the product macros. A %%Name%% token is therefore
			// replaced whole before a single-percent macro of the same name could match inside it.
			if (includeEnvironment)
			{
                foreach (DictionaryEntry kv in Environment.GetEnvironmentVariables(EnvironmentVariableTarget.Machine))
                {
					macro = new EnvironmentMacro();
					// For a variable named TEMP the macro is %TEMP%. Only the machine scope is
					// read, so user and process variables are not included.
					macro.Macro = "%" + (string)kv.Key + "%";
					macro.Replacement = (string)kv.Value;
					macro.IsEnvironmentMacro = true;
					list.Add(macro);
				}
			}

			return list;
		}

		/// <summary>
		/// Take a string and replace the code macros w/ correct values.
		/// </summary>
		/// <remarks>This function should NOT be used against content that
		/// - was received from an external source or might have TOCTOU issues.</remarks>
		/// <param name="value">Value that can contain macros.</param>
		/// <param name="macroList">The list of macros to work with</param>
		/// <returns>The expanded string.</returns>
		public static string ExpandMacro(string value, List<EnvironmentMacro> macroList, bool includeEnvironment)
		{
			string newValue = value;
			foreach (EnvironmentMacro macro in macroList)
			{
				// Environment entries stay in the table but are skipped when includeEnvironment is
				// false, so one table serves both kinds of call.
				if (macro.IsEnvironmentMacro && !includeEnvironment)
					continue;

				int index = -1;
				do
				{
					// Each pass searches from the start of the current string, so text brought in
					// by an earlier replacement is scanned as well.
					index = newValue.IndexOf(macro.Macro, System.StringComparison.InvariantCulture);
					if (index >= 0)
					{
						string before = string.Empty;
						if (index > 0)
							before = newValue.Substring(0, index);
						string after = string.Empty;
						// Example: the value "a%%X%%b" with replacement "c" gives index 1, before
						// "a", after "b" and a new value "acb". The next search finds nothing, and
						// the loop moves to the next macro.
						if (index < newValue.Length - macro.Macro.Length)
							after = newValue.Substring(index + macro.Macro.Length);

						StringBuilder SB = new StringBuilder();
						SB.Append(before);
						SB.Append(macro.Replacement);
						SB.Append(after);
						newValue = SB.ToString();
					}
				} while (index >= 0);
			}
			return newValue;
		}
	}
}
