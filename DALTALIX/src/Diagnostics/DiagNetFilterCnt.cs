/*
 * Counts the installed network filter drivers from the registry, logs every value found for each
 * one, and compares the count with the configured maximum number of filters. FilterCheck does the
 * registry work and reports each line through its LogMessageCB delegate. DiagNetFilterCnt wires
 * that delegate to RecordMessage, which appends to a static text buffer. After the check, work
 * wraps the whole buffer in an XML area document. It then either returns that document through the
 * request event in display mode or saves it as an XML file in the diagnostics directory. The check
 * only reads the registry; all of its findings end up as lines in that buffer.
 */
using System;
using System.Xml;
using DALTALIX.Interfaces;
using DALTALIX.Native.Win32;
using DALTALIX.Primitives;
using DALTALIX.Utilities;
using Microsoft.Win32;

namespace DALTALIX.Diagnostics
{
    /// <summary>
    /// Network Filter count
    /// </summary>
    class FilterCheck
    {
        /// <summary>
        /// Optional message sink. When it is null, LogWriter drops every message, so Check can run
        /// without a listener.
        /// </summary>
        public LogWriterDelegate LogMessageCB;

        private void LogWriter(string format, params object[] args)
        {
            if (LogMessageCB != null)
            {
                LogMessageCB(format, args);
            }
        }

