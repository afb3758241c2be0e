/*
 * Keeps one severity threshold per log category and decides, for each entry, whether it is
 * written. ReadRegistry loads the default severity, the per-category thresholds, the debug-trace
 * switch and the minimum level under m_monitor. SyncWithZENworksLogging then maps the central
 * management level into the registry and into the per-category ZEN levels. SaveToRegistry writes
 * the thresholds back, and only from the service process. Every Write, SystemWrite and WriteBuffer
 * overload goes through IsLogable, then GetMessage formats the text, and DoWrite hands a
 * LogEventArgs to m_logger under m_logMonitor. The user category filter is read once, at
 * construction, and is not reloaded afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace DALTALIX.Log
{
	/// <summary>
	/// Base class for log managers.
	/// Provides basic functionality for classes derived from ILogSource.
	/// </summary>
	public abstract class LogManagerBase : ILogSource, ILogger
	{

		// Logging configuration names.
		public const string Rollover_Size_Name = "MaxLogSize";
		public const string Rollover_Count_Name = "MaxLogFiles";
		public const string Dbg_Log_Tracing_Name = "DbgTracing";

		/// <summary>
		/// Only defaults are set here; registry values take effect when a derived class calls
		/// ReadRegistry. Field initializers, including the filter dictionary, have already run, so
		/// GetFilterLogCategories can fill it. m_logger stays null until the derived class assigns
		/// it, and that must happen before any entry reaches DoWrite.
		/// </summary>
		public LogManagerBase()
		{
			// default tracing
			ZENworksLogging = LogSeverity.UseDefault;
			// ReadRegistry uses this as the fallback when no MinimumLevel value is stored.
			MinimumLoggingLevel = LogSeverity.Verbose;
			// Starts on; ReadRegistry replaces it with the DbgTracing setting, which is off by
			// default outside debug builds.
			DBGTraceLogging = true;

			Sensitivity = eSensitivity.Normal;
			// Category slots that hold UseDefault resolve to this value in Severity.
			m_defaultSeverity = LogSeverity.Normal;

			Primitives.OS.Initialize();

			GetFilterLogCategories();
		}

		public abstract string ObjectName { get; }

		/// <summary>
		/// When this object is passed as an ILogSource, LCat decides both the filter and the
		/// threshold check, while LCat2 counts only for the user filter.
		/// </summary>
		public virtual LogCat LCat
		{
			get { return LogCat.General; }
		}

		public virtual LogCat LCat2
		{
			get { return LogCat.None; }
		}

		public virtual eSensitivity Sensitivity { get; protected set; }

		/// <summary>
		/// Should we record method name and class where log is initiated.
		/// Feature controlled via agent ini file key: "RecordMethodInfo".
		/// </summary>
		protected bool RecordMethodInfo
		{
			// Read from configuration each time DoWrite asks, and it matters only for entries that
			// do not already record their stack.
			get { return ConfigStore.Instance.ConfigBool("Debug", "RecordMethodInfo", false); }
		}

		public virtual bool DisplayHeader { get; set; }

		/// <summary>
		/// Reads under m_monitor so it does not race ReadRegistry or SetSeverity. A slot holding
		/// UseDefault follows m_defaultSeverity, so changing the default moves every such category
		/// at once. A category whose integer value is 52 or more throws IndexOutOfRangeException.
		/// </summary>
		public virtual LogSeverity Severity(LogCat cat)
		{
			LogSeverity ret;
			lock (m_monitor)
			{
				ret = _SeverityLevel[(int)cat];
				if (ret == LogSeverity.UseDefault)
					ret = m_defaultSeverity;
			}
			return ret;
		}
		/// <summary>
		/// Stores the exact value, UseDefault included, and raises DisplayHeader only on a real
		/// change, so setting the same level again leaves the flag untouched.
		/// </summary>
		public virtual void SetSeverity(LogCat cat, LogSeverity severity)
		{
			lock (m_monitor)
			{
				if (_SeverityLevel[(int)cat] != severity)
				{
					_SeverityLevel[(int)cat] = severity;
					DisplayHeader = true;
				}
			}
		}

		/// <summary>
		/// Indexed by the integer value of LogCat, with 52 slots for the 52 entries of keyList.
		/// _SeverityLevel holds the thresholds IsLogable compares against, and _ZENSeverityLevel
		/// holds the levels derived from the central setting.
		/// </summary>
		protected LogSeverity[] _SeverityLevel = new LogSeverity[52];
		protected LogSeverity[] _ZENSeverityLevel = new LogSeverity[52];

		// ZENworks Log Severity - this value might not change all severity levels
		// if their detail level is lower.
		public virtual LogSeverity ZENworksLogging { get; protected set; }


		public virtual LogSeverity MinimumLoggingLevel { get; protected set; }

		/// <summary>
		/// Searches keyList linearly for the registry subkey name; a category with no Key entry
		/// falls back to its enum name.
		/// </summary>
		public virtual string CategoryName(LogCat cat)
		{
			foreach (Key key in keyList)
			{
				if (cat == key.Category)
					return key.SubKey;
			}

			return cat.ToString();
		}

		public virtual void SettingsDoc(out XmlDocument doc)
		{
			throw new NotImplementedException("Log Mgr Base: Settings Doc");
		}

		/// <summary>
		/// Display tracing.  This can be set via the registry and is only intended for tracing crashes for debug purposes.
		/// </summary>
		public virtual bool DBGTraceLogging { get; set; }

		/// <summary>
		/// Reads the central level cached in the registry, with defaultValue used when the value is
		/// missing and Verbose when it does not parse. _ZENSeverityLevel is refilled only when the
		/// result differs from ZENworksLogging: categories whose Key has UseZENLogging take the new
		/// level, and all others get DisplayAlways. Because ZENworksLogging starts as UseDefault,
		/// the first call normally fills the array.
		/// </summary>
		private void ReadZENworksLoggingFromRegistry(LogSeverity defaultValue)
		{
			lock (m_monitor)
			{
				ConfigStore.Instance.RegistryRefresh(null, "Parameters", "ZENworksLogging");
				string value = ConfigStore.Instance.Item("Parameters", "ZENworksLogging", defaultValue.ToString());

				LogSeverity zenLevel = ParseSeverity(value, LogSeverity.Verbose);
				if (zenLevel != ZENworksLogging)
				{
					DisplayHeader = true;

					foreach (Key key in keyList)
					{
						if (key.UseZENLogging)
						{
							_ZENSeverityLevel[(int)key.Category] = zenLevel;
						}
						else
						{
							_ZENSeverityLevel[(int)key.Category] = LogSeverity.DisplayAlways;
						}
					}

					ZENworksLogging = zenLevel;
				}
			}
		}
		/// <summary>
		/// Maps the central integer level: 1 gives Fatal, 2 Information and 4 Normal, while 3 or
		/// any other value gives Verbose. For example, 0 and 5 both yield Verbose.
		/// </summary>
		private LogSeverity ConvertLogLevel(int value)
		{
			LogSeverity severity = LogSeverity.UseDefault;
			switch (value)
			{
				case 1:
					severity = LogSeverity.Fatal;
					break;
				case 2:
					severity = LogSeverity.Information;
					break;
				case 4:
					severity = LogSeverity.Normal;
					break;
				case 3:
				default:
					severity = LogSeverity.Verbose;
					break;
			}
			return severity;
		}

		/// <summary>
		/// Only the service and interface processes write a changed central level to the registry.
		/// Every process then reads it back with the central value as fallback, so a stored
		/// registry value wins wherever one exists.
		/// </summary>
		public bool SyncWithZENworksLogging(Event.IEventProducer producer)
		{
			LogSeverity zenLevel = ConvertLogLevel(Helper.ZENworksLogLevel);

			bool bShutdown = false;
			if (ZENworksLogging != zenLevel)
			{
				if (Service.ProcessType == ProcessTypeID.Service || Service.ProcessType == ProcessTypeID.Interface)
				{
					ConfigStore.Instance.SetRegItem(producer, "Parameters", "ZENworksLogging", zenLevel.ToString());
				}
			}
			ReadZENworksLoggingFromRegistry(zenLevel);
			return bShutdown;
		}

		/// <summary>
		/// Writes all of the values to the registry
		/// </summary>
		/// <param name="writeAllValues">Write all values - Server agent needs this to display all values with blank keys</param>
		public virtual void SaveToRegistry(bool writeAllValues)
		{
			// Only the service process persists settings; in any other process this returns
			// without writing.
			if (Service.ProcessType != ProcessTypeID.Service)
			{
				return;
			}

			ConfigStore.Instance.ClearRegOwner(null, "Log");
			// DefaultSeverity is written only when forced or when it is not Normal.
			if (writeAllValues || m_defaultSeverity != LogSeverity.Normal)
				ConfigStore.Instance.SetRegItem((Event.IEventProducer)null, "Log", "DefaultSeverity", m_defaultSeverity.ToString());

			foreach (Key key in keyList)
			{
				if (key.Category != LogCat.None)
				{
					// Unless writeAllValues is set, a category is written only when it differs
					// from its Key default and, for keys with RegDefaultValue, also from
					// m_defaultSeverity. Example: General (RegDefaultValue, default Normal) at
					// Information, with m_defaultSeverity Information, is skipped, while EventBus
					// at Information is written.
					if (writeAllValues || ((!key.RegDefaultValue || m_defaultSeverity != _SeverityLevel[(int)key.Category]) && key.DefaultValue != _SeverityLevel[(int)key.Category]))
						ConfigStore.Instance.SetRegItem((Event.IEventProducer)null, "Log", key.SubKey, _SeverityLevel[(int)key.Category].ToString());
				}
			}

			// The switch is written only when tracing is on; when it is off, no value is written
			// here.
			if (DBGTraceLogging)
			{
				ConfigStore.Instance.SetRegItem((Event.IEventProducer)null, "Log", Dbg_Log_Tracing_Name, true);
			}
		}

		/// <summary>
		/// Uses the Key default both for a missing value and for one that does not parse. For keys
		/// with RegDefaultValue, the result is capped at m_defaultSeverity. With a default of
		/// Normal, a stored value above Normal by enum value becomes Normal, so the category logs
		/// at least what the default level logs.
		/// </summary>
		protected LogSeverity ReadRegistryValue(Key key)
		{
			ConfigStore.Instance.RegistryRefresh(null, "Log", key.SubKey);
			string value = ConfigStore.Instance.Item("Log", key.SubKey, key.DefaultValue.ToString());

			LogSeverity severity = ParseSeverity(value, key.DefaultValue);
			// log severity can not be smaller (showing entries that are not normal) than the default severity... 
			// e.g. per service, you cannot see more information than was defined for the service
			if (key.RegDefaultValue && severity > m_defaultSeverity)
			{
				severity = m_defaultSeverity;
			}		
			return severity;
		}

		/// <summary>
		/// Reloads every setting under m_monitor and sets DisplayHeader when any threshold or the
		/// minimum level changes.
		/// </summary>
		public virtual void ReadRegistry()
		{
			lock (m_monitor)
			{
				ConfigStore.Instance.RegistryRefresh(null, "Log", "DefaultSeverity");
				string value = ConfigStore.Instance.Item("Log", "DefaultSeverity", m_defaultSeverity.ToString());

				LogSeverity defaultSeverity = ParseSeverity(value, LogSeverity.Normal);
				// A stored default is accepted only when its enum value is below Verbose;
				// otherwise m_defaultSeverity keeps its current value, which the constructor sets
				// to Normal.
				if (defaultSeverity <= (LogSeverity.Verbose - 1))
				{
					m_defaultSeverity = defaultSeverity;
				}

				// keyList is static, so this sets the None entry's default for every manager
				// instance, and slot 0 of _SeverityLevel mirrors the default severity. The loop
				// below skips None.
				keyList[0].DefaultValue = m_defaultSeverity;
				_SeverityLevel[0] = m_defaultSeverity;

				foreach (Key key in keyList)
				{
					if (key.Category != LogCat.None)
					{
						LogSeverity oldValue = _SeverityLevel[(int)key.Category];

						LogSeverity newValue = _SeverityLevel[(int)key.Category] = ReadRegistryValue(key);

						if (oldValue != newValue)
							DisplayHeader = true;
					}
				}

				// Off when not configured, and always forced on in debug builds regardless of the
				// registry.
				DBGTraceLogging = ConfigStore.Instance.ConfigBool("Log", Dbg_Log_Tracing_Name, false);
				if (Build.IsDebug() == true)
				{
					DBGTraceLogging = true;
				}

				ConfigStore.Instance.RegistryRefresh(null, "Log", "MinimumLevel");
				// The current MinimumLoggingLevel is the fallback when the value is missing, and
				// an unparsable value becomes Verbose.
				value = ConfigStore.Instance.Item("Log", "MinimumLevel", MinimumLoggingLevel.ToString());

				LogSeverity minimumLevel = ParseSeverity(value, LogSeverity.Verbose);

				if (MinimumLoggingLevel != minimumLevel)
				{
					DisplayHeader = true;
				}

				MinimumLoggingLevel = minimumLevel;
			}

			// Runs after m_monitor is released; ReadZENworksLoggingFromRegistry takes the lock
			// itself.
			SyncWithZENworksLogging(null);	// just the severity
		}
		/// <summary>
		/// Accepts either an integer or a severity name. An integer at or below UseDefault, or
		/// above DebugAlways, is replaced by defaultValue, so the numeric path never returns
		/// UseDefault. A name has surrounding and inner spaces removed before the lookup, so "
		/// Display Always " is searched as "DisplayAlways".
		/// </summary>
		protected LogSeverity ParseSeverity(string value, LogSeverity defaultValue)
		{
			int v;
			if (int.TryParse(value, out v))
			{
				if (v <= (int)LogSeverity.UseDefault || v > (int)LogSeverity.DebugAlways)
					v = (int)defaultValue;
				return (LogSeverity)v;
			}

			return (LogSeverity)(TagList.Find(LogEventArgs.LogSeverityTagList, value.Trim().Replace(" ", ""), (int)defaultValue));
		}

		public virtual string Header
		{
			get { return String.Empty; }
		}

		/// <summary>
		/// Formats only when arguments are given, so a message with braces and no args passes
		/// through unchanged. If String.Format throws, the result is the raw format followed by
		/// each argument, and severity is set to Verbose with logStack set so that DoWrite records
		/// the stack.
		/// </summary>
		protected virtual string GetMessage(ILogSource obj, ref LogSeverity severity, ref bool logStack, string format, params object[] args)
		{
			string ret = format;
			try
			{
				if (args != null && args.Length != 0)
				{
					ret = String.Format(format, args);
				}
			}
			catch (Exception e)
			{
				e.DoNothing();
				ret = String.Format("string.Format error: fmt: {0}", format);
				foreach (var o in args)
				{
					// Each argument is appended inside its own try, so one failing ToString does
					// not stop the rest.
					try
					{
						ret += ", " + (o ?? "(null)");
					}
					catch (Exception e2)
					{
						e2.DoNothing();
					}

					severity = LogSeverity.Verbose;
					logStack = true;
				}
			}
			return ret;
		}

		/// -------------------------------------------------------
		/// <summary>
		/// Look for Log Categories that are selected by user
		/// </summary>
		/// -------------------------------------------------------
		private void GetFilterLogCategories()
		{
			// Reads the FilterLogs multi-string and maps each entry to a LogCat by a
			// case-sensitive name comparison over the values 0 to 100. Any non-empty list turns
			// filtering on even if no entry matches, and in that case IsLogable rejects every
			// entry. A name listed twice makes Add throw; the catch then ends processing, so later
			// names are left out.
			bool bFoundIt = false;

			try
			{
				// Read the Registry to get values of Categories.
				List<string> KeyValueAdded = ReadMultiStringRegistry(Microsoft.Win32.Registry.LocalMachine, @"Software\Novell-DALTALIX\Log", "FilterLogs", "Agent.ZAuditDriver", out bFoundIt);

				if (KeyValueAdded.Count > 0)
				{
					m_bUserFilteredLogs = true;

					// Let's process the keys.
					foreach (string sCategoryKeyAdded in KeyValueAdded)
					{
						for (int iLogCat = 0; iLogCat <= 100; iLogCat++)
						{
							string sLogCategoryName = Enum.GetName(typeof(LogCat), iLogCat);

							if (string.Compare(sCategoryKeyAdded, sLogCategoryName) == 0)
							{								
								// Logcat is being checked with the help of dictionary that
								// will be used through entire life cycle of this component.								
								m_dictFilteredLogCat.Add(sLogCategoryName, iLogCat);

							}
						}
					}
				}

			}
			catch (Exception e)
			{
				e.DoNothing();
			}
		}
		/// <summary>
		/// Bring the value from Registry
		/// </summary>
		private List<string> ReadMultiStringRegistry(Microsoft.Win32.RegistryKey registryKeyPath, string sRegistryKey, string sRegistryValue, string sValueToRead, out bool bFoundIt)
		{
			// Returns every string in the value, or an empty list when the key or value is missing
			// or is not a multi-string. In those cases GetValue gives null or a non-array, and the
			// resulting exception is swallowed.
			List<string> sRetValue = new List<string>();

			bool bRetValue = false;

			try
			{
				using (Microsoft.Win32.RegistryKey kLocalKey = registryKeyPath.OpenSubKey(sRegistryKey, false))
				{
					if (kLocalKey != null)
					{
						// Read the value.
						foreach (var sVal in ((string[])kLocalKey.GetValue(sRegistryValue)))
						{
							sRetValue.Add(sVal);

							if (sVal.IndexOf(sValueToRead) > 0)
							{
								bRetValue = true;
							}
						}
					}
				}
			}
			catch (NullReferenceException e)
			{
				e.DoNothing();
			}
			catch (Exception e)
			{
				e.DoNothing();
			}

			bFoundIt = bRetValue;

			return sRetValue;
		}





		/// <summary>
		/// The checks run in a fixed order: user filter, sensitivity, DisplayAlways, DebugOnly,
		/// DebugAlways, then the threshold. The filter accepts an entry if either category is
		/// listed, and an exception while filtering counts as a rejection. DisplayAlways bypasses
		/// the threshold but not the filter or sensitivity. Only cat1's threshold is compared: an
		/// entry passes when its severity is not below that threshold by enum value.
		/// </summary>
		public virtual bool IsLogable(LogSeverity severity, LogCat cat1, LogCat cat2, eSensitivity sLevel)
		{
			bool bServerLogging = false;
			// When the user has selected categories, only entries of those categories are logged.
			try
			{
			if (m_bUserFilteredLogs == true)
			{
				if (m_dictFilteredLogCat.ContainsValue((int)(cat1)) || m_dictFilteredLogCat.ContainsValue((int)(cat2)))
				{
					bServerLogging = true;					
				}
			}
			else
			{
				// No filter set: nothing is filtered out.
				bServerLogging = true;
			}
			}
			catch (Exception e)
			{
				e.DoNothing();
			}

			if (bServerLogging == false)
				return false; 

			if (sLevel > Sensitivity)
				return false;

			if (severity == LogSeverity.DisplayAlways)
			{
				return true;
			}

			if (severity == LogSeverity.DebugOnly    // devlogs
				&& AllowDebugOnly == false)
			{
				return false;
			}

			// A DebugAlways entry that is not allowed is not rejected here; it falls through to
			// the threshold check.
			if (severity == LogSeverity.DebugAlways
				&& AllowDebugAlways == true)
			{
				return true;
			}

			if (Severity(cat1) > severity)
				return false;

			return true;
		}

		/// <summary>
		/// buffer must be non-null once the entry passes IsLogable, since its Length is read next.
		/// Position columns are shown only when the data is longer than one row. The text becomes
		/// "message: dump", and GetMessage may change severity and logStack after the filter has
		/// already passed.
		/// </summary>
		public virtual void WriteBuffer(LogSeverity severity, LogCat cat, eSensitivity sensitivity, byte[] buffer, string format, params object[] args)
		{
			if (IsLogable(severity, cat, LogCat.None, sensitivity) == false)
				return;

			HexStringBuilder hexBuilder = new HexStringBuilder();
			hexBuilder.DisplayPosition = buffer.Length > hexBuilder.ColumnWidth;
			hexBuilder.Add(buffer);

			bool logStack = false;
			string sMsg = GetMessage(null, ref severity, ref logStack, format, args);
			sMsg = String.Format("{0}: {1}", sMsg, hexBuilder.Dump());

			LogEventArgs e = new LogEventArgs()
			{
				Category = cat,
				Sensitivity = sensitivity,
				Severity = severity,
				Message = sMsg,
				LogStack = logStack
			};
			DoWrite(e);
		}

		/// <summary>
		/// Works like the category overload, but filters on both of the source's categories and
		/// records the source on the event.
		/// </summary>
		public virtual void WriteBuffer(LogSeverity severity, ILogSource source, eSensitivity sensitivity, byte[] buffer, string format, params object[] args)
		{
			if (IsLogable(severity, source.LCat, source.LCat2, sensitivity) == false)
				return;

			HexStringBuilder hexBuilder = new HexStringBuilder();
			hexBuilder.DisplayPosition = buffer.Length > hexBuilder.ColumnWidth;
			hexBuilder.Add(buffer);

			bool logStack = false;
			string sMsg = GetMessage(source, ref severity, ref logStack, format, args);
			sMsg = String.Format("{0}: {1}", sMsg, hexBuilder.Dump());

			LogEventArgs e = new LogEventArgs()
			{
				LogObject = source,
				Category = source.LCat,
				Category2 = source.LCat2,
				Sensitivity = sensitivity,
				Severity = severity,
				Message = sMsg,
				LogStack = logStack
			};
			DoWrite(e);
		}

		/// <summary>
		/// Overloads without a sensitivity use Normal, while the ILogSource ones use the source's
		/// own Sensitivity. All of them route through OnWrite with bSystem false.
		/// </summary>
		public virtual void Write(LogSeverity severity, LogCat category, string message, params object[] messageArgs)
		{
			OnWrite(false, severity, null, category, eSensitivity.Normal, null, message, messageArgs);
		}
		public virtual void Write(LogSeverity severity, LogCat category, Exception exception, string message, params object[] messageArgs)
		{
			OnWrite(false, severity, null, category, eSensitivity.Normal, exception, message, messageArgs);
		}

		public virtual void Write(LogSeverity severity, LogCat category, eSensitivity sensitivity, string message, params object[] messageArgs)
		{
			OnWrite(false, severity, null, category, sensitivity, null, message, messageArgs);
		}
		public virtual void Write(LogSeverity severity, LogCat category, eSensitivity sensitivity, Exception exception, string message, params object[] messageArgs)
		{
			OnWrite(false, severity, null, category, sensitivity, exception, message, messageArgs);
		}

		public virtual void Write(LogSeverity severity, ILogSource source, string message, params object[] messageArgs)
		{
			OnWrite(false, severity, source, source.LCat, source.Sensitivity, null, message, messageArgs);
		}
		public virtual void Write(LogSeverity severity, ILogSource source, Exception exception, string message, params object[] messageArgs)
		{
			OnWrite(false, severity,source, source.LCat, source.Sensitivity, exception, message, messageArgs);
		}

		public virtual void Write(LogSeverity severity, ILogSource source, eSensitivity sensitivity, string message, params object[] messageArgs)
		{
			OnWrite(false, severity, source, source.LCat, sensitivity, null, message, messageArgs);
		}

		public virtual void Write(LogSeverity severity, ILogSource source, eSensitivity sensitivity, Exception exception, string message, params object[] messageArgs)
		{
			OnWrite(false, severity, source, source.LCat, sensitivity, exception, message, messageArgs);
		}
		/// <summary>
		/// The event is used as given: only the filter is applied, with no formatting and no
		/// severity change from GetMessage.
		/// </summary>
		public virtual void Write(LogEventArgs e)
		{
			if (IsLogable(e.Severity, e.Category, e.Category2, e.Sensitivity) == false)
				return;

			DoWrite(e);
		}

		/// <summary>
		/// Uses the same routing as Write, but marks the event as a system event.
		/// </summary>
		public virtual void SystemWrite(LogSeverity severity, LogCat category, string message, params object[] messageArgs)
		{
			OnWrite(true, severity, null, category, eSensitivity.Normal, null, message, messageArgs);
		}
		public virtual void SystemWrite(LogSeverity severity, LogCat category, Exception exception, string message, params object[] messageArgs)
		{
			OnWrite(true, severity, null, category, eSensitivity.Normal, exception, message, messageArgs);
		}

		public virtual void SystemWrite(LogSeverity severity, LogCat category, eSensitivity sensitivity, string message, params object[] messageArgs)
		{
			OnWrite(true, severity, null, category, sensitivity, null, message, messageArgs);
		}
		public virtual void SystemWrite(LogSeverity severity, LogCat category, eSensitivity sensitivity, Exception exception, string message, params object[] messageArgs)
		{
			OnWrite(true, severity, null, category, sensitivity, exception, message, messageArgs);
		}

		public virtual void SystemWrite(LogSeverity severity, ILogSource source, string message, params object[] messageArgs)
		{
			OnWrite(true, severity, source, source.LCat, source.Sensitivity, null, message, messageArgs);
		}
		public virtual void SystemWrite(LogSeverity severity, ILogSource source, Exception exception, string message, params object[] messageArgs)
		{
			OnWrite(true, severity, source, source.LCat, source.Sensitivity, exception, message, messageArgs);
		}

		public virtual void SystemWrite(LogSeverity severity, ILogSource source, eSensitivity sensitivity, string message, params object[] messageArgs)
		{
			OnWrite(true, severity, source, source.LCat, sensitivity, null, message, messageArgs);
		}

		public virtual void SystemWrite(LogSeverity severity, ILogSource source, eSensitivity sensitivity, Exception exception, string message, params object[] messageArgs)
		{
			OnWrite(true, severity, source, source.LCat, sensitivity, exception, message, messageArgs);
		}
		
		/// <summary>
		/// With no source, category1 decides the filtering and the event's category. With a source,
		/// category1 is ignored and the source's LCat and LCat2 are used instead. GetMessage may
		/// alter severity after IsLogable passed, so the stored severity can differ from the one
		/// that was checked.
		/// </summary>
		protected virtual void OnWrite(bool bSystem, LogSeverity severity, ILogSource source, LogCat category1, eSensitivity sensitivity, Exception exception, string message, params object[] args)
		{
			if (source == null)
			{
				if (IsLogable(severity, category1, LogCat.None, sensitivity) == true)
				{
					bool logStack = false;
					string sMsg = GetMessage(source, ref severity, ref logStack, message, args);
					if (sMsg != null)
					{
						LogEventArgs e = new LogEventArgs()
						{
							SystemEvent = bSystem,
							Category = category1,
							Sensitivity = sensitivity,
							Severity = severity,
							Message = sMsg,
							LogStack = logStack,
							Exception = exception
						};
						DoWrite(e);
					}
				}
			}
			else
			{
				if (IsLogable(severity, source.LCat, source.LCat2, sensitivity) == true)
				{
					bool logStack = false;
					string sMsg = GetMessage(source, ref severity, ref logStack, message, args);
					if (sMsg != null)
					{
						LogEventArgs e = new LogEventArgs()
						{
							LogObject = source,
							SystemEvent = bSystem,
							Category = source.LCat,
							Category2 = source.LCat2,
							Sensitivity = sensitivity,
							Severity = severity,
							Message = sMsg,
							LogStack = logStack,
							Exception = exception
						};
						DoWrite(e);
					}
				}
			}
		}
		/// <summary>
		/// Debug and release builds always allow DebugOnly entries; other builds need the
		/// LogDebugOnly setting, which defaults to off.
		/// </summary>
		protected virtual bool AllowDebugOnly
		{
			get
			{
				if (Build.IsDebug() || Build.IsRelease())
					return true;
				return ConfigStore.Instance.ConfigBool("Debug", "LogDebugOnly", false);
			}
		}

		/// <summary>
		/// The same rule applies to DebugAlways entries, but here the setting defaults to on.
		/// </summary>
		protected virtual bool AllowDebugAlways
		{
			get
			{
				if (Build.IsDebug() || Build.IsRelease())
					return true;
				return ConfigStore.Instance.ConfigBool("Debug", "LogDebugAlways", true);
			}
		}


		/// <summary>
		/// Serialized by m_logMonitor, separate from m_monitor, so writing does not hold the
		/// settings lock. A recorded stack takes precedence over method info, which is gathered
		/// only when RecordMethodInfo is on.
		/// </summary>
		protected virtual void DoWrite(LogEventArgs e)
		{
			lock (m_logMonitor)
			{
				if (e.LogStack == true)
				{
					e.RecordStack();
				}
				else if (RecordMethodInfo == true)
				{
					e.GetExecutingMethodInfo(3);
				}

				m_logger.Log(this, e);
			}
		}

		public virtual void Attach(ILog observer)
		{
			throw new NotImplementedException("Log Mgr Base: Attach");
		}

		public virtual void Detach(ILog observer)
		{
			throw new NotImplementedException("Log Mgr Base: Detach");
		}

		public virtual void LogException(ILog observer)
		{
		}

		/// <summary>
		/// Describes one category's registry value. SubKey names it, and DefaultValue is both the
		/// fallback and the value SaveToRegistry omits. RegDefaultValue caps the value at the
		/// default severity on read, and UseZENLogging makes the category follow the central level.
		/// </summary>
		[System.Diagnostics.DebuggerDisplay("{SubKey},{Category},{DefaultValue},{RegDefaultValue},{UseZENLogging}")]
		protected class Key
		{
			public Key(LogCat cat, string subKey, bool regDefaultValue, LogSeverity defaultValue, bool zenLogging)
			{
				Category = cat;
				SubKey = subKey;
				DefaultValue = defaultValue;
				RegDefaultValue = regDefaultValue;
				UseZENLogging = zenLogging;
			}

			public LogCat Category { get; private set; }
			public string SubKey { get; private set; }
			public LogSeverity DefaultValue { get; internal set; }
			public bool RegDefaultValue { get; private set; }
			public bool UseZENLogging { get; private set; }
		}

		/// <summary>
		/// Shared by all instances, it drives registry reading, saving, category names and the ZEN
		/// level mapping. ReadRegistry expects the None entry at index 0.
		/// </summary>
		protected static readonly Key[] keyList = new Key[] { 
			new Key(LogCat.None, "None", false, LogSeverity.Normal, false),
			new Key(LogCat.General, "General", true, LogSeverity.Normal, true),
			new Key(LogCat.EventBus, "EventBus", false, LogSeverity.Normal, false),
			new Key(LogCat.ReportBus, "ReportBus", false, LogSeverity.Normal, false),
			new Key(LogCat.Component, "Component", true, LogSeverity.Normal, true),
			new Key(LogCat.Location, "Location", true, LogSeverity.Normal, true),
			new Key(LogCat.Volume, "Volume", true, LogSeverity.Normal, false),
			new Key(LogCat.Policy, "Policy", true, LogSeverity.Normal, true),
			new Key(LogCat.Adapter, "Adapter", true, LogSeverity.Normal, false),
			new Key(LogCat.Template, "Template", false, LogSeverity.Normal, false),
			new Key(LogCat.Firewall, "Firewall", true, LogSeverity.Normal, false),
			new Key(LogCat.Reporting, "Reporting", true, LogSeverity.Normal, false),
			new Key(LogCat.BlockedPackets, "BlockedPackets", false, LogSeverity.Normal, false),
			new Key(LogCat.Ses, "Ses", true, LogSeverity.Normal, false),
			new Key(LogCat.MSEncryption, "MSEncryption", true, LogSeverity.Normal, false),
			new Key(LogCat.Portal, "Portal", true, LogSeverity.Normal, false),
			new Key(LogCat.Hardware, "Hardware", true, LogSeverity.Normal, false),
			new Key(LogCat.FirewallDriver, "FirewallDriver", false, LogSeverity.Normal, false),
			new Key(LogCat.FSFDDriver, "FSFDDriver", false, LogSeverity.Normal, false),
			new Key(LogCat.TDIDriver, "TDIDriver", false, LogSeverity.Normal, false),
			new Key(LogCat.SesDriver, "SesDriver", false, LogSeverity.Normal, false),
			new Key(LogCat.WiFiDriver, "WiFiDriver", false, LogSeverity.Normal, false),
			new Key(LogCat.CSD, "CSD", true, LogSeverity.Normal, true),
			new Key(LogCat.User, "User", true, LogSeverity.Normal, false),
			new Key(LogCat.UserComment, "UserComment", false, LogSeverity.Normal, true),
			new Key(LogCat.WiFi, "WiFi", true, LogSeverity.Normal, false),
			new Key(LogCat.DFAC, "DFAC", true, LogSeverity.Normal, false),
			new Key(LogCat.NAC, "NAC", true, LogSeverity.Normal, false),
			new Key(LogCat.VPN, "VPN", true, LogSeverity.Normal, false),
			new Key(LogCat.USB, "USB", true, LogSeverity.Normal, false),
			new Key(LogCat.ProcessDriver, "ProcessDriver", false, LogSeverity.Normal, false),
			new Key(LogCat.Process, "Process", true, LogSeverity.Normal, false),
			new Key(LogCat.Device, "Device", true, LogSeverity.Normal, false),
			new Key(LogCat.Integrity, "Integrity", true, LogSeverity.Normal, false),
			new Key(LogCat.ZidPortal, "ZidPortal", true, LogSeverity.Normal, true),
			new Key(LogCat.ZID, "ZID", true, LogSeverity.Normal, true),
			new Key(LogCat.Session, "Session", true, LogSeverity.Normal, true),
			new Key(LogCat.WiFiMonitor, "WiFiMonitor", true, LogSeverity.Normal, false),
			new Key(LogCat.Store, "Store", false, LogSeverity.Normal, false),
			new Key(LogCat.Secure, "Secure", false, LogSeverity.Normal, false),
			new Key(LogCat.UserPortal, "UserPortal", true, LogSeverity.Information, false),
			new Key(LogCat.AppControl, "AppControl", true, LogSeverity.Normal, false),
			new Key(LogCat.Script, "Script", true, LogSeverity.Fatal, false),
			new Key(LogCat.ScriptError, "ScriptError", true, LogSeverity.Fatal, false),
			new Key(LogCat.ScriptTrace, "ScriptTrace", true, LogSeverity.Fatal, false),
			new Key(LogCat.AllowedPackets, "AllowedPackets", true, LogSeverity.Normal, false),
			new Key(LogCat.ActivityPackets, "ActivityPackets", true, LogSeverity.Normal, false),
			new Key(LogCat.Threads, "Threads", true, LogSeverity.Normal, false),
			new Key(LogCat.Transactions, "Transactions", true, LogSeverity.Normal, false),
			new Key(LogCat.FDE, "FDE", true, LogSeverity.Normal, true),
			new Key(LogCat.RegistryWatcher, "RegistryWatcher", true, LogSeverity.Normal, false),
			new Key(LogCat.DALTALIXDacDriver, "DALTALIXDacDriver", true, LogSeverity.Normal, false),
		};

		/// <summary>
		/// Created once per application domain when the class is first used, so every manager there
		/// shares the same value.
		/// </summary>
		public static readonly System.Guid LogicalLogID = System.Guid.NewGuid();

		protected LogSeverity	m_defaultSeverity;
		
		/// <summary>
		/// m_monitor guards the severity state, and m_logMonitor serializes DoWrite.
		/// </summary>
		protected object		m_monitor = new object();
		protected object		m_logMonitor = new object();

		protected ILog		m_logger;
		
		// Category list, used in filtering feature - at providers.
		private Dictionary<string, int>	m_dictFilteredLogCat = new Dictionary<string, int>();
		/// <summary>
		/// Set only in the constructor; when it is true, IsLogable accepts only entries whose
		/// category value is in m_dictFilteredLogCat.
		/// </summary>
		private bool		m_bUserFilteredLogs;
	}
}
