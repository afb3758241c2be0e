/*
 * Parses the command line switches of the cleanup tool. Each argument is a switch "-name" or
 * "-name=value" (a leading "--" or "/" is taken as well). Names are compared without case, and a
 * name given twice makes the constructor throw, which Main reports as duplicate arguments.
 */
using System;
using System.Collections.Generic;

namespace Novell
{
    /// <summary>
    /// The switches given on the command line, keyed by name without the leading dash.
    /// </summary>
    public class Arguments
    {
        private Dictionary<string, string> m_switches = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reads every argument; a bare switch has a null value. Dictionary.Add throws an
        /// ArgumentException when a name is already present.
        /// </summary>
        public Arguments(string[] args)
        {
            foreach (string arg in args)
            {
                string name = arg;
                string value = null;
                int index = arg.IndexOf('=');
                if (index != -1)
                {
                    name = arg.Substring(0, index);
                    value = arg.Substring(index + 1).Trim('"');
                }
                m_switches.Add(name.TrimStart('-', '/'), value);
            }
        }

        /// <summary>
        /// True when the switch was given, with or without a value.
        /// </summary>
        public bool IsTrue(string name)
        {
            return m_switches.ContainsKey(name);
        }

        /// <summary>
        /// The value after "=" with its quotes stripped; null when the switch is absent or bare.
        /// </summary>
        public string Single(string name)
        {
            string value;
            return m_switches.TryGetValue(name, out value) ? value : null;
        }
    }
}
