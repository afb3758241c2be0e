/*
 * Sends trace output to the tool's log. Every message written to this listener goes to
 * CleanupTool.LogWriter with a "CORE: " prefix. A message that starts with '[' is treated as a
 * bracketed core record and flattened to three of its fields before it is logged. A record that
 * cannot be parsed this way is logged unchanged.
 */
using DALTALIX;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZENworksCleanupTool
{
    internal class LogTraceListener : System.Diagnostics.TraceListener
    {


        public override void Write(string message)
        {

            // A null message becomes empty, so neither the '[' test nor the log call ever sees
            // null.
            message = message ?? "";

            //Log file messages coming from core take a look into the build log
            if (message.Length > 0 && message[0] == '[')
            {
                //[Process][Id: 4/0004][Dce][SensitiveLog][Time: 02-26-2018 16:10:09 Local: 02-26-2018 11:10:09][Resolution:7ms][Category:1][Level:0][Tid=10][FileName=Persist\XmlTraceListenerX.cs, FuncName=Write, LineNo=94][Reason=Generic]Path is c:\Windows\FSFD\Novell\ZCM\data\ZfSvcUi.log, text: 2/26/2018 11:10:09 AM [DCE:DiscoverySplitter.FetchProperties:TP:MIS] - <Idle> Discovering properties [Control thread]
                string[] tokens = message.Split(new char[] { ']' }, StringSplitOptions.RemoveEmptyEntries);
                // Splitting on ']' with empty entries dropped leaves each token with its leading
                // '['. A record with fewer than 13 tokens throws IndexOutOfRangeException, which
                // the catch swallows, so the message stays as it came in.
                try
                {
                    //remove the time from the sensitive messages - their time would be for the time they were
                    //re-printed from memory, not the time they were created. the time is in the custom message, so 
                    //those logs don't need to be confused since they show the timestamp anyway
                    if (Build.IsObfuscated() && tokens[0].ToLower().Contains("sensitive") && tokens[8].Contains("<"))
                        tokens[8] = tokens[8].Remove(tokens[8].IndexOf('<'));

                    //edit log message to flatten it and remove unneeded data
                    //DCE:  [FileName=ZFUManager\DiscoverySplitter.cs, FuncName=FetchProperties, LineNo=215][Reason=Generic]Path is c:\Windows\FSFD\Novell\ZCM\data\ZfSvcUi.log, text: 2/26/2018 11:10:09 AM [DCE:DiscoverySplitter.FetchProperties:TP:MIS] - <Idle> Discovering properties [Control thread]
                    message = String.Format("{0}: {1} [{2}]", tokens[2].Substring(1).Trim(), tokens[8].Substring(1).Trim(), tokens[12].Substring(1).Trim());
                }
                catch (Exception e)
                {
                    // Parse failures are ignored on purpose, so a malformed record is still logged
                    // in raw form.
                    e.DoNothing();
                }

            }

            CleanupTool.LogWriter("CORE: {0}", message);
        }

        public override void WriteLine(string message)
        {
            // WriteLine adds no newline of its own, so both calls produce the same log entry.
            Write(message);
        }

    }
}
