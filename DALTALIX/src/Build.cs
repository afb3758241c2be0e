/*
 * Picks one of three build labels at run time: Description tries the type-name check first, then
 * IsRelease, and falls back to "Debug". IsDebug always returns false, so Description never returns
 * "Debug".
 */
using System;

namespace DALTALIX
{
	public class Build
	{
		public static string Description {
			get {
				if (IsObfuscated()) return "Obfuscated";
				if (IsRelease()) return "Release";
				return "Debug";
			}
		}

		public static bool IsObfuscated()
		{
			// Compares the nested class's run-time name with its literal source name, so this
			// returns true only when a build step has renamed the type.
			if (String.Compare(typeof(ObfuscatedBuild).Name, "ObfuscatedBuild") == 0) return false;

			return true;
		}

		public static bool IsRelease()
		{
			if (IsDebug()) return false;
			if (IsObfuscated()) return false;

			return true;
		}

		public static bool IsDebug()
		{
			return false;
		}

		// Can't use {ObfuscatedBuild} as a class name since it will be renamed during obfuscation
		class ObfuscatedBuild
		{
		}

	}
}