        /// <summary>
        /// Reads the maximum, counts the Ndi entries under each subkey of the network class key,
        /// and then tests whether the count leaves enough free slots. Every exception inside is
        /// caught and logged, so registry errors do not escape from Check.
        /// </summary>
        public void Check()
        {

            LogWriter("{0}", "checking network filter drive list");
            //Check the network filter drivers list here. 

            string maxStr = "";
            // -1 marks "not set" and matches the default passed to GetRegistryInt below.
            int maxFilters = -1;

            try
            {
                using (RegistryKey netRegKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Network", false))
                {
                    maxFilters = RegHelper.GetRegistryInt(netRegKey.Name, "maxnumfilters", -1);
                    if (maxFilters != -1)
                    {
                        maxStr = string.Format("Current Maximum Filters is: {0}", maxFilters.ToString());
                    }
                    else
                    {
                        maxStr = string.Format("Current Maximum Filters is: empty");
                        // An absent value is treated as 8 for the capacity test below, while the
                        // log line still reports it as empty.
                        maxFilters = 8;
                    }
                    LogWriter("{0}", maxStr);
                }

                int numFilterDrivers = 0;
                // OpenSubKey returns null for a missing key. If this key or the one above is
                // missing, the member access throws and the outer catch logs it, so the count and
                // the capacity test are skipped.
                using (RegistryKey netKey = Registry.LocalMachine.OpenSubKey("system\\currentcontrolset\\control\\network\\{4d36e974-e325-11ce-bfc1-08002be10318}", false))
                {
                    foreach (string keyName in netKey.GetSubKeyNames())
                    {
                        try
                        {
                            // Each entry is reopened by its full path. An exception here is caught
                            // per entry, so one unreadable entry does not stop the scan of the
                            // others.
                            using (RegistryKey childnetKey = Registry.LocalMachine.OpenSubKey("system\\currentcontrolset\\control\\network\\{4d36e974-e325-11ce-bfc1-08002be10318}\\" + keyName, false))
                            foreach (string childKeyName in childnetKey.GetSubKeyNames())
                            {
                                // Only a child named Ndi, compared without regard to case, marks
                                // the entry as a filter candidate; other children are ignored.
                                if (string.Compare(childKeyName, "Ndi", true) == 0)
                                {
                                    try
                                    {
                                        using (RegistryKey granChildNetKey = Registry.LocalMachine.OpenSubKey("system\\currentcontrolset\\control\\network\\{4d36e974-e325-11ce-bfc1-08002be10318}\\" + keyName + "\\" + childKeyName, false))
                                        {
                                        if (granChildNetKey == null)
                                        {
                                            // Moves on to the next child key name of the same
                                            // entry.
                                            continue;
                                        }
                                        // A missing FilterType value leaves filterType at 0, which
                                        // passes the >= 0 test, so that Ndi key is still counted.
                                        // The cast expects an int. A value of another kind throws
                                        // before the counter is incremented, and the general catch
                                        // below logs it without counting the entry.
                                        int filterType = 0;
                                        object filterObj = granChildNetKey.GetValue("FilterType");
                                        if (filterObj != null)
                                        {
                                            filterType = (int)filterObj;
                                        }
                                        if (filterType >= 0)
                                        {
                                            numFilterDrivers++;
                                            string value = "";
                                            foreach (string grandChildKeyValueName in granChildNetKey.GetValueNames())
                                            {
                                                // Multi-string values are logged one line per
                                                // element; values of every other kind are logged
                                                // through ToString.
                                                if (granChildNetKey.GetValueKind(grandChildKeyValueName) == RegistryValueKind.MultiString)
                                                {
                                                    string[] filterArray = ((string[])granChildNetKey.GetValue(grandChildKeyValueName));
                                                    for (int i = 0; i < filterArray.Length; i++)
                                                    {
                                                        LogWriter("{0}", "Network filter info ----> " + grandChildKeyValueName + " -- " + filterArray[i]);
                                                    }
                                                }
                                                else
                                                {
                                                    object tempValue = granChildNetKey.GetValue(grandChildKeyValueName);
                                                    value = tempValue.ToString();
                                                    if (grandChildKeyValueName == "TimeStamp")
                                                    {
                                                        long fileTime = 0;
                                                        // The raw TimeStamp bytes are passed to the kernel
                                                        // SystemTimeToFileTime wrapper. The resulting file
                                                        // time is read as UTC so the log shows a readable
                                                        // date instead of the byte array.
                                                        DALTALIX.Native.Win32.kernel.SystemTimeToFileTime((byte[])tempValue, ref fileTime);
                                                        DateTime date = DateTime.FromFileTimeUtc(fileTime);

                                                        LogWriter("{0}", "Network filter info ----> " + grandChildKeyValueName + " -- " + date.ToString());
                                                    }
                                                    else
                                                    {
                                                        LogWriter("{0}", "Network filter info ----> " + grandChildKeyValueName + " -- " + value);
                                                    }
                                                }
                                            }
                                            // After the Ndi values, the values of the parent entry
                                            // key are logged too, with InstallTimeStamp converted
                                            // the same way.
                                            foreach (string childKeyValueName in childnetKey.GetValueNames())
                                            {
                                                if (childnetKey.GetValueKind(childKeyValueName) == RegistryValueKind.MultiString)
                                                {
                                                    string[] filterArray = ((string[])childnetKey.GetValue(childKeyValueName));
                                                    for (int i = 0; i < filterArray.Length; i++)
                                                    {
                                                        LogWriter("{0}", "Network Filter info ----> " + childKeyValueName + " -- " + filterArray[i]);
                                                    }
                                                }
                                                else
                                                {
                                                    object tempValue = childnetKey.GetValue(childKeyValueName);
                                                    value = tempValue.ToString();

                                                    if (childKeyValueName == "InstallTimeStamp")
                                                    {
                                                        long fileTime = 0;
                                                        DALTALIX.Native.Win32.kernel.SystemTimeToFileTime((byte[])tempValue, ref fileTime);
                                                        DateTime date = DateTime.FromFileTimeUtc(fileTime);

                                                        LogWriter("{0}", "Network filter info ----> " + childKeyValueName + " -- " + date.ToString());
                                                    }
                                                    else
                                                    {
                                                        LogWriter("{0}", "Network filter info ----> " + childKeyValueName + " -- " + value);
                                                    }
                                                }
                                            }
                                            // The empty line separates one filter entry from the
                                            // next in the output.
                                            LogWriter("{0}", "");
                                        }
                                        }
                                    }
                                    catch (NullReferenceException ex)
                                    {
                                        // Null reference errors while reading one Ndi key are
                                        // caught here without being logged, for example a
                                        // non-multi-string value that GetValue returns as null.
                                        // The scan then continues with the next key.
                                        string err = "Exception reading the child network filter list. Null since not found.  Exception is: " + ex.ToString();
                                    }
                                    catch (Exception ex)
                                    {
                                        string err = "Exception reading the child network filter list: " + ex.ToString();
                                        LogWriter("{0}", err);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            string err = "Exception reading the sub network filter list: " + ex.ToString();
                            LogWriter("{0}", err);
                        }
                    }
                }                

                LogWriter("{0}", "Total number of filter drivers found is: " + numFilterDrivers.ToString());

                // orgMaxFilters keeps the value from before any adjustment. Editions at or below
                // WindowsServer2008 in eOSVersion order need one free slot beyond the count; the
                // others need two. For example, with a maximum of 8 and 7 drivers, the first group
                // has 7 + 1 = 8 <= 8 and so has room. The second group has 7 + 2 = 9 > 8, so the
                // proposed maximum becomes 10.
                int orgMaxFilters = maxFilters;
                bool bChangeRegistry = false;
                if (Primitives.OS.Edition <= eOSVersion.WindowsServer2008) // Windows XP or Win 2k3
                {
                    if ((numFilterDrivers + 1) <= maxFilters)
                    {
                        string val = "XP or Win2k3 - maxnumfilters has room for install to continue: " + maxFilters.ToString();
                        LogWriter("{0}", val);
                    }
                    else
                    {
                        bChangeRegistry = true;
                        maxFilters = Math.Max(orgMaxFilters + 1, numFilterDrivers + 1);
                    }
                }
                else
                {
                    if ((numFilterDrivers + 2) <= maxFilters)
                    {
                        string val = "Windows Vista or newer - maxnumfilters has room for install to continue: " + maxFilters.ToString();
                        LogWriter("{0}", val);
                    }
                    else
                    {
                        bChangeRegistry = true;
                        maxFilters = Math.Max(maxFilters + 2, numFilterDrivers + 2);
                    }
                }
                if (bChangeRegistry)
                {
                    // The proposed maximum is compared with the hard cap for the edition: 11 for
                    // the first group, 14 for the others. For example, a first-group maximum of 11
                    // proposes 12, which exceeds 11, so a message is logged and Check returns.
                    if (Primitives.OS.Edition <= eOSVersion.WindowsServer2008)
                    {
                        if (maxFilters > 11)
                        {
                            string val = "Not enough filter driver slots available to install.  Maximum is 11 and trying to do: " + maxFilters.ToString();
                            LogWriter("{0}", val);
                            return;
                        }
                    }
                    else
                    {
                        if (maxFilters > 14)
                        {
                            string val = "Not enough filter driver slots available to install.  Maximum is 14 and trying to do: " + maxFilters.ToString();
                            LogWriter("{0}", val);
                            return;
                        }
                    }
                }
                else
                {
                    // The current value is logged as unchanged only when no increase was proposed.
                    string val = "Leaving MaxFilterCount value at: " + maxFilters.ToString();
                    LogWriter("{0}", val);
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-entry handlers, such as a missing top-level
                // key, so that Check returns normally.
                string err = "Exception reading the network filter list: " + ex.ToString();
                LogWriter("{0}", err);
            }
        }
    }

    public class DiagNetFilterCnt : DiagProcess
    {
 
        DiagSettings m_settings;
        /// <summary>
        /// One static buffer is shared by every instance and every run in the process.
        /// RecordMessage is static so that it can write to it.
        /// </summary>
        static System.Text.StringBuilder output = new System.Text.StringBuilder();

        public DiagNetFilterCnt(DiagSettings settings, ComponentManagerAbstract mgr, DALTALIX.Event.IEventProducer producer, DALTALIX.Event.XmlEvent eventArg)
            : base(mgr, producer, eventArg)
        {
            this.m_settings = settings;
        }

        public override string ObjectName
        {
            get
            {
                return base.ObjectName + ": " + FileName;
            }
        }

        public string FileName
        {
            get { return "Network Filter Count"; }
        }

        /// <summary>
        /// Processes the DiagNetFilterCnt object
        /// </summary>
        /// <param name="mgr">Thread manager responsible for running the thread</param>
        /// <param name="obj">Thread data</param>
        public override void work(ComponentManagerAbstract mgr, object obj, DALTALIXThread threadInfo)
        {
            // A new FilterCheck is created for each run. Subscribing RecordMessage routes every
            // line it logs into the shared buffer.
            FilterCheck check = new FilterCheck();
            check.LogMessageCB += RecordMessage;
            lock (output)
            try
            {
                output.Length = 0;
                check.Check();
            }
            catch (Exception ex)
            {
                // In display mode the failure text is written to "Network Filter Count.txt" in the
                // diagnostics directory; otherwise it goes to the service log as an error.
                if (Display)
                {
                    System.Text.StringBuilder message = new System.Text.StringBuilder();
                    message.AppendFormat("{0} failed: general catch, {1}", ObjectName, ex.ToString());
                    Helper.WriteUTF8File(Helper.MakeFilePath(FileName + ".txt", Service.Directories.DiagPath), message.ToString());
                }
                else
                {
                    Service.Log.Write(Log.LogSeverity.Error, this, ex, "DiagNetFilterCnt - Failed");
                }
            }
            finally
            {
                // The finally block always publishes whatever the buffer holds, so a partial log
                // is still delivered after a failure.
                XmlDocument outputdoc;
                XmlNode outputnode;
                XmlHelper.CreateAreaDocument("Diagnostics", FileName, out outputdoc, out outputnode);
                XmlHelper.AddElement("Information", output.ToString(), outputnode, null);
                if (Display)
                {
                    // base.work is called only in the file-writing branch below, not in this
                    // display branch.
                    m_event.applied(m_producer, this, m_event, XmlHelper.FormatOutput(outputdoc), true);
                }
                else
                {
                    // The file name is FileName plus ".xml", which places it next to the other
                    // diagnostic files.
                    Helper.WriteUTF8File(Helper.MakeFilePath("Network Filter Count" + ".xml", Service.Directories.DiagPath), XmlHelper.FormatOutput(outputdoc));
                    base.work(mgr, obj, threadInfo);
                }
            }
            return;
        }

        private static void RecordMessage(string format, params object[] args)
        {
            // Each call adds the formatted text and then a line break, so every LogWriter call
            // becomes one line. With the "{0}" format and a single argument, the text is copied as
            // is.
            output.AppendFormat(format, args);
            output.AppendLine();
        }
    }
}
