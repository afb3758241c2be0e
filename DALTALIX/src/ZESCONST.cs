/*
 * Constants the policy, location and registry code share: how a tri-state setting inherits, the
 * names of the location change reasons and of the sensitivities, the date a merged policy carries,
 * the languages the agent has texts for, and the service failure actions (restart when the service
 * is required, none when it is not) as the registry keeps them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Microsoft.Win32;

namespace DALTALIX
{
	public static class ZESCONST
	{
		/// <summary>
		/// A set value wins; an inherited one takes the value it inherits from.
		/// </summary>
		public static TriStateBool InheritTriState(TriStateBool value, TriStateBool inheritFrom)
		{
			return value == TriStateBool.inherit ? inheritFrom : value;
		}

		/// <summary>
		/// The Modified date of a policy made by merging others, the same for every merge so that
		/// two merges of the same policies compare equal.
		/// </summary>
		public static readonly DateTime MERGED_POLICY_MODIFIED = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		public static readonly TagList[] LocationChangeTypeList = new TagList[] {
			new TagList((int)LocationChangeType.None, "None"),
			new TagList((int)LocationChangeType.Recalc, "Recalc"),
			new TagList((int)LocationChangeType.Policy, "Policy"),
			new TagList((int)LocationChangeType.Start, "Start"),
			new TagList((int)LocationChangeType.Cached, "Cached"),
			new TagList((int)LocationChangeType.Boot, "Boot"),
			new TagList((int)LocationChangeType.Mobile, "Mobile"),
			new TagList((int)LocationChangeType.InfoChange, "InfoChange"),
			new TagList((int)LocationChangeType.DNS, "DNS"),
			new TagList((int)LocationChangeType.Network, "Network"),
			new TagList((int)LocationChangeType.Manual, "Manual"),
			new TagList((int)LocationChangeType.Rule, "Rule"),
			new TagList((int)LocationChangeType.Permanent, "Permanent")
		};

		public static readonly TagList[] eSensitivityTagList = Log.LogEventArgs.SensitivityTags;

		/// <summary>
		/// The languages (Windows language ids) the agent has texts for, under their culture names.
		/// </summary>
		public static readonly TagList[] SupportedLanguages = MakeLanguageList(
			0x0409, 0x0407, 0x040C, 0x0410, 0x0C0A, 0x0411, 0x0416, 0x0804, 0x0404, 0x0419);

		static TagList[] MakeLanguageList(params int[] lcids)
		{
			List<TagList> list = new List<TagList>();
			foreach (int lcid in lcids)
			{
				string name;
				try
				{
					name = CultureInfo.GetCultureInfo(lcid).Name;
				}
				catch (CultureNotFoundException e)
				{
					e.DoNothing();
					name = lcid.ToString("x4");
				}
				list.Add(new TagList(lcid, name));
			}
			return list.ToArray();
		}

		#region Service failure actions
		/// <summary>
		/// The FailureActions value of the service (SERVICE_FAILURE_ACTIONS as the registry keeps
		/// it): reset period one day, no reboot message, no command, three actions. Required: restart
		/// after 1 minute each time. Not required: no action.
		/// </summary>
		public static readonly byte[] RegServiceOn = new byte[] {
			0x80, 0x51, 0x01, 0x00,		// reset period 86400 s
			0x00, 0x00, 0x00, 0x00,		// reboot message
			0x00, 0x00, 0x00, 0x00,		// command
			0x03, 0x00, 0x00, 0x00,		// 3 actions
			0x14, 0x00, 0x00, 0x00,		// actions follow the header
			0x01, 0x00, 0x00, 0x00, 0x60, 0xEA, 0x00, 0x00,	// restart, 60000 ms
			0x01, 0x00, 0x00, 0x00, 0x60, 0xEA, 0x00, 0x00,
			0x01, 0x00, 0x00, 0x00, 0x60, 0xEA, 0x00, 0x00
		};

		public static readonly byte[] RegServiceOff = new byte[] {
			0x80, 0x51, 0x01, 0x00,
			0x00, 0x00, 0x00, 0x00,
			0x00, 0x00, 0x00, 0x00,
			0x03, 0x00, 0x00, 0x00,
			0x14, 0x00, 0x00, 0x00,
			0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,	// no action
			0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
			0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
		};

		/// <summary>
		/// The service (key base, under HKLM) gets its failure actions also when it stops with an
		/// error rather than a crash.
		/// </summary>
		public static void RequiredServiceOn(string keyBase)
		{
			SetFailureActionsFlag(keyBase, 1);
		}

		public static void RequiredServiceOff(string keyBase)
		{
			SetFailureActionsFlag(keyBase, 0);
		}

		static void SetFailureActionsFlag(string keyBase, int value)
		{
			if (string.IsNullOrEmpty(keyBase))
				return;
			string path = keyBase;
			int hive = path.IndexOf('\\');
			if (hive > 0 && path.Substring(0, hive).ToUpperInvariant().StartsWith("HK"))
				path = path.Substring(hive + 1);
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path))
			{
				key.SetValue("FailureActionsOnNonCrashFailures", value, RegistryValueKind.DWord);
			}
		}
		#endregion
	}
}
