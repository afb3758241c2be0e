/*
 * Turns a command-line invocation into a registered command and runs it in the right place.
 * ProcessCommandLine creates a handler. Load fills and registers the command table, and in the
 * Engine process it first sets up directories, logging, libraries and configuration. IssueCommand
 * then chooses local, session, service or stand-alone execution, and Unload unregisters the table.
 * Handlers check argument counts and security tokens, then either change Service.Settings directly
 * or post OpEvents to the service and wait for a reply. Supporting code wraps help text, writes
 * USB and storage XML reports, checks uninstall passwords, builds cleanup keys and collects a
 * diagnostics package.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using DALTALIX.Auth;
using DALTALIX.Base;
using DALTALIX.Collections.Generic;
using DALTALIX.Store;
using DALTALIX.Diagnostics;
using DALTALIX.DriverIO;
using DALTALIX.DriverIO.WiFi;
using DALTALIX.DriverIO.FileSystem;
using DALTALIX.Event;
using DALTALIX.IOWrapper;
using DALTALIX.Log;
using DALTALIX.Native;
using DALTALIX.Portal;
using DALTALIX.Resource.Properties;
using DALTALIX.FDE;
using DALTALIX.USB;
using DALTALIX.Volumes;
using DiagnosticProcess = DALTALIX.Diagnostics.DiagProcess;

namespace DALTALIX.Engine.Management
{
    /// <summary>
    /// Implements IEventProducer so handlers can pass this as the event source when they post
    /// OpEvents or wait for responses. Its ProcessType is fixed by the constructor and decides four
    /// things: what Load initialises, what Unload tears down, whether Producer returns this, and
    /// whether VerifySecurityToken may fall back to an override test. Several handlers branch on
    /// the static Service.ProcessType instead, so the two can differ.
    /// </summary>
    public class LocalCommandHandler : IEventProducer, IComponentBase, ILogSource
    {
        /// <summary>
        /// Column width for help descriptions and headers. DisplayWrapped passes it to WordWrap, so
        /// no listing line holds more than 70 characters of text, not counting its prefix.
        /// leadingPad indents command names and header text by three spaces.
        /// </summary>
        private const int wrapAt = 70;
        private const string leadingPad = "   ";
        /// <summary>
        /// Engine assembly, cached by the first successful LoadEngineAssembly call and shared by
        /// LoadUSBCache and LoadVolumeCache. It stays null after a failed load, so the next cache
        /// load tries again. engineAssemblyPath holds the path last attempted and is used only in
        /// log messages.
        /// </summary>
        Assembly engineAssembley;
        private string engineAssemblyPath = string.Empty;

        private const string FILE_OPTION = "File=";

        /// <summary>
        /// Event identifier passed as the first argument of every OpEvent built here, whether the
        /// event is posted directly or through WaitForResponseEvent.
        /// </summary>
        private const long OperationRequest = 19;
        /// <summary>
        /// Passed to WaitForResponseEvent. SpinWaitDefault is the last argument everywhere.
        /// EncryptionDetails also passes SpinWaitOperation in the slot that other handlers fill
        /// with int.MaxValue, and its remount wait passes SpinWaitDefault in both slots.
        /// </summary>
        private const int SpinWaitDefault = 100;
        private const int SpinWaitOperation = 30;
        /// <summary>
        /// Namespace given to every report element that USBReport, StorageReport and the list
        /// helpers add. SchemaInstanceNS carries the type attribute that marks each ESMReport as
        /// either a USB or a storage report.
        /// </summary>
        private const string ReportingNS = "http://www.novell.com/XSD/DALTALIX/Reporting";
        private const string SchemaInstanceNS = "http://www.w3.org/2001/XMLSchema-instance";
        /// <summary>
        /// Well-known SID of the Everyone group. Each report file gets a read-allow entry for it
        /// after being written, and Load uses it as the fallback for the Debug/LogAuthGroupSID
        /// audit-group setting.
        /// </summary>
        private const string EveryoneSid = "S-1-1-0";
        /// <summary>
        /// Password filter identifiers passed to the Settings password lookups. The has-a-password
        /// checks here use UninstallPwdOverAllConfig1 alone, or FDEUninstallPwdOverAllConfig for
        /// FDE. Validation adds UninstallPwd and Config_1_UninstallPwd to the filter, so passwords
        /// stored under those tags are also accepted.
        /// </summary>
        private const string UninstallPwdOverAllConfig1 = "759527E8B0D4412BA45B19A15181002C";
        private const string UninstallPwd = "F831CAA6-4291-4AC8-A092-F4A37BC8A599";
        private const string Config_1_UninstallPwd = "E0ED3A34-4E5F-4CC7-ABED-7B7F52642032";
        private const string FDEUninstallPwdOverAllConfig = "6C10BBBD13B9491BAD53D2AF83586118";
        /// <summary>
        /// Section and key read from TaggedDataStore to get the zone id that cleanup keys are built
        /// and checked against. A stored value equal to BadZoneId, compared ignoring case, is
        /// treated the same as no zone id.
        /// </summary>
        private const string LocationManager = "LocationManager";
        private const string ZoneIDNode = "ZoneID";
        private const string BadZoneId = "BadZoneId";
        /// <summary>
        /// Default and lower bound, in minutes, for the admin-uninstall window. AdminUninstall
        /// replaces a missing or smaller value with this one.
        /// </summary>
        private const int AdminUninstallMinutes = 5;

        /// <summary>
        /// Command table built by Load and registered with Service.Management. Unload unregisters
        /// it when it is not null.
        /// </summary>
        private CmdLineItem[] mCommands;

        /// <summary>
        /// Per-instance guards so that LoadLocalSettings and LoadTaggedDataStore each read at most
        /// once. They are set even when the read fails, so a failed read is not repeated within the
        /// same handler.
        /// </summary>
        bool bLocalSettingsLoaded;
        bool bLocalTaggedDataLoaded;

        /// <summary>
        /// Lets EncryptionDetails rerun itself once when its first answer is NotEncrypted. This
        /// class never clears it, so on a given handler instance only the first such result
        /// triggers a rerun.
        /// </summary>
        bool runningAgain;

        /// <summary>
        /// Comparison used by List.Sort in DisplayCmdDescriptions. It orders commands by name
        /// ignoring case, using culture-aware comparison, so help listings are alphabetical however
        /// names are capitalised.
        /// </summary>
        private int CompareCmdItemList(CmdLineItem itemA, CmdLineItem itemB)
        {
            return string.Compare(itemA.Command, itemB.Command, true);
        }

        /// <summary>
        /// Registers placeholder entries with no handler; they exist only so their names and
        /// descriptions appear in help. CommandHelpHandler calls this on every help request.
        /// Repeated names in the combined list are collapsed later by ShouldCommandBeDisplayed,
        /// which keeps only the first entry per name. These entries have an empty Help string, so
        /// they never get detailed per-command help.
        /// </summary>
        private void AddHelpOnlyCommands()
        {
            // These commands are actually handled from the applications main parameters
            // parsing inside of RemoteAdmin or AgentMain only to be serviced
            // by the engine and aren't actual commands in the list so
            // we need to use these place holder commands with all the descriptions
            // to insure the help works properly. They will not be issued.
            CmdLineItem[] help = new CmdLineItem[]
            {
                new CmdLineItem("override", CmdFlags.HelpOnly, null,false, true,
                    Resources.HELP_OVERRIDE_DESC, string.Empty),
                new CmdLineItem("overrideCancel", CmdFlags.HelpOnly, null,false, true,
                    Resources.HELP_CANCEL_OVERRIDE_DESC, string.Empty),
                new CmdLineItem("stop", CmdFlags.HelpOnly, null,false, false,
                    "Stops DALTALIXService.", string.Empty),
                new CmdLineItem("test", CmdFlags.HelpOnly, null,false, false,
                    "Generates output for automation testing.", string.Empty),
                new CmdLineItem("location", CmdFlags.HelpOnly, null,false, true,
                    Resources.HELP_LOCATION_DESC, string.Empty),
                new CmdLineItem("loadPolicy", CmdFlags.HelpOnly, null,false, false,
                    "Loads the specified xml policy file.", string.Empty),
                new CmdLineItem("logWatcher", CmdFlags.HelpOnly, null,false, false,
                    "Launches the logwatch dialog.", string.Empty),
                new CmdLineItem("diagnosticsCancel", CmdFlags.HelpOnly, null, false, true,
                    Resources.HELP_CANCEL_DIAGNOSTICS_DESC,
                    string.Empty),
                new CmdLineItem("engineGC", CmdFlags.HelpOnly, null, false, false,
                    "Runs the garbage collector in the service process.",
                    string.Empty),
                new CmdLineItem("memUsage", CmdFlags.HelpOnly, null, false, true,
                    Resources.HELP_MEM_USAGE_DESC,
                    string.Empty),
                new CmdLineItem("supportCancel", CmdFlags.HelpOnly, null, false, true,
                    Resources.HELP_SUPPORT_CANCEL_DESC,
                    string.Empty),
                new CmdLineItem("supportRemoveKey", CmdFlags.HelpOnly, null, false, true,
                    Resources.HELP_SUPPORT_KEY_REMOVE_DESC,
                    string.Empty),
                new CmdLineItem("scriptLoad", CmdFlags.HelpOnly, null, false, false,
                    "Loads the specified Endpoint Security script.",
                    string.Empty),
                new CmdLineItem("scriptUnload", CmdFlags.HelpOnly, null, false, false,
                    "Removes a previously loaded Endpoint Security script.",
                    string.Empty),
                new CmdLineItem("scriptTrigger", CmdFlags.HelpOnly, null, false, false,
                    "Triggers the specified Endpoint Security script.",
                    string.Empty),
                new CmdLineItem("scriptTerminate", CmdFlags.HelpOnly, null, false, false,
                    "Terminates the specified Endpoint Security script.",
                    string.Empty),
                new CmdLineItem("regExerciser", CmdFlags.HelpOnly, null, false, false,
                    "Starts a registry stress test.",
                    string.Empty),
                new CmdLineItem("regExerciserStop", CmdFlags.HelpOnly, null, false, false,
                    "Stops a registry stress test.",
                    string.Empty),
                new CmdLineItem("validateStore", CmdFlags.HelpOnly, null, false, false,
                    "Check/repair store relationships",
                    string.Empty),

            };
            // Requires Service.Management to be set already. Load sets it in the Engine and
            // Management processes before the table is used; any other process type must have set
            // it beforehand.
            Service.Management.Register(help);
        }

        /// <summary>
        /// Linear search, ignoring case, that returns the first item whose Command matches cmd, or
        /// null when none does.
        /// </summary>
        private CmdLineItem Find(List<CmdLineItem> list, string cmd)
        {
            foreach (CmdLineItem item in list)
            {
                if (string.Compare(item.Command, cmd, true) == 0)
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Handles ? in three shapes. With no argument it prints the command list. With one
        /// argument, that argument is a security token, the word min, or a command name. With two
        /// arguments, a token is followed by a command name. A valid token unlocks commands not
        /// marked DisplayAlways. Anything that matches nothing ends in the short list with a
        /// not-found notice, including a known command hidden without a token. The exit code is 0
        /// in every case.
        /// </summary>
        int CommandHelpHandler(string[] argv)
        {
            // Three facts drive the outcome: whether the first argument verified as a token,
            // whether min was requested, and whether any help text was produced.
            bool securityTokenCheckOk = false;
            bool minimum = false;
            bool foundIt = false;

            // Placeholder entries are registered before listing, so their descriptions appear
            // alongside the real commands.
            AddHelpOnlyCommands();

            if (argv.Length >= 2)
            {
                // The first argument counts as a token only if VerifySecurityToken accepts it.
                // Otherwise it may still be min or a command name further down.
                if (VerifySecurityToken(argv[1]))
                {
                    securityTokenCheckOk = true;
                }

                if (Build.IsObfuscated() == false)
                {
                    // When obfuscated always display full descriptions of commands
                    if (string.Compare("min", argv[1], true) == 0)
                    {
                        minimum = true;
                    }
                }
            }

            // Listing branch, taken for ? alone, ? with a valid token, or ? min. For ? followed by
            // any other single word (token and min both false), control falls to the next branch,
            // which treats the word as a command name.
            if ((argv.Length == 1) || ((argv.Length == 2) && (securityTokenCheckOk || minimum)))
            {
                bool tokenCheckSkipped = false;
                // tokenCheckSkipped becomes DisplayCmdDescriptions' minimum flag, limiting the
                // list to DisplayAlways commands. It is set when min was requested, or when the
                // build check is true and no valid token was given. With no argument and the build
                // check false, the full list is printed.
                if ((Build.IsObfuscated() && (securityTokenCheckOk == false)) || minimum)
                {
                    tokenCheckSkipped = true;
                }

                // Output is written only in the Engine and Remote process types, but foundIt is
                // set anyway, so other process types print nothing and also skip the fallback
                // listing.
                if (Service.ProcessType == ProcessTypeID.Engine || Service.ProcessType == ProcessTypeID.Remote)
                {
                    Console.Write(DisplayCmdDescriptions(tokenCheckSkipped).ToString());
                }

                foundIt = true;
            }
            else if ((argv.Length == 2) || ((argv.Length == 3) && securityTokenCheckOk))
            {
                // Per-command help: the last argument is the command name, as in ? report or ?
                // <token> report. Without a valid token, ShouldCommandBeDisplayed runs in minimum
                // mode, so only DisplayAlways commands reveal their detailed help.
                List<string> completeList = new List<string>();
                List<CmdLineItem> cmds = Commands.Instance.List();
                foreach (CmdLineItem cmd in cmds)
                {
                    // Only entries flagged HelpOnly with a non-empty Help string qualify. The
                    // first qualifying entry whose name matches, ignoring case, is printed, and
                    // the loop stops there.
                    if ((((int)cmd.Flags) & ((int)CmdFlags.HelpOnly)) != 0)
                    {
                        if (!string.IsNullOrEmpty(cmd.Help))
                        {
                            if (string.Compare(argv[argv.Length - 1], cmd.Command, true) == 0)
                            {
                                if (ShouldCommandBeDisplayed(cmd, !securityTokenCheckOk, completeList))
                                {
                                    DisplayCommandHelp(cmd);
                                    foundIt = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }


            // Fallback for every request that produced nothing: the short listing of DisplayAlways
            // commands only, preceded by the not-found notice.
            if (foundIt == false)
            {
                Console.Write(DisplayCmdDescriptions(true, true).ToString());
            }

            return 0;
        }

        /// <summary>
        /// Appends one listing entry: three spaces, the name, an asterisk when the item is not
        /// DisplayAlways, and a newline. Then come the description wrapped at 70 columns with a tab
        /// before each line, and a blank line. Example: a non-DisplayAlways item named stop prints
        /// as '   stop*' followed by its tab-indented description.
        /// </summary>
        private void FormatDescription(CmdLineItem item, StringBuilder builder)
        {
            builder.Append(leadingPad);
            builder.Append(item.Command);
            if (item.DisplayAlways == false)
            {
                builder.Append("*");
            }
            builder.Append(Environment.NewLine);
            DisplayWrapped(true, item.Description, wrapAt, builder);
            builder.Append(Environment.NewLine);
        }

        /// <summary>
        /// Chooses the line prefixes for the four-argument overload: a tab before every wrapped
        /// line when indent is true, and nothing otherwise.
        /// </summary>
        private void DisplayWrapped(bool indent, string source, int wrapSize, StringBuilder builder)
        {
            if (indent)
            {
                string lead = string.Format("\t");
                DisplayWrapped(lead, lead, source, wrapSize, builder);
            }
            else
            {
                DisplayWrapped(string.Empty, string.Empty, source, wrapSize, builder);
            }
        }

        /// <summary>
        /// Wraps source with WordWrap and appends each resulting line plus a newline, with lead
        /// before the first line and lead2 before the rest. Different prefixes give hanging
        /// indents. In the asterisk footnote, '   * ' starts the first line and five spaces align
        /// the continuation lines under its text. An empty source appends nothing.
        /// </summary>
        private void DisplayWrapped(string lead, string lead2, string source, int wrapSize, StringBuilder builder)
        {
            List<string> wrapList;
            WordWrap(source, wrapSize, out wrapList);

            bool firstTime = true;
            foreach (string str in wrapList)
            {
                if (firstTime)
                {
                    builder.Append(lead);
                }
                else
                {
                    builder.Append(lead2);
                }
                firstTime = false;
                builder.Append(str);
                builder.Append(Environment.NewLine);
            }
        }

        /// <summary>
        /// Sends every item through FormatDescription, which is where the asterisk marker for items
        /// that are not DisplayAlways is added.
        /// </summary>
        private void DisplayDescription(CmdLineItem item, StringBuilder builder)
        {
            if (item.DisplayAlways == true)
            {
                FormatDescription(item, builder);
            }
            else
            {
                FormatDescription(item, builder);
            }
        }

        /// <summary>
        /// Decides whether a command appears in a listing. Only HelpOnly entries are candidates,
        /// and only the first entry seen for a name counts. The name is recorded in completeList
        /// even when minimum hides it, so a later entry with the same name also stays hidden. In
        /// minimum mode only DisplayAlways entries are shown; otherwise every candidate is. Entries
        /// without HelpOnly are neither shown nor recorded.
        /// </summary>
        private bool ShouldCommandBeDisplayed(CmdLineItem cmd, bool minimum, List<string> completeList)
        {
            bool display = false;

            if ((((int)cmd.Flags) & ((int)CmdFlags.HelpOnly)) != 0)
            {
                if (StringListHelper.InList(completeList, cmd.Command))
                {
                    // This command is already in the list
                    return false;
                }

                if (minimum)
                {
                    if (cmd.DisplayAlways == true)
                    {
                        display = true;
                    }
                }
                else
                {
                    display = true;
                }

                completeList.Add(cmd.Command);
            }
            return display;
        }

        /// <summary>
        /// Builds the listing text in this order: an optional not-found notice, then a header
        /// formatted with the executable's file name without extension, then the ? entry, then each
        /// displayable command in case-insensitive alphabetical order. In full mode a footnote
        /// explaining the asterisk follows. A ? entry must be registered, which Load does, because
        /// its Command is read without a null check.
        /// </summary>
        private StringBuilder DisplayCmdDescriptions(bool minimum, bool commandNotFound = false)
        {
            List<string> completeList = new List<string>();

            StringBuilder convert = new StringBuilder();
            // The not-found notice comes first and is wrapped with the same three-space indent as
            // the header.
            if (commandNotFound)
            {
                convert.AppendLine();
                string notFount = string.Format(Resources.HELP_NOT_FOUND);
                DisplayWrapped(leadingPad, leadingPad, notFount, wrapAt, convert);
            }

            // The header shows the running executable's name without its extension, so the usage
            // text matches whatever the binary is called.
            string exeName = Path.GetFileNameWithoutExtension(Application.ExecutablePath);

            convert.AppendLine();
            string help = string.Format(Resources.HELP_QUESTION_HEADER, exeName);
            DisplayWrapped(leadingPad, leadingPad, help, wrapAt, convert);

            convert.AppendLine();

            List<CmdLineItem> cmds = Commands.Instance.List();

            // Sorting gives alphabetical order. ? is pulled forward separately below, so its place
            // in the sorted list does not matter.
            cmds.Sort(CompareCmdItemList);

            // When the first command in the list is a question mark (?), we want
            // that to be displayed first to make it pretty
            CmdLineItem queItem = Find(cmds, "?");
            DisplayDescription(queItem, convert);
            // Recording ? here makes ShouldCommandBeDisplayed skip it in the loop, so it is
            // printed exactly once, at the top, whatever the minimum setting.
            completeList.Add(queItem.Command);

            foreach (CmdLineItem cmd in cmds)
            {
                if (ShouldCommandBeDisplayed(cmd, minimum, completeList) == true)
                {
                    DisplayDescription(cmd, convert);
                }
            }

            // The asterisk footnote appears only in full mode; minimum mode lists only
            // DisplayAlways commands, which carry no asterisk.
            if (minimum == false)
            {
                convert.AppendLine();
                DisplayWrapped("   * ", "     ", "Commands with asterisk will not be shown in obfuscated build unless a security token is provided", wrapAt, convert);
            }

            return convert;
        }

        /// <summary>
        /// Splits text into lines of at most width characters. Text is first cut at
        /// Environment.NewLine. Each piece is then broken at the last whitespace that fits, found
        /// by BreakLine, or hard-cut at width when a word is longer, and whitespace after each
        /// break is dropped. An empty piece, such as between two consecutive newlines, yields an
        /// empty string. A width below 1 returns the whole text as one entry. Example, width 11:
        /// 'hello world foo' gives 'hello world' and 'foo'.
        /// </summary>
        public static void WordWrap(string text, int width, out List<string> wrapList)
        {
            wrapList = new List<string>();
            if (width < 1)
            {
                wrapList.Add(text);
                return;
            }

            int start = 0, end;
            // start always marks the beginning of an unprocessed piece. A trailing newline ends
            // the loop without adding an empty entry, so 'abc' followed by a newline yields just
            // 'abc'.
            while (start < text.Length)
            {
                int crlf = text.IndexOf(Environment.NewLine, start);
                if (crlf == -1)
                {
                    end = crlf = text.Length;
                }
                else
                {
                    end = crlf + Environment.NewLine.Length;
                }

                if (crlf > start)
                {
                    do
                    {
                        int len = crlf - start;
                        // The piece is longer than width here, so crlf - start exceeds width, and
                        // start + width is a valid index for BreakLine to inspect.
                        if (len > width)
                        {
                            len = BreakLine(text, start, width);
                        }

                        // Each chunk is taken from start. Afterwards start points just past the
                        // chunk, at the whitespace where BreakLine chose to break.
                        wrapList.Add(text.Substring(start, len));
                        start += len;

                        // Trim whitespace following break
                        while (start < crlf && char.IsWhiteSpace(text[start]))
                        {
                            start++;
                        }
                    } while (crlf > start);
                }
                else
                {
                    // An empty piece between newlines keeps a blank line in the output.
                    wrapList.Add(string.Empty);
                }

                // Moves to just after the newline, or to the end of the text for the last piece.
                start = end;
            }
        }


        /// <summary>
        /// Returns how many characters from pos make the next line, at most max. It scans back for
        /// whitespace from pos + max, the first character that would not fit; if there is none it
        /// cuts at max. Otherwise it steps back over the whitespace run and returns the length up
        /// to the last non-whitespace character. Example: 'ab cdefgh' with max 4 finds the space at
        /// 2 and returns 2. If the only whitespace is at pos itself it returns 0; WordWrap then
        /// adds an empty line and skips the whitespace.
        /// </summary>
        private static int BreakLine(string text, int pos, int max)
        {
            // Find last whitespace
            int i = max;
            while (i >= 0 && !char.IsWhiteSpace(text[pos + i]))
            {
                i--;
            }

            // Nothing was found
            if (i < 0)
            {
                return max;
            }

            // Back up to last non-whitespace character
            while (i >= 0 && char.IsWhiteSpace(text[pos + i]))
            {
                i--;
            }

            // Return length of line
            return i + 1;
        }

        /// <summary>
        /// Prints a command's detailed help. Each line of Help is split into segments at '%'
        /// characters. Marker segments set a column, and text segments are laid out from that
        /// column, so one help line can become several console lines with aligned columns. Text
        /// goes through AppendFormat with the executable name as {0}, so literal braces in help
        /// text must be doubled. Every output line is indented by two spaces.
        /// </summary>
        private void DisplayCommandHelp(CmdLineItem command)
        {
            string exeName = Path.GetFileNameWithoutExtension(Application.ExecutablePath);
            List<string> lines;
            SplitIntoLines(command.Help, out lines);
            Console.WriteLine();

            foreach (string line in lines)
            {
                List<string> cmdList;
                SplitIntoCommands(line, out cmdList);

                List<StringBuilder> lineList = new List<StringBuilder>();
                // lineList starts empty for each help line, so columns are laid out independently
                // per line. The result can be several console lines.
                ProcessHelpCommandList(lineList, 0, 0, cmdList, exeName);

                foreach (StringBuilder sb in lineList)
                {
                    Console.WriteLine("  " + sb.ToString());
                }
            }
        }

        /// <summary>
        /// Recursively lays out segments, starting from index cmdCnt. A segment starting with '%'
        /// sets the column pos from the number after it. A text segment is wrapped to 75 - pos
        /// characters; piece n goes onto line n after that line is padded with spaces up to pos,
        /// and pieces beyond the existing lines start new lines. A line already longer than pos
        /// gets no padding. Example: '%2', '-q', '%10', then a 100-character description puts -q at
        /// column 2 and the description from column 10, wrapped at 65.
        /// </summary>
        private static void ProcessHelpCommandList(List<StringBuilder> lineList, int pos, int cmdCnt, List<string> cmdList, string exeName)
        {
            if (cmdList.Count <= cmdCnt)
            {
                return;
            }

            const char prefix = '%';

            if (cmdList[cmdCnt].StartsWith(prefix.ToString()))
            {
                int newPos;
                // TryParse sets newPos to 0 on failure, so a malformed marker such as %x moves the
                // column back to 0.
                int.TryParse(cmdList[cmdCnt].Substring(1), out newPos);
                pos = newPos;
            }
            else
            {
                List<string> strings;
                // Once pos reaches 75 the width drops below 1 and WordWrap returns the segment
                // unwrapped. Wrapping measures the text before {0} is replaced, so lines that
                // contain it can end up longer than the width.
                LocalCommandHandler.WordWrap(cmdList[cmdCnt], 75 - pos, out strings);

                int indx = 0;
                foreach (StringBuilder builder in lineList)
                {
                    if (indx >= strings.Count)
                    {
                        break;
                    }

                    // Padding with spaces brings the line to column pos, so each wrapped piece
                    // starts at the same column.
                    if (builder.Length < pos)
                    {
                        while (builder.Length < pos)
                        {
                            builder.Append(" ");
                        }
                    }

                    builder.AppendFormat(strings[indx], exeName);
                    indx++;
                }

                // Pieces beyond the lines that already exist start new lines, padded the same way,
                // so later columns on the same help line can still add to them.
                if (strings.Count > lineList.Count)
                {
                    // more lines to get
                    for (int add = lineList.Count; add < strings.Count; add++)
                    {
                        StringBuilder builder = new StringBuilder();

                        if (builder.Length < pos)
                        {
                            while (builder.Length < pos)
                            {
                                builder.Append(" ");
                            }
                        }

                        builder.AppendFormat(strings[add], exeName);
                        lineList.Add(builder);
                    }
                }
            }
            ProcessHelpCommandList(lineList, pos, ++cmdCnt, cmdList, exeName);
        }

        /// <summary>
        /// Splits a help line into alternating text and column markers. Each '%' switches between
        /// the two, and marker segments are returned with a leading '%'. Example: '%2%-q%10%Quiet'
        /// gives '%2', '-q', '%10', 'Quiet', and 'abc%5%def' gives 'abc', '%5', 'def'. Two adjacent
        /// '%' characters produce an empty segment and still switch the mode.
        /// </summary>
        private static void SplitIntoCommands(string text, out List<string> cmdList)
        {
            const string prefix = "%";

            int start = 0, end;
            bool skip = false;
            bool findPct = false;

            cmdList = new List<string>();
            while (start < text.Length)
            {
                // crlf here holds the position of the next '%', not of a line break.
                int crlf = text.IndexOf(prefix, start);
                if (crlf == -1)
                {
                    end = crlf = text.Length;
                }
                else
                {
                    findPct = true;
                    end = crlf + prefix.Length;
                    // A '%' at the very start produces no empty first segment. The mode switches
                    // to marker and scanning resumes just after it.
                    if (start == 0)
                    {
                        skip = true;
                        start = end;
                        continue;
                    }
                }

                if (crlf > start)
                {
                    int len = crlf - start;
                    if (skip)
                    {
                        cmdList.Add("%" + text.Substring(start, len));
                    }
                    else
                    {
                        cmdList.Add(text.Substring(start, len));
                    }
                }
                else
                {
                    cmdList.Add(string.Empty);
                }

                // findPct stays true once any '%' has been seen, so every later segment boundary
                // flips between text and marker.
                if (findPct)
                {
                    skip = !skip;
                }

                start = end;
            }
        }

        /// <summary>
        /// Splits text at Environment.NewLine. An empty line becomes a single space so it still
        /// prints as a blank help line, and a trailing newline adds no entry.
        /// </summary>
        private static void SplitIntoLines(string text, out List<string> lineList)
        {
            lineList = new List<string>();
            int start = 0, end;
            while (start < text.Length)
            {
                int crlf = text.IndexOf(Environment.NewLine, start);
                if (crlf == -1)
                {
                    end = crlf = text.Length;
                }
                else
                {
                    end = crlf + Environment.NewLine.Length;
                }

                if (crlf > start)
                {
                    int len = crlf - start;
                    lineList.Add(text.Substring(start, len));
                }
                else
                {
                    lineList.Add(" ");
                }

                start = end;
            }
        }

        /// <summary>
        /// Loads the engine DLL from the path that Service.Directories reports, so Directories must
        /// already be set; Load does this in the Engine process. Any failure, including a missing
        /// file or an unset Directories, is logged and gives null.
        /// </summary>
        Assembly LoadEngineAssembly()
        {
            try
            {
                engineAssemblyPath = Service.Directories.GetExecFilePath("DALTALIXEngine.dll");

                Service.Log.Write(LogSeverity.Notice, this as ILogSource, "Loading Assembly: {0}", engineAssemblyPath);
                return Assembly.LoadFile(engineAssemblyPath);
            }
            catch (Exception ex)
            {
                Service.Log.Write(LogSeverity.Error, this as ILogSource, ex, "Load failed from assembly: {0}", engineAssemblyPath);
            }

            return null;
        }

        /// <summary>
        /// Ensures Service.USBCache exists and refreshes it. On first use the engine assembly is
        /// loaded and the cache type is created by name through reflection. Assembly.CreateInstance
        /// returns null for an unknown type name, which ends as GeneralFailure, as does an invalid
        /// cast or any other exception. A FileNotFoundException returns FileNotFound. Once a cache
        /// exists, every call refreshes its device list, so reports see the devices present now.
        /// </summary>
        int LoadUSBCache()
        {
            if (Service.USBCache == null)
            {
                // The assembly is loaded lazily and the same instance is kept for LoadVolumeCache.
                if (engineAssembley == null)
                {
                    engineAssembley = LoadEngineAssembly();
                }

                if (engineAssembley == null)
                {
                    Service.Log.Write(LogSeverity.Error, this as ILogSource, "Returning General Failure error");
                    return (int)Error.GeneralFailure;
                }

                try
                {
                    // ensure the type is loaded
                    typeof(IUSBCache).ToString();
                    Service.USBCache = (DALTALIX.USB.IUSBCache)engineAssembley.CreateInstance("DALTALIX.Engine.USB.USBCacheSA");
                }
                catch (FileNotFoundException fn)
                {
                    // this is ok, means an older agent is not loading the engine (ZA does not for SEF agent)
                    fn.DoNothing();
                    Service.Log.Write(LogSeverity.Error, this as ILogSource, "Load of {0} failed, assembly not found: {1}, group not required", typeof(DALTALIX.USB.IUSBCache), engineAssemblyPath);
                    return (int)Error.FileNotFound;
                }
                catch (Exception ex)
                {
                    Service.Log.Write(LogSeverity.Error, this as ILogSource, ex, "Load of {0} failed from assembly: {1}", typeof(DALTALIX.USB.IUSBCache), engineAssemblyPath);
                }

                if (Service.USBCache == null)
                {
                    return (int)Error.GeneralFailure;
                }
            }

            // The refresh runs on every call, including when the cache already existed, on a
            // DALTALIXThread named after the cache.
            DALTALIXThread zt = new DALTALIXThread("USBCache");
            Service.USBCache.UpdateList(null, zt, true);

            return (int)Error.Success;
        }

        /// <summary>
        /// Same steps as LoadUSBCache, for Service.VolumeCache. It shares the cached engine
        /// assembly, so StorageReport loads the DLL at most once when it needs both caches.
        /// </summary>
        int LoadVolumeCache()
        {
            if (Service.VolumeCache == null)
            {
                if (engineAssembley == null)
                {
                    engineAssembley = LoadEngineAssembly();
                }

                if (engineAssembley == null)
                {
                    Service.Log.Write(LogSeverity.Error, this as ILogSource, "Returning General Failure error");
                    return (int)Error.GeneralFailure;
                }

                try
                {
                    // ensure the type is loaded
                    typeof(IVolumeCache).ToString();
                    Service.VolumeCache = (DALTALIX.Volumes.IVolumeCache)engineAssembley.CreateInstance("DALTALIX.Engine.VolumeCacheSA");
                }
                catch (FileNotFoundException fn)
                {
                    // this is ok, means an older agent is not loading the engine (ZA does not for SEF agent)
                    fn.DoNothing();
                    Service.Log.Write(LogSeverity.Error, this as ILogSource, "Load of {0} failed, assembly not found: {1}, group not required", typeof(DALTALIX.Volumes.IVolumeCache), engineAssemblyPath);
                    return (int)Error.FileNotFound;
                }
                catch (Exception ex)
                {
                    Service.Log.Write(LogSeverity.Error, this as ILogSource, ex, "Load of {0} failed from assembly: {1}", typeof(DALTALIX.Volumes.IVolumeCache), engineAssemblyPath);
                }

                if (Service.VolumeCache == null)
                {
                    return (int)Error.GeneralFailure;
                }
            }

            DALTALIXThread zt = new DALTALIXThread("VolumeCache");
            Service.VolumeCache.UpdateList(null, zt, true);

            return (int)Error.Success;
        }

        /// <summary>
        /// Adds a listName element with one elemName child per language string, carrying its lcid
        /// and value. A language attribute is added only when the lcid is listed in
        /// ZESCONST.SupportedLanguages. An empty list adds nothing and returns null; a null list is
        /// not accepted.
        /// </summary>
        private XmlNode LangListToXml(XmlNode parent, string listName, string elemName, List<LangString> langList)
        {
            XmlNode reportList = null;
            if (langList.Count > 0)
            {
                reportList = XmlHelper.AddElement(listName, null, parent, ReportingNS);
                foreach (LangString str in langList)
                {
                    XmlNode reportList1 = XmlHelper.AddElement(elemName, null, reportList, ReportingNS);
                    XmlHelper.AddAttributeAsInt("lcid", str.langID, reportList1);
                    XmlHelper.AddAttribute("value", str.langString, reportList1);
                    if (TagList.Has(ZESCONST.SupportedLanguages, str.langID))
                    {
                        XmlHelper.AddAttributeAsTag(ZESCONST.SupportedLanguages, "language", str.langID, reportList1);
                    }
                }
            }

            return reportList;
        }

        /// <summary>
        /// Adds one element per associated device id. A Device is constructed for each id, and its
        /// friendly name and description are added only when non-empty, so an id whose lookup
        /// yields neither still appears with just its value. An empty list adds nothing and returns
        /// null.
        /// </summary>
        private XmlNode AssociationListToXml(XmlNode parent, string listName, string elemName, List<string> assoicationList)
        {
            XmlNode reportList = null;
            if (assoicationList.Count > 0)
            {
                reportList = XmlHelper.AddElement(listName, null, parent, ReportingNS);
                foreach (string str in assoicationList)
                {
                    XmlNode reportList1 = XmlHelper.AddElement(elemName, null, reportList, ReportingNS);
                    XmlHelper.AddAttribute("value", str, reportList1);

                    DALTALIX.HDC.Devices.Device device = new DALTALIX.HDC.Devices.Device(str);

                    if (!string.IsNullOrEmpty(device.FriendlyName))
                    {
                        XmlHelper.AddAttribute("friendlyName", device.FriendlyName, reportList1);
                    }
                    if (!string.IsNullOrEmpty(device.Description))
                    {
                        XmlHelper.AddAttribute("Description", device.Description, reportList1);
                    }
                }
            }

            return reportList;
        }

        /// <summary>
        /// Adds one element per network card string, with only a value attribute. An empty list
        /// adds nothing and returns null.
        /// </summary>
        private XmlNode NetworkCardListToXml(XmlNode parent, string listName, string elemName, List<string> networkcardList)
        {
            XmlNode reportList = null;
            if (networkcardList.Count > 0)
            {
                reportList = XmlHelper.AddElement(listName, null, parent, ReportingNS);
                foreach (string str in networkcardList)
                {
                    XmlNode reportList1 = XmlHelper.AddElement(elemName, null, reportList, ReportingNS);
                    XmlHelper.AddAttribute("value", str, reportList1);
                }
            }

            return reportList;
        }

        /// <summary>
        /// Builds one ESMReport element for one device interface. strict leaves out reportID, first
        /// and last seen, the interface number, the association and network card lists, and extra
        /// serial numbers. maxInfo adds OS identifiers, the configuration and the language string
        /// lists. Vendor, product, version, USB version, the first serial number and the class
        /// triple are always written, and a comment records machine, user and interface details.
        /// USBReport adds access and connected afterwards.
        /// </summary>
        private XmlNode AddUSBDevice(IUSBStoredDevice device, USBInterface inf, XmlNode parent, bool strict, bool maxInfo, List<string> newInList)
        {
            XmlNode reportNode = XmlHelper.AddElement("ESMReport", null, parent, ReportingNS);
            XmlHelper.AddAttribute(SchemaInstanceNS, "type", "TCUSBDeviceReport", reportNode);
            // ReportDate is local time at the moment this element is built, so each interface
            // entry carries its own timestamp.
            XmlHelper.AddAttributeAsDate("ReportDate", DateTime.Now, reportNode);

            if (!strict)
            {
                // Outside strict mode, reportID is written for active devices and for devices
                // whose ReportId is not in newInList. Only the allConfigs path fills newInList, so
                // in the default mode every device gets a reportID.
                if (device.Active || (!StringListHelper.InList(newInList, device.ReportId)))
                {
                    XmlHelper.AddAttribute("reportID", device.ReportId, reportNode);
                }
            }

            if (maxInfo)
            {
                XmlHelper.AddAttribute("osDeviceID", device.osDeviceID, reportNode);
                if (!string.IsNullOrEmpty(device.osDeviceParentID))
                {
                    XmlHelper.AddAttribute("osDeviceParentID", device.osDeviceParentID, reportNode);
                }
                XmlHelper.AddAttribute("osDeviceClass", device.osDeviceClass.ToString("B"), reportNode);
                XmlHelper.AddAttribute("friendlyName", device.osDescription, reportNode);
            }

            XmlHelper.AddAttributeAsInt("idVendor", device.VendorID, reportNode);
            XmlHelper.AddAttributeAsInt("idProduct", device.ProductID, reportNode);
            XmlHelper.AddAttributeAsInt("bcdDevice", device.ProductVersion, reportNode);
            XmlHelper.AddAttributeAsInt("usbVersion", device.USBVersion, reportNode);

            if (maxInfo)
            {
                XmlHelper.AddAttributeAsInt("configuration", device.usbConfiguration, reportNode);

                if (!strict)
                {
                    XmlHelper.AddAttributeAsDate("firstSeen", device.FirstSeen, reportNode);
                    XmlHelper.AddAttributeAsDate("lastSeen", device.LastSeen, reportNode);
                }
            }

            if (device.SerialNumber.Count > 0)
            {
                // Only the first serial number goes into this attribute. The full list is added
                // further down, in maxInfo non-strict mode, when there is more than one.
                XmlHelper.AddAttribute("serialNumber", device.SerialNumber[0].langString, reportNode);
            }

            if (maxInfo)
            {
                if (!strict)
                {
                    XmlHelper.AddAttributeAsInt("interface", (int)inf.usbInterface, reportNode);
                }
            }

            XmlHelper.AddAttributeAsInt("deviceClass", (int)inf.DeviceClass, reportNode);
            XmlHelper.AddAttributeAsInt("deviceSubClass", (int)inf.DeviceSubClass, reportNode);
            XmlHelper.AddAttributeAsInt("deviceProtocol", (int)inf.DeviceProtocol, reportNode);

            //Lang String List stuff
            if (maxInfo)
            {
                if (!strict)
                {
                    AssociationListToXml(reportNode, "associationList", "assoication", device.AssociationList);
                    NetworkCardListToXml(reportNode, "networkcardList", "card", device.NetworkCardList);
                }
                LangListToXml(reportNode, "manufacturerList", "manufacturer", device.Manufacturer);
                LangListToXml(reportNode, "productList", "product", device.Product);
                if (!strict && device.SerialNumber.Count > 1)
                {
                    LangListToXml(reportNode, "serialNumberList", "serialNumber", device.SerialNumber);
                }
            }

            // Example result: HOST/user cfg:1, inf:0, class:8, subClass:6, protocol:80. It holds
            // the machine name, the current user name, the device configuration and the interface
            // values.
            string comment = string.Format("{0}/{1} cfg:{2}, inf:{3}, class:{4}, subClass:{5}, protocol:{6}",
                Machine.Name, Environment.UserName, device.usbConfiguration,
                inf.usbInterface, inf.DeviceClass, inf.DeviceSubClass, inf.DeviceProtocol);

            XmlHelper.AddAttribute("comment", comment, reportNode);

            return reportNode;
        }

        /// <summary>
        /// Maps USBAccess values to the access attribute text in USB reports. The extra -1 entry
        /// also maps to Default, so a device whose access value is -1 is reported as Default.
        /// </summary>
        static public TagList[] USBAccessBaseRptList = new TagList[] {
            new TagList((int)-1, "Default"),
            new TagList((int)USBAccess.Default, "Default"),
            new TagList((int)USBAccess.Block, "Block"),
            new TagList((int)USBAccess.Allow, "Allow"),
            new TagList((int)USBAccess.AlwaysAllow, "AlwaysAllow"),
            new TagList((int)USBAccess.AlwaysBlock, "AlwaysBlock"),
        };

        /// <summary>
        /// Writes an XML report of USB devices to filePath. The all option reports every known
        /// device instead of only connected or blocked ones. strict and max are passed on to
        /// AddUSBDevice. allConfigs builds the list from CopyDictionary merged with the current
        /// devices. Each selected device contributes one ESMReport per interface. Returns the
        /// cache-load error, PathNotFound, InvalidFunction for other write failures, or Success.
        /// </summary>
        private int USBReport(string reportType, string filePath, List<string> options)
        {
            bool active = true;
            bool strict = false;
            bool allConfigs = false;
            bool maxInfo = false;

            if (StringListHelper.InList(options, "all"))
            {
                active = false;
            }

            if (StringListHelper.InList(options, "strict"))
            {
                strict = true;
            }

            if (StringListHelper.InList(options, "allConfigs"))
            {
                allConfigs = true;
            }

            if (StringListHelper.InList(options, "max"))
            {
                maxInfo = true;
            }

            // A cache-load error is returned unchanged, before any report file is written.
            int hr = LoadUSBCache();
            if (hr != (int)Error.Success)
            {
                return hr;
            }
            // Managed device records are loaded before the current device list is taken, so both
            // report paths below start from them.
            DALTALIX.USB.USBDeviceStore.Instance.LoadManagedDevices();

            List<IUSBStoredDevice> sortedList;
            List<IUSBDevice> curUSBDevices;
            Service.USBCache.Current(out curUSBDevices);
            List<string> newInList = new List<string>();
            // allConfigs works on the dictionary that CopyDictionary returns and lets the static
            // UpdateList record added entries in newInList. The default path instead updates the
            // store's own cache and reports its CurrentList.
            if (allConfigs)
            {
                NoThrowDictionary<string, IUSBStoredDevice> list = USBDeviceStore.Instance.CopyDictionary();
                DALTALIX.USB.USBDeviceStore.UpdateList(1, false, curUSBDevices, list, newInList);
                sortedList = new List<IUSBStoredDevice>();
                foreach (KeyValuePair<string, IUSBStoredDevice> kvp in list)
                {
                    sortedList.Add(kvp.Value);
                }
            }
            else
            {
                DALTALIX.USB.USBDeviceStore.Instance.UpdateCache("Command", curUSBDevices);
                sortedList = USBDeviceStore.Instance.CurrentList();
            }

            XmlDocument doc;
            XmlNode root;
            // CreateReportDocument supplies the ESMReportGroup root to which every report entry is
            // appended.
            XmlHelper.CreateReportDocument("ESMReportGroup", out doc, out root);

            // Source records the running executable's file name, and Version records the executing
            // assembly's version, both on the report root.
            using (Process sessionAgent = Process.GetCurrentProcess())
            {
                XmlHelper.AddAttribute("Source", Path.GetFileName(sessionAgent.MainModule.FileName), root);
            }

            AssemblyName myAssemblyName = Assembly.GetExecutingAssembly().GetName();
            XmlHelper.AddAttribute("Version", myAssemblyName.Version.ToString(), root);

            foreach (IUSBStoredDevice device in sortedList)
            {
                bool use = false;
                if (active)
                {
                    // In the default mode a device is reported when it is connected or its access
                    // is Block or AlwaysBlock. Example: a disconnected device with Allow access is
                    // left out unless the all option is given.
                    if ((device.Connected > 0) || (device.Access == USBAccess.Block) || (device.Access == USBAccess.AlwaysBlock))
                    {
                        use = true;
                    }
                }
                else
                {
                    use = true;
                }

                if (use)
                {
                    // A device with no interfaces adds no entries, even when selected.
                    foreach (USBInterface inf in device.InterfaceList)
                    {
                        XmlNode reportNode = AddUSBDevice(device, inf, root, strict, maxInfo, newInList);
                        // access is written through USBAccessBaseRptList for every entry.
                        // connected is a boolean derived from a Connected count above zero and is
                        // left out in strict mode.
                        XmlHelper.AddAttributeAsTag(USBAccessBaseRptList, "access", (int)device.Access, reportNode);
                        if (!strict)
                        {
                            XmlHelper.AddAttributeAsBool("connected", device.Connected > 0, reportNode);
                        }
                    }
                }
            }

            // A bare file name has an empty directory part, so no directory is created and the
            // file is written relative to the current directory. The file is written as UTF-8 and
            // then given a read-allow entry for Everyone.
            string dir = Path.GetDirectoryName(filePath);
            try
            {
                if (string.IsNullOrEmpty(dir) == false)
                {
                    Helper.MakeDirectory(dir);
                }
                string xmlDoc = XmlHelper.FormatOutput(doc);
                Helper.WriteUTF8File(filePath, xmlDoc);
                Helper.AddFileSecurity(filePath, SID.GetName(EveryoneSid), FileSystemRights.Read, AccessControlType.Allow);
            }
            catch (DirectoryNotFoundException dnfe)
            {
                Service.Log.Write(LogSeverity.Error, this as ILogSource, dnfe, "Directory path not found: {0}", dir);
                return (int)Error.PathNotFound;
            }
            catch (Exception e)
            {
                Service.Log.Write(LogSeverity.Error, this as ILogSource, e, "Create file failed: {0}", filePath);
                return (int)Error.InvalidFunction;
            }
            return (int)Error.Success;
        }

        /// <summary>
        /// Writes an XML report of storage devices. LoadUSBCache runs first and LoadVolumeCache
        /// only if it succeeds. The managed device map is then read, refreshed and saved, so
        /// running the report also persists the refreshed map. The all option drops both the
        /// refresh filter and the drive-type filter. strict omits reportID. max adds the
        /// description and OS device id, and excludes devices without a serial number.
        /// </summary>
        private int StorageReport(string reportType, string filePath, List<string> options)
        {
            bool strict = false;
            bool maxInfo = false;
            bool active = true;
            bool hardDrives = true;

            if (StringListHelper.InList(options, "all"))
            {
                active = false;
                hardDrives = false;
            }

            if (StringListHelper.InList(options, "strict"))
            {
                strict = true;
            }

            if (StringListHelper.InList(options, "max"))
            {
                maxInfo = true;
            }

            int hr = LoadUSBCache();
            if (hr == (int)Error.Success)
            {
                hr = LoadVolumeCache();
            }
            if (hr != (int)Error.Success)
            {
                return hr;
            }
            // Managed USB devices are loaded before the map is refreshed, in the same order
            // USBReport uses.
            DALTALIX.USB.USBDeviceStore.Instance.LoadManagedDevices();
            DALTALIX.Volumes.ManagedDeviceMap.Instance.Read();
            DALTALIX.Volumes.ManagedDeviceMap.Instance.Refresh();
            DALTALIX.Volumes.ManagedDeviceMap.Instance.Save(false);

            XmlDocument doc;
            XmlNode root;
            XmlHelper.CreateReportDocument("ESMReportGroup", out doc, out root);

            using (Process sessionAgent = Process.GetCurrentProcess())
            {
                XmlHelper.AddAttribute("Source", Path.GetFileName(sessionAgent.MainModule.FileName), root);
            }

            AssemblyName myAssemblyName = Assembly.GetExecutingAssembly().GetName();
            XmlHelper.AddAttribute("Version", myAssemblyName.Version.ToString(), root);

            foreach (DALTALIX.Volumes.ManagedDevice device in DALTALIX.Volumes.ManagedDeviceMap.Instance.List)
            {
                bool use = true;
                // Without all, only devices with a nonzero RefreshCnt pass, and then only those
                // whose DriverType is 3 or 4.
                if (active)
                {
                    if (device.RefreshCnt == 0)
                    {
                        use = false;
                    }
                }
                if (use)
                {
                    if (hardDrives)
                    {
                        use = false;
                        if (device.DriverType == 3 || device.DriverType == 4)
                        {
                            use = true;
                        }
                    }
                }
                if (use)
                {
                    // A device needs a serial number, or a description when max is off. Example:
                    // serial S1 with description Disk gives only serialNumber by default, and both
                    // fields with max. A device with no serial but a description is reported by
                    // its description alone, and dropped entirely with max.
                    if (!string.IsNullOrEmpty(device.SerialNumber) || (!string.IsNullOrEmpty(device.Description) && !maxInfo))
                    {
                        XmlNode reportNode = XmlHelper.AddElement("ESMReport", null, root, ReportingNS);
                        XmlHelper.AddAttribute(SchemaInstanceNS, "type", "TCStorageDeviceReport", reportNode);
                        XmlHelper.AddAttributeAsDate("ReportDate", DateTime.Now, reportNode);
                        if (!strict)
                        {
                            XmlHelper.AddAttribute("reportID", device.ReportId, reportNode);
                        }

                        if (!string.IsNullOrEmpty(device.SerialNumber))
                        {
                            XmlHelper.AddAttribute("serialNumber", device.SerialNumber, reportNode);
                        }
                        if (!string.IsNullOrEmpty(device.Description))
                        {
                            if (maxInfo || string.IsNullOrEmpty(device.SerialNumber))
                            {
                                XmlHelper.AddAttribute("description", device.Description, reportNode);
                            }
                        }

                        if (maxInfo)
                        {
                            XmlHelper.AddAttribute("osDeviceID", device.PnpId, reportNode);
                        }

                        // Example: HOST/user: USB Disk, that is machine name, user name and the
                        // device description, which may be empty.
                        string comment = string.Format("{0}/{1}: {2}", Machine.Name, Environment.UserName, device.Description);
                        XmlHelper.AddAttribute("comment", comment, reportNode);
                    }
                }
            }

            // Unlike USBReport, the path is made absolute first. The directory part is therefore
            // never empty, and a relative name resolves against the current directory before
            // MakeDirectory runs.
            string dir = Path.GetDirectoryName(Path.GetFullPath(filePath));
            try
            {
                Helper.MakeDirectory(dir);
                string xmlDoc = XmlHelper.FormatOutput(doc);
                Helper.WriteUTF8File(filePath, xmlDoc);
                Helper.AddFileSecurity(filePath, SID.GetName(EveryoneSid), FileSystemRights.Read, AccessControlType.Allow);
            }
            catch (DirectoryNotFoundException dnfe)
            {
                Service.Log.Write(LogSeverity.Error, this as ILogSource, dnfe, "Directory path not found: {0}", dir);
                return (int)Error.PathNotFound;
            }
            catch (Exception e)
            {
                Service.Log.Write(LogSeverity.Error, this as ILogSource, e, "Create file failed: {0}", filePath);
                return (int)Error.InvalidFunction;
            }
            return (int)Error.Success;
        }

        /// <summary>
        /// Collects report arguments that follow the command and the report type. Example: report
        /// usb File=C:\out.xml all max gives fileName C:\out.xml and the options all and max. An
        /// argument starting with File=, in any letter case, replaces any earlier one; every other
        /// argument becomes an option string.
        /// </summary>
        private void ParseReportCommands(string[] argv, out string fileName, out List<string> options)
        {
            fileName = string.Empty;
            options = new List<string>();
            // Index 2 starts after the command name and the report type, which ReportHandler reads
            // itself.
            for (int i = 2; i < argv.Length; i++)
            {
                if (argv[i].StartsWith(FILE_OPTION, StringComparison.InvariantCultureIgnoreCase))
                {
                    fileName = argv[i].Substring(FILE_OPTION.Length, argv[i].Length - FILE_OPTION.Length);
                }
                else
                {
                    options.Add(argv[i]);
                }
            }
        }

        /// <summary>
        /// Dispatches report usb and report storage, comparing the type ignoring case. At least
        /// three arguments and a File= argument are required. The literal 87 is returned for too
        /// few arguments or a missing file name, and 1168 for an unknown report type, alongside
        /// whatever Error values the report methods return.
        /// </summary>
        private int ReportHandler(string[] argv)
        {
            int result = (int)Error.Success;
            if (argv.Length >= 3)
            {
                string fileName = string.Empty;
                List<string> options = new List<string>();
                ParseReportCommands(argv, out fileName, out options);
                if (!string.IsNullOrEmpty(fileName))
                {
                    if (string.Compare(argv[1], "usb", true) == 0)
                    {
                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Report Handler: starting {0}", argv[1]);

                        result = USBReport(argv[1], fileName, options);
                    }
                    else if (string.Compare(argv[1], "storage", true) == 0)
                    {
                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Report Handler: starting {0}", argv[1]);

                        result = StorageReport(argv[1], fileName, options);
                    }
                    else
                    {
                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Report Handler: {0} was not found", argv[1]);

                        result = 1168;
                    }
                }
                else
                {
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Report Handler: invalid parameters: {0}",
                        "fileName not found");

                   result = 87;
                }
            }
            else
            {
                result = 87;
                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Report Handler: parameter count, {0}", 87);
            }

            return result;
        }

        /// <summary>
        /// Fixes the process type that Load, Unload, Producer and VerifySecurityToken consult. The
        /// private setter is not used anywhere else in this class.
        /// </summary>
        public LocalCommandHandler(ProcessTypeID processType)
        {
            ProcessType = processType;
        }

        private ProcessTypeID ProcessType
        {
            get;
            set;
        }

        #region IComponentBase Members

        public string ObjectName
        {
            get { return "Local CommandHandler"; }
        }

        // Define the default log category for this class (it is only used as default)
        public LogCat LCat
        {
            // Default log category; AdminUninstall also passes it to WaitForResponseEvent.
            get { return LogCat.Commands; }
        }

        // Define an optional secondary log category for this class (can be LogCat.None)
        public LogCat LCat2
        {
            get
            {
                return LogCat.None;
            }
        }

        // Define the default feature for this class (it is only used as defaults)
        // It is used for the Event Producer and Event Subscriber 'feature' definition only (not LogCat)
        public DALTALIXFeature Feature
        {
            get
            {
                return DALTALIXFeature.CommonElement;
            }
        }

        // Define the sensitivity level of this class (normal sensitivity vs high sensitivity)
        // this is used to send the static class context informaiton
        public eSensitivity Sensitivity
        {
            get
            {
                // Leave low sensitivity so log messages aren't sent 
                // to the management console in release builds.
                return eSensitivity.ES_Low;
            }
        }

        #endregion

        #region IManagement Members

        /// <summary>
        /// Authentication callback given to CommonModule.Load. Each token's GUID bytes are
        /// reinterpreted as a RawGUID and folded into the hash: add Data1, subtract Data2, OR in
        /// Data3, add 5. In C#'s default unchecked context the UInt32 result wraps on overflow.
        /// Token order matters because the OR step cannot be undone. Example: an empty array gives
        /// 0; one token with Data1 10, Data2 3 and Data3 0 gives 12.
        /// </summary>
        private void CommonMunge(Guid[] tokens, out UInt32 rdwHash)
        {
            UInt32 hash = 0;

            for (int i = 0; i < tokens.Length; i++)
            {
                RawGUID val;
                val = (RawGUID)AuthBase.RawDataToObject(tokens[i].ToByteArray(), typeof(RawGUID));

                hash += val.Data1;
                hash -= val.Data2;
                hash |= val.Data3;
                hash += 5;
            }
            rdwHash = hash;
        }

        /// <summary>
        /// Builds the command table and registers it. Several names appear twice with different
        /// flags and handlers (componentStatus, operation, diagnostics, fdeDiagnostics), so the
        /// handler that runs depends on the mode IssueCommand executes in. In the Engine process,
        /// directories, logging, the common and secure libraries, XML defaults, store tags,
        /// configuration and the system library are set up first, in that order. A failed library
        /// step returns false without registering. Engine and Management create the Commands
        /// manager; other process types need Service.Management set already.
        /// </summary>
        public bool Load()
        {
            mCommands = new CmdLineItem[]{
                new CmdLineItem("about", CmdFlags.HelpOnly | CmdFlags.Client | CmdFlags.Session, SessionAboutHandler, false, true,
                    Resources.HELP_ABOUT_DESC, Resources.HELP_ABOUT_CMD),
                new CmdLineItem("help", CmdFlags.HelpOnly | CmdFlags.Client | CmdFlags.Session, SessionHelpCmdHandler, false, true,
                    Resources.HELP_HELP_DESC, Resources.HELP_HELP_CMD),
                new CmdLineItem("ShellExt-Encrypt", CmdFlags.Client | CmdFlags.LocalOnly, SessionMSFolderShellExtensionHandler, false, true,
                    string.Empty, string.Empty),
                new CmdLineItem("ShellExt-Decrypt", CmdFlags.Client | CmdFlags.LocalOnly, SessionMSFolderShellExtensionHandler, false, true,
                    string.Empty, string.Empty),
                new CmdLineItem("ShellExt-Settings", CmdFlags.Client | CmdFlags.LocalOnly, SessionMSFolderShellExtensionHandler, false, true,
                    string.Empty, string.Empty),
                new CmdLineItem("sesAbout", CmdFlags.HelpOnly | CmdFlags.Client | CmdFlags.Session, SessionSesaboutCmdHandler, false, true,
                    Resources.HELP_SES_ABOUT_DESC, string.Empty),
                new CmdLineItem("logWatcher", CmdFlags.HelpOnly | CmdFlags.Client | CmdFlags.Session, SessionLogWatcherHandler, false, false,
                    "Launches the logwatch dialog.", string.Empty),
                new CmdLineItem("agentStatus", CmdFlags.HelpOnly | CmdFlags.Client | CmdFlags.Session, SessionAgentStatusHandler, false, true,
                    Resources.HELP_AGENT_STATUS_DESC, string.Empty),
                new CmdLineItem("policy", CmdFlags.HelpOnly | CmdFlags.Client | CmdFlags.Session, SessionViewPolicyHandler, false, true,
                    Resources.HELP_POLICY_DESC, string.Empty),
                new CmdLineItem("support", CmdFlags.HelpOnly | CmdFlags.Client | CmdFlags.Session, SessionSupportPasswordCmdDelegate, false, true,
                    Resources.HELP_SUPPORT_DESC, string.Empty),
                new CmdLineItem("diagnostics", CmdFlags.HelpOnly | CmdFlags.Client | CmdFlags.Session, DiagnosticsHandler, false, true,
                    Resources.HELP_DIAGNOSTICS_DESC, Resources.HELP_DIAGNOSTICS_CMD),
                new CmdLineItem("fdeDiagnostics", CmdFlags.HelpOnly | CmdFlags.Client | CmdFlags.Session, DiagnosticsHandler, false, true,
                    Resources.HELP_FDE_DIAGNOSTICS_DESC, string.Empty),
                new CmdLineItem("hup", CmdFlags.HelpOnly | CmdFlags.StandAlone | CmdFlags.Remote, HasUninstallPassword, false, false,
                    "Check if the uninstall password is set.", string.Empty),
                new CmdLineItem("vup", CmdFlags.HelpOnly | CmdFlags.StandAlone | CmdFlags.Remote, VerifyUninstallPassword, false, false,
                    "Verifies the uninstall password.", string.Empty),
                new CmdLineItem("aui", CmdFlags.HelpOnly | CmdFlags.StandAlone | CmdFlags.Remote, AdminUninstall, false, false,
                    "Enables adminstrative uninstall mode.", string.Empty),
                new CmdLineItem("ssUninstall", CmdFlags.HelpOnly | CmdFlags.StandAlone, SSUninstallHandler, false, false,
                    "Removes the secure store.", string.Empty),
                new CmdLineItem("sesEnabled", CmdFlags.HelpOnly | CmdFlags.StandAlone | CmdFlags.Remote, SESEnabledCmd, false, false,
                    "returns if ses is enabled", string.Empty),
                new CmdLineItem("sesSafeHarbors", CmdFlags.Remote, SESSafeHarborCmd, false, false,
                    string.Empty, string.Empty),
                new CmdLineItem("csd", CmdFlags.HelpOnly | CmdFlags.StandAlone, CSDCmd, false, false,
                    "Sets the Agent Self-Defense setting.", string.Empty),
                new CmdLineItem("csdEnabled", CmdFlags.HelpOnly | CmdFlags.StandAlone, CSDEnabledCmd, false, false,
                    "Returns the Agent Self-defense setting.", string.Empty),
                new CmdLineItem("wscRegistration", CmdFlags.HelpOnly | CmdFlags.StandAlone, WSCRegistrationCmd, false, false,
                    "Sets the Windows Security Center integration level.", string.Empty),
                new CmdLineItem("wscRegistrationEnabled", CmdFlags.HelpOnly | CmdFlags.StandAlone, WSCRegistrationEnabledCmd, false, false,
                    "Returns the Windows Security Center integration policy.", string.Empty),
                new CmdLineItem("daltalixFirewallOff", CmdFlags.HelpOnly | CmdFlags.StandAlone | CmdFlags.Remote, DALTALIXFirewallOff, false, false,
                    "Disables the Microsoft Windows firewall.", string.Empty),
                new CmdLineItem("daltalixFirewallOn", CmdFlags.HelpOnly | CmdFlags.StandAlone | CmdFlags.Remote, DALTALIXFirewallOn, false, false,
                    "Sets the Microsoft Windows firewall to its initial state.", string.Empty),
                new CmdLineItem("chkNDIS", CmdFlags.HelpOnly | CmdFlags.StandAlone | CmdFlags.Remote, CheckNDISHandler, false, false,
                    "Detects if the NDIS drivers are running.", string.Empty),
                new CmdLineItem("loadPolicy", CmdFlags.HelpOnly | CmdFlags.StandAlone, LoadPolicy, false, false,
                    "Loads the specified xml policy file.", string.Empty),
                new CmdLineItem("upgrade", CmdFlags.HelpOnly | CmdFlags.StandAlone, PreRebootUpgrade, false, false,
                    "Upgrades the secure store to the current version.", string.Empty),
                new CmdLineItem("comment", CmdFlags.HelpOnly | CmdFlags.StandAlone | CmdFlags.Remote, AddComment, false, true,
                    Resources.HELP_COMMENT_DESC, Resources.HELP_COMMENT_CMD),
                new CmdLineItem("encryptionMgmt", CmdFlags.HelpOnly | CmdFlags.Client | CmdFlags.Session, SessionEncryptionMgmtDialogHandler, false, true,
                    Resources.HELP_ENC_MGMT_DESC, Resources.HELP_ENC_MGMT_CMD),
                new CmdLineItem("folderEncryption", CmdFlags.HelpOnly | CmdFlags.Client | CmdFlags.Session, SessionFolderEncryptionDialogHandler, false, true,
                    Resources.HELP_FOLDE_ENC_DESC, Resources.HELP_FOLDE_ENC_CMD),

                new CmdLineItem("fdeAbout", CmdFlags.HelpOnly | CmdFlags.Client | CmdFlags.Session, SessionHandler, false, true,
                    Resources.HELP_FDE_ABOUT_DESC, string.Empty),
                new CmdLineItem("fdeHelp", CmdFlags.HelpOnly | CmdFlags.Client | CmdFlags.Session, SessionHandler, false, true,
                    Resources.HELP_FDE_HELP_DESC, Resources.HELP_FDE_HELP_CMD),
                new CmdLineItem("fdePolicy", CmdFlags.HelpOnly | CmdFlags.Client | CmdFlags.Session, SessionHandler, false, true,
                    Resources.HELP_FDE_POLICY_DESC, string.Empty),
                new CmdLineItem("fdeAgentStatus", CmdFlags.HelpOnly | CmdFlags.Client | CmdFlags.Session, SessionHandler, false, true,
                    Resources.HELP_FDE_AGENT_STATUS_DESC, string.Empty),
                new CmdLineItem("fdeHup", CmdFlags.HelpOnly | CmdFlags.StandAlone | CmdFlags.Remote, HasFDEUninstallPassword, false, false,
                    "Checks if FDE Password is set.", string.Empty),
                new CmdLineItem("fdeVup", CmdFlags.HelpOnly | CmdFlags.StandAlone | CmdFlags.Remote, VerifyFDEUninstallPassword, false, false,
                    "Verifies that the FDE Password is correct.", string.Empty),
                new CmdLineItem("fdeLoadPolicy", CmdFlags.HelpOnly | CmdFlags.StandAlone | CmdFlags.Remote, FdeLoadPolicy, false, false,
                    "Loads the fde script policy at fully qualified path.", string.Empty),
                new CmdLineItem("pbaLoadPolicy", CmdFlags.HelpOnly | CmdFlags.StandAlone | CmdFlags.Remote, PbaLoadPolicy, false, false,
                    "Loads the pba script policy at fully qualified path.", string.Empty),
                new CmdLineItem("bypassPbaWithRebootCount", CmdFlags.StandAlone | CmdFlags.Remote, BypassPbaWithRebootCount, false, false,
                    "Authenticated call (using FDE Policy Admin Pwd) to bypass PBA 1 to 5 reboots", string.Empty),

                new CmdLineItem("componentStatus", CmdFlags.Remote, ComponentStatusHandler, false, false,
                    string.Empty, string.Empty),
                new CmdLineItem("componentStatus", CmdFlags.HelpOnly | CmdFlags.StandAlone, ComponentStatusStandAloneHandler, false, true,
                    Resources.HELP_COMPONENT_STATUS_DESC, string.Empty),
                new CmdLineItem("operation", CmdFlags.Remote, OperationHandler, false, false,
                    string.Empty, string.Empty),
                new CmdLineItem("operation", CmdFlags.HelpOnly | CmdFlags.StandAlone, SAOperationHandler, false, false,
                   "Provides an operation command to service.", string.Empty),
                new CmdLineItem("cleanupGenKey", CmdFlags.HelpOnly | CmdFlags.LocalOnly, GenCleanupKey, false, true,
                    Resources.HELP_CLEANUP_GEN_KEY_DESC, string.Empty),
                new CmdLineItem("cleanupGenSupportKey", CmdFlags.HelpOnly | CmdFlags.LocalOnly, GenCleanupKeySupport, false, true,
                    Resources.HELP_CLEANUP_GEN_SUPPORT_KEY_DESC, string.Empty),
                new CmdLineItem("cleanupValidate", CmdFlags.HelpOnly | CmdFlags.LocalOnly, ValidateCleanup, false, true,
                    Resources.HELP_CLEANUP_VALIDATE_DESC, string.Empty),
                new CmdLineItem("isASupportKey", CmdFlags.HelpOnly | CmdFlags.LocalOnly, IsSupportKey, false, false,
                    "Validates a Novell Support key.", string.Empty),
                new CmdLineItem("featureConfigured", CmdFlags.HelpOnly | CmdFlags.StandAlone | CmdFlags.Remote, FeatureConfigured, false, true,
                    Resources.HELP_FEATURE_CONFIGURED_DESC, string.Empty),
                new CmdLineItem("featureBlocked", CmdFlags.HelpOnly | CmdFlags.StandAlone | CmdFlags.Remote, FeatureBlocked, false, true,
                    Resources.HELP_FEATURE_BLOCKED_DESC, string.Empty),
                new CmdLineItem("featureLoaded", CmdFlags.HelpOnly | CmdFlags.Remote, FeatureLoaded, false, true,
                    Resources.HELP_FEATURE_LOADED_DESC, string.Empty),
                new CmdLineItem("Transitioning", CmdFlags.StandAlone | CmdFlags.Remote, FeatureTransition, false, true,
                    Resources.HELP_FEATURE_TRANSITIONING_DESC, string.Empty),
                new CmdLineItem("CompleteTransition", CmdFlags.StandAlone | CmdFlags.Remote, CompleteTransition, false, false,
                    "Force the expiration of a transition period for a feature", string.Empty),

                new CmdLineItem("diagnostics", CmdFlags.StandAlone, SADiagnosticsHandler, false, false,
                    string.Empty, string.Empty),
                new CmdLineItem("fdeDiagnostics", CmdFlags.StandAlone, SAFDEDiagnosticsHandler, false, false,
                    string.Empty, string.Empty),
                new CmdLineItem("report", CmdFlags.HelpOnly | CmdFlags.Client | CmdFlags.StandAlone | CmdFlags.Remote, ReportHandler, false, true, Resources.HELP_REPORT_DESC, Resources.HELP_REPORT_CMD),
                new CmdLineItem("encryptionDetails", CmdFlags.HelpOnly | CmdFlags.Remote, EncryptionDetails, false, false,
                    "Generates xml file with encryption details of specified file", string.Empty),
                new CmdLineItem("?", CmdFlags.HelpOnly | CmdFlags.Local | CmdFlags.Remote, CommandHelpHandler, false, true, Resources.HELP_QUESTION_DESC, string.Empty)
            };

            if (ProcessType == ProcessTypeID.Engine)
            {
                // The audit group is read with the Everyone SID as fallback, before the
                // ConfigStore.Read further down, and is resolved to an account name for LogMgr.
                string auditGroup = SID.GetName(ConfigStore.Instance.Item("Debug", "LogAuthGroupSID", EveryoneSid));

                // Initialize Logging
                Directories.Instance.Load();
                Service.Directories = Directories.Instance;
                LogMgr.Instance.Load("Cmd", LogMgr.LogContext.Command, auditGroup);
                // Caps the Commands category's severity setting at Notice when it compares higher,
                // so Notice messages such as the assembly-load message are written.
                if (LogMgr.Instance.Severity(LogCat.Commands) > LogSeverity.Notice)
                {
                    LogMgr.Instance.SetSeverity(LogCat.Commands, LogSeverity.Notice);
                }
                Service.Log = LogMgr.Instance;

                Service.Log.Write(LogSeverity.Information, LogCat.Startup, "Loading Common Library");
                // CommonMunge is handed to the library as its authentication callback. A false
                // result stops Load, and ProcessCommandLine then returns InvalidFunction without
                // running the command.
                if (CommonModule.Instance.Load(CommonMunge)==false)
                {
                    Service.Log.Write(LogSeverity.Alert, LogCat.Startup, "Loading Common Library failed authentication");
                    return false;
                }

                int hr = (int)Error.Success;
                Service.Log.Write(LogSeverity.Information, LogCat.Startup, "Loading Security Library");
                string reason;
                // A nonzero result from the secure library's Init, together with its reason text,
                // is logged and ends Load.
                hr = IOWrapper.Secure.Init(out reason);
                if (hr != 0)
                {
                    Service.Log.Write(LogSeverity.Alert, LogCat.Commands, "Load of Secure lib failed: 0x{0:x} : {1}", hr, reason);
                    return false;
                }

                // Default namespace and prefix for documents built through XmlHelper, set once the
                // libraries have loaded.
                XmlHelper.DefaultNS = "http://www.novell.com/XSD/DALTALIX";
                XmlHelper.DefaultNSPrefix = "esm";

                // ServiceStore tags are set before the first ServiceStore is opened below.
                // IssueCommand assigns tags only while they are still 0, so in the Engine process
                // these values stay in force for ServiceStore. ZIDStore and CommonStore get their
                // tags from IssueCommand.
                ServiceStore.AccessTag1 = 1808;
                ServiceStore.AccessTag2 = 1809;

                // The store is opened only to read the Command configuration section at high
                // priority, and is disposed straight after.
                using (ServiceStore encStore = new ServiceStore("Command Load", false, false))
                {
                    ConfigStore.Instance.Read(encStore, "Command", null, false, (int)PerfPriority.High);
                }

                // The system library is authenticated with its own Munge method rather than
                // CommonMunge.
                if (SystemModule.Instance.Load(new Authenticate(SystemModule.Instance.Munge)) == false)
                {
                    Service.Log.Write(LogSeverity.Alert, LogCat.Startup, "Loading System Library failed authentication");
                    return false;
                }
            }

            if ((ProcessType == ProcessTypeID.Engine) || (ProcessType == ProcessTypeID.Management))
            {
                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "CmdLine logging started");
                // Commands.Instance becomes the global Service.Management, used for registration,
                // lookup and execution.
                Commands.Instance.Load(false);
                Service.Management = Commands.Instance;
            }

            // Registration happens in every process type, so Unload always has a table to remove.
            Service.Management.Register(mCommands);

            return true;
        }

        /// <summary>
        /// Unregisters the command table. In the Engine process it also clears Service.Management
        /// and unloads Commands, logging and directories, reversing what Load set up.
        /// ProcessCommandLine calls it only after a successful Load.
        /// </summary>
        public void Unload()
        {
            if (mCommands != null)
            {
                Service.Management.Unregister(mCommands);
            }

            if (ProcessType == ProcessTypeID.Engine)
            {
                Service.Management = null;
                Commands.Instance.Unload();
                LogMgr.Instance.Unload();
                Directories.Instance.Unload();
            }
        }


        /// <summary>
        /// Event producer passed to Settings.Write: the handler itself in the Remote process, null
        /// everywhere else.
        /// </summary>
        IEventProducer Producer
        {
            get
            {
                if (ProcessType == ProcessTypeID.Remote)
                {
                    return this;
                }

                return null;
            }
        }

        /// <summary>
        /// Reads Service.Settings once per handler. Read errors and exceptions are logged at
        /// Information level and swallowed, so the command still runs with whatever settings are in
        /// memory.
        /// </summary>
        private void LoadLocalSettings()
        {
            if (bLocalSettingsLoaded == false)
            {
                try
                {
                    int hr = Service.Settings.Read(null);
                    if (hr != (int)Error.Success)
                    {
                        Service.Log.Write(LogSeverity.Information, this as ILogSource, "Error Reading settings data doc. hr = 0x{0:x}", hr);
                    }
                }
                catch (Exception e)
                {
                    Service.Log.Write(LogSeverity.Information, this as ILogSource, e, "Error Reading settings data doc");
                }

                bLocalSettingsLoaded = true;
            }
        }

        /// <summary>
        /// Reads TaggedDataStore once per handler through a short-lived ServiceStore; errors are
        /// logged and swallowed. GenCleanupKeyToFile and ValidateCleanup depend on this read for
        /// the zone id.
        /// </summary>
        private void LoadTaggedDataStore()
        {
            if (bLocalTaggedDataLoaded == false)
            {
                try
                {
                    using (ServiceStore iStore = new ServiceStore("Local Command Load: Tagged Data Store", false, false))
                    {
                        int hr = TaggedDataStore.Instance.Read(iStore, "Local Command loader", null);
                        if (hr != (int)Error.Success)
                        {
                            Service.Log.Write(LogSeverity.Information, this as ILogSource, "Error Reading tagged data doc. hr = 0x{0:x}", hr);
                        }
                    }
                }
                catch (Exception e)
                {
                    Service.Log.Write(LogSeverity.Information, this as ILogSource, e, "Error Reading tagged data doc");
                }
                bLocalTaggedDataLoaded = true;
            }
        }

        /// <summary>
        /// Runs a command and returns its exit code. Commands registered as Local or LocalOnly run
        /// in this process after tagged data and settings are loaded. Any other command is first
        /// executed in Session mode. If that reports TimedOut, RemotingFailure or NotFound, it is
        /// sent to the service. If that fails the same way, it runs StandAlone in this process. An
        /// empty or null argv gives InvalidParameter.
        /// </summary>
        public int IssueCommand(string[] argv)
        {
            int result = (int)Error.InvalidParameter;

            if (argv == null || argv.Length == 0)
            {
                return result;
            }

            // A command that no path handles is reported as NotFound unless execution sets another
            // result.
            result = (int)Error.NotFound;

            String command;

            // Leading '-' and '/' are trimmed only for the lookup; handlers receive argv
            // unchanged. Example: -report and /report both look up report, and a null first
            // argument looks up an empty name.
            command = (argv[0] ?? "").TrimStart(new char[] { '-', '/' });

            if (Service.Management.HasCommand(CmdFlags.Local, command))
            {
                // Local execution uses one tag set and stand-alone execution another. Each store's
                // tags are assigned only while still 0, so whichever assignment runs first in the
                // process wins.
                if (ServiceStore.AccessTag1 == 0)
                {
                    ServiceStore.AccessTag1 = 1792;
                    ServiceStore.AccessTag2 = 2048;
                }

                if (ZIDStore.AccessTag1 == 0)
                {
                    ZIDStore.AccessTag1 = 1792;
                    ZIDStore.AccessTag2 = 1793;
                }

                if (CommonStore.AccessTag1 == 0)
                {
                    CommonStore.AccessTag1 = 1792;
                    CommonStore.AccessTag2 = 1793;
                }

                // local command, executed in user space
                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Executing command in user space (only)");
                LoadTaggedDataStore();
                LoadLocalSettings();
                result = Service.Management.Execute(CmdFlags.Local, argv);
            }
            else if (Service.Management.HasCommand(CmdFlags.LocalOnly, command) == false)
            {
                result = Service.Management.Execute(CmdFlags.Session, argv);

                // Any of these three failures sends the command on to the service.
                // IssueClientCommand is told to log a RemotingException without its details here,
                // because failure at this point only leads to the stand-alone attempt.
                if ((result == (int)Error.TimedOut) || (result == (int)Error.RemotingFailure) || (result == (int)Error.NotFound))
                {
                    IssueClientCommand(argv, out result, true);

                    if ((result == (int)Error.TimedOut) || (result == (int)Error.RemotingFailure) || (result == (int)Error.NotFound))
                    {
                        if (ServiceStore.AccessTag1 == 0)
                        {
                            ServiceStore.AccessTag1 = 1808;
                            ServiceStore.AccessTag2 = 1809;
                        }

                        if (ZIDStore.AccessTag1 == 0)
                        {
                            ZIDStore.AccessTag1 = 1808;
                            ZIDStore.AccessTag2 = 1809;
                        }

                        if (CommonStore.AccessTag1 == 0)
                        {
                            CommonStore.AccessTag1 = 1808;
                            CommonStore.AccessTag2 = 1809;
                        }

                        // stand alone, executed locally
                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Executing command in user space (after attempting service)");

                        LoadTaggedDataStore();
                        LoadLocalSettings();
                        // The stand-alone attempt runs with the second tag set wherever tags were
                        // still unset, after the same tagged-data and settings loads as local
                        // execution.
                        result = Service.Management.Execute(CmdFlags.StandAlone, argv);
                    }
                }
            }
            else
            {
                if (ServiceStore.AccessTag1 == 0)
                {
                    ServiceStore.AccessTag1 = 1792;
                    ServiceStore.AccessTag2 = 2048;
                }

                if (ZIDStore.AccessTag1 == 0)
                {
                    ZIDStore.AccessTag1 = 1792;
                    ZIDStore.AccessTag2 = 1793;
                }

                if (CommonStore.AccessTag1 == 0)
                {
                    CommonStore.AccessTag1 = 1792;
                    CommonStore.AccessTag2 = 1793;
                }

                // local only
                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Executing command in user space (only)");
                LoadTaggedDataStore();
                LoadLocalSettings();
                result = Service.Management.Execute(CmdFlags.LocalOnly, argv);
            }

            // The final result is logged whichever path ran.
            Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Command: result = {0}", result);

            return result;
        }

        /// <summary>
        /// Sends argv to the service and returns its exit code through result. The handshake
        /// fetches a token list and a challenge, hashes the tokens with CommandAuth.Munge, and
        /// finalises with this process's session and process ids. Only then is the command sent,
        /// with the same challenge and hash. A remoting timeout maps to TimedOut and any other
        /// RemotingException to RemotingFailure. Other exceptions propagate.
        /// </summary>
        public void IssueClientCommand(string[] argv, out int result, bool ignoreException)
        {
            if (argv == null || argv.Length < 1)
            {
                result = (int)Error.InvalidParameter;
                return;
            }

            result = (int)Error.NotFound;

            DALTALIX.Management.Client client = new DALTALIX.Management.Client();

            Guid[] tokenList;
            string nonChallenge;
            UInt32 hash = 0;

            try
            {
                CommandAuth cmdAuth = new CommandAuth();
                client.auth.TokenList(out tokenList, out nonChallenge, null);
                cmdAuth.Munge(tokenList, ref hash);
                using (Process sessionAgent = Process.GetCurrentProcess())
                {
                    // The session id and process id identify the caller to the service, and the
                    // connection reason is CommandExecutedByComputerUser.
                    client.auth.Finalize(nonChallenge, hash, sessionAgent.SessionId, sessionAgent.Id, ConnectionRequestsHandled.CommandExecutedByComputerUser);
                }

                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Sending command to engine: {0} - with {1} parameters", argv[0], argv.Length - 1);
                client.cmdLine.Command(nonChallenge, hash, argv, out result);
            }
            catch (System.Runtime.Remoting.RemotingTimeoutException exrt)
            {
                // timeout of request to the engine
                Service.Log.Write(LogSeverity.Warning, LogCat.Commands, exrt, "Remoting timeout");
                // This catch has to stay before the RemotingException one, since
                // RemotingTimeoutException derives from RemotingException.
                result = (int)Error.TimedOut;
            }
            catch (System.Runtime.Remoting.RemotingException ex)
            {
                // Service isn't up and running, some "stand-alone"
                // commands can just pop-up with results from the user space.
                if (ignoreException)
                {
                    Service.Log.Write(LogSeverity.Warning, LogCat.Commands, "Ignoring Remoting Exception as this is called when DALTALIXService is known to be down.");
                }
                else
                {
                    Service.Log.Write(LogSeverity.Warning, LogCat.Commands, ex, "Remoting Exception");
                }
                result = (int)Error.RemotingFailure;
            }
        }

        #endregion

        /// <summary>
        /// Opens a time window for administrative uninstall: aui &lt;token&gt; &lt;aisat&gt;
        /// [minutes]. Every failure returns SecurityFailure. The Remote process forwards the
        /// minutes text to the service; other processes set Settings.AdminUninstall themselves.
        /// </summary>
        int AdminUninstall(string[] argv)
        {
            string minutes = string.Empty;

            // The one-time AISAT value is deleted from configuration straight after this read,
            // before any argument is checked, so even a rejected call uses it up. The value must
            // be a GUID, the security token must verify with resetISAT set, and the supplied aisat
            // must match it ignoring case.
            string adminToken = ConfigStore.Instance.Item("Parameters", "AISAT", string.Empty);

            // now remove it, it can't be used again
            ConfigStore.Instance.RemoveRegItem(null, "Parameters", "AISAT");

            if (string.IsNullOrEmpty(adminToken))
            {
                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Administrative uninstall failed: aisat");
                return (int)Error.SecurityFailure;
            }

            if (Helper.IsValidGuid(adminToken)==false)
            {
                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Administrative uninstall failed: format");
                return (int)Error.SecurityFailure;
            }

            // Valid forms: Package.exe aui <securityToken> <aisat>
            //              Package.exe aui <securityToken> <aisat> <minutes>
            if (argv.Length < 3 || argv.Length > 4)
            {
                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Administrative uninstall failed: parameter count");
                return (int)Error.SecurityFailure;
            }

            // Verify the supplied security token is valid.
            string token = argv[1];
            if (VerifySecurityToken(token, true)==false)
            {
                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Administrative uninstall failed: authentication");
                return (int)Error.SecurityFailure;
            }

            // Verify the supplied primary admin token is valid.
            if (string.Compare(adminToken, argv[2], true) != 0)
            {
                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Administrative uninstall failed: aisat authentication");
                return (int)Error.SecurityFailure;
            }
 
            // If a valid minutes value was provided read it.
            if (argv.Length == 4)
            {
                minutes = argv[3];
            }

            // This check uses the static Service.ProcessType, not this handler's ProcessType.
            if (Service.ProcessType == ProcessTypeID.Remote)
            {
                // send to service
                OpEvent opEvent = new OpEvent(OperationRequest, eSensitivity.ES_High, DALTALIXFeature.CSD, OpEvent.Op.AdminUninstall, minutes);
                WaitForResponseEvent response = new WaitForResponseEvent(LCat, "Cmdline: Admin Uninstall Operation", int.MaxValue, SpinWaitDefault);

                response.PostEvent(this,  opEvent);

                // The service's reply is checked with ResponseXML.Response, and a true result is
                // treated as a rejected operation.
                if (ResponseXML.Response(response.ResponseMessage))
                {
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Administrative uninstall failed: operation - {0}", response.ResponseMessage);
                    return (int)Error.SecurityFailure;
                }
            }
            else
            {
                // Verify a valid minutes value was provided.
                int min = AdminUninstallMinutes;
                // Example: minutes 2 or -3 becomes 5, 30 stays 30, and text such as soon fails
                // with SecurityFailure. With no minutes argument the window is 5 minutes from now.
                if (string.IsNullOrEmpty(minutes) == false)
                {
                    if (int.TryParse(minutes, out min) == false)
                    {
                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Administrative uninstall failed: minutes format failed: {0}", minutes);
                        return (int)Error.SecurityFailure;
                    }
                }

                if (min < AdminUninstallMinutes)
                {
                    min = AdminUninstallMinutes;
                }

                // The deadline is local time now plus the minutes, written straight to settings.
                Service.Settings.AdminUninstall = System.DateTime.Now.AddMinutes(min);
                Service.Settings.Write(null);
            }

            return (int)Error.Success;
        }

        /// <summary>
        /// Reports whether the WiFi driver answers: 1 when its version can be read and 0 on any
        /// exception. The result is a yes/no exit code, not an Error value.
        /// </summary>
        int CheckNDISHandler(string[] argv)
        {
            try
            {
                using (DriverIO.WiFi.IWiFiDriver wifi = Factory.Create(null, "Command Line check"))
                {
                    UInt32 version = wifi.GetVersion();
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Succefully retrieved Driver Version {0:x}", version);
                    return 1;
                }
            }
            catch (Exception e)
            {
                Service.Log.Write(LogSeverity.Information, LogCat.Commands, e, "Check NDIS Handler");
            }

            return 0;

        }

        /// <summary>
        /// Accepts a token if Service.Management verifies it, passing resetISAT through. Failing
        /// that, the Remote process also asks Operation.TestOverride. As a last step, some build
        /// configurations run a further comparison. Callers that take no token argument pass null,
        /// which leaves the outcome to these checks.
        /// </summary>
        bool VerifySecurityToken(string token, bool resetISAT = false)
        {
            bool result = false;
            if (Service.Management.VerifySecurityToken(token, resetISAT))
            {
                result = true;
            }
            else if (ProcessType == ProcessTypeID.Remote)
            {
                result = Operation.TestOverride(this, token);
            }

            if (result == false)
            {
                if ((Build.IsRelease() || Build.IsDebug()) && Build.IsObfuscated() == false)
                {
                    result = (string.Compare("Development", token, true) == 0);
                }
            }

            return result;
        }

        /// <summary>
        /// hup [token]: returns Success when an uninstall password is configured under
        /// UninstallPwdOverAllConfig1, and InvalidFunction when none is, so the exit code answers
        /// the question. Failed authentication and wrong argument counts return SecurityFailure.
        /// </summary>
        int HasUninstallPassword(string[] argv)
        {
            if (argv.Length == 1 || argv.Length == 2)  // hup/hup <securityToken>
            {
                string token = null;
                if (argv.Length > 1)
                {
                    token = argv[1];
                }
                if (VerifySecurityToken(token))
                {
                    List<string> passwordFilter = new List<string>()
                    {
                        UninstallPwdOverAllConfig1,
                    };

                    if (Service.Settings.HasUninstallPassword(passwordFilter))
                    {
                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, eSensitivity.ES_High, "Returning uninstall password found");
                        return (int)Error.Success;
                    }
                    else
                    {
                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, eSensitivity.ES_High, "Returning no uninstall password found");
                        return (int)Error.InvalidFunction;
                    }
                }
                else
                {
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, "HasUninstallPassword: Failed authentication");
                    return (int)Error.SecurityFailure;
                }
            }
            else
            {
                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "HasUninstallPassword: parameter count");
                return (int)Error.SecurityFailure;
            }
        }

        /// <summary>
        /// vup &lt;token&gt; or vup &lt;token&gt; &lt;password&gt;. An active admin-uninstall
        /// window passes at once, but only with a valid token. With no uninstall password
        /// configured, the check passes. Otherwise a supplied password is checked against the
        /// uninstall list, then the override list. Without a password, the user is prompted: by the
        /// portal in the Remote process, by a local dialog elsewhere. Returns Success,
        /// InvalidFunction for a wrong password, SecurityFailure for a bad token in the
        /// three-argument form, or InvalidParameter for other counts.
        /// </summary>
        int VerifyUninstallPassword(string[] argv)
        {
            if (argv.Length == 2)  // vup <securityToken>
            {
                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "VUP passed invalid argument count, but checking authentication and then will prompt for password if successfully authenticated.");
                string token = argv[1];
                if (VerifySecurityToken(token))
                {
                    if (Service.Settings.IsAdminUninstall)
                    {
                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Arg2 Returning success, admin uninstall");
                        return (int)Error.Success;
                    }
                }
                else
                {
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Arg2 Returning failure, admin uninstall");
                }

                {
                    // In the two-argument form a failed token costs only the admin-uninstall
                    // shortcut; the password check below still runs.
                    List<string> passwordFilter = new List<string>()
                    {
                        UninstallPwdOverAllConfig1,
                    };

                    if (Service.Settings.HasUninstallPassword(passwordFilter) == false)
                    {
                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Arg2 Returning success, no uninstall password");
                        return (int)Error.Success;
                    }

                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Uninstall password exists.");

                    // This check uses the static Service.ProcessType, so the portal route is taken
                    // only in a Remote process.
                    if (Service.ProcessType == ProcessTypeID.Remote)
                    {
                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Throwing VUP to service to handle.");

                        // The request starts a user process running ShowUninstallDialog, with the
                        // filter id as its message. The PasswordResponse parsed from the reply
                        // decides the result, and no reply counts as failure.
                        WaitForPortalRequest passwdRequest = new WaitForPortalRequest();
                        passwdRequest.StartUserProcess = true;
                        passwdRequest.Function = "ShowUninstallDialog";
                        passwdRequest.CustomMsg = UninstallPwdOverAllConfig1;
                        passwdRequest.MaxWaitTime = 0;          // this window remains up indefinitely

                        passwdRequest.MakeRequest();
                        if (passwdRequest.ResponseReceived)
                        {
                            PasswordResponse pwdResp = new PasswordResponse();
                            pwdResp.ReadXml(passwdRequest.ResponseMsg);
                            if (pwdResp.Passed == true)
                            {
                                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Arg2 VerifyUninstallPassword (request): passed, {0}, {1}", pwdResp.Filter, passwdRequest.ResponseMsg);
                                return (int)Error.Success;
                            }
                            else
                            {
                                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Arg2 VerifyUninstallPassword (request): failed, {0}", passwdRequest.ResponseMsg);
                            }
                        }
                        else
                        {
                            Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Arg2 VerifyUninstallPassword: did not receive response from portal");
                        }
                    }
                    else
                    {
                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Handle VUP in command context.");

                        // Outside the Remote process the dialog is shown here. It receives the
                        // plain values of all passwords under the three uninstall filters and
                        // compares the entry itself. On success, the matching filter is looked up
                        // only for the log.
                        UninstallPwd_Dlg dlg = new UninstallPwd_Dlg();

                        passwordFilter = new List<string>()
                        {
                            UninstallPwdOverAllConfig1,
                            UninstallPwd,
                            Config_1_UninstallPwd,
                        };
                        List<TaggedString> filterPasswords = Service.Settings.UninstallPwdList(passwordFilter, true);
                        dlg.CompareList = TaggedString.ValueList(filterPasswords);
                        dlg.TitleText = Resources.Password_Title_Uninstall;
                        dlg.FailureAttemptsExceededMsg = Resources.Password_Attempts_Exceeded;
                        dlg.FailureMessage = Resources.Password_Mismatch_Try_Again;
                        dlg.FailureTitle = Resources.MessageBox_Client_Title;

                        dlg.ShowDialog();
                        if (dlg.Passed)
                        {
                            string filter = Service.Settings.UninstallPwdFilterMatch(passwordFilter, true, dlg.Password);
                            Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Arg2 VerifyUninstallPassword (dialog): passed, {0}", filter);
                            return (int)Error.Success;
                        }
                        else
                        {
                            Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Arg2 VerifyUninstallPassword (dialog): failed");
                        }
                    }

                    return (int)Error.InvalidFunction;
                }
            }
            else if (argv.Length == 3)  // vup <securityToken> <password>
            {
                string token = argv[1];
                if (VerifySecurityToken(token))
                {
                    string strPassword = null;

                    // With a valid token, an active admin-uninstall window skips the password
                    // entirely.
                    if (Service.Settings.IsAdminUninstall)
                    {
                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Returning success, admin uninstall");
                        return (int)Error.Success;
                    }

                    strPassword = argv[2];

                    {
                        List<string> passwordFilter = new List<string>()
                        {
                            UninstallPwdOverAllConfig1,
                        };

                        // Password corresponding to filter 1
                        if (!string.IsNullOrEmpty(strPassword))
                        {
                            // A supplied password is checked only when an uninstall password
                            // exists; otherwise any non-empty password passes. The uninstall list
                            // is tried first, then the override list in UserMode.Override, both
                            // across the three uninstall filters.
                            if (Service.Settings.HasUninstallPassword(passwordFilter))
                            {
                                // Validate password
                                passwordFilter = new List<string>()
                                {
                                    UninstallPwdOverAllConfig1,
                                    UninstallPwd,
                                    Config_1_UninstallPwd,
                                };

                                Service.Settings.InUninstallPwdList(strPassword, passwordFilter, out bool deploymentAccessGranted, out string filterMatch);
                                if (deploymentAccessGranted)
                                {
                                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Verify succeeded {0}", filterMatch);
                                    return (int)Error.Success;
                                }
                                else
                                {
                                    Service.Settings.InPwdList(true, (int)UserMode.Override, strPassword, passwordFilter, out deploymentAccessGranted, out filterMatch, out DateTime systemExpireTime);
                                    if (deploymentAccessGranted)
                                    {
                                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Verify succeeded: via override: {0}", filterMatch);
                                        return (int)Error.Success;
                                    }
                                    else
                                    {
                                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Verify failed of uninstall for password");
                                        return (int)Error.InvalidFunction;
                                    }
                                }
                            }
                            else
                            {
                                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Verify uninstall password succeeded, no password");

                                return (int)Error.Success;
                            }
                        }

                        // no password corresponding to filter 1
                        passwordFilter = new List<string>()
                        {
                            UninstallPwdOverAllConfig1,
                        };

                        // An empty password argument reaches this point and is handled like the
                        // two-argument form: pass if no password exists, otherwise prompt.
                        if (Service.Settings.HasUninstallPassword(passwordFilter) == false)
                        {
                            Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Returning success, no uninstall password");
                            return (int)Error.Success;
                        }

                        if (Service.ProcessType == ProcessTypeID.Remote)
                        {
                            WaitForPortalRequest passwdRequest = new WaitForPortalRequest();
                            passwdRequest.StartUserProcess = true;
                            passwdRequest.Function = "ShowUninstallDialog";
                            passwdRequest.CustomMsg = UninstallPwdOverAllConfig1;
                            passwdRequest.MaxWaitTime = 0;          // this window remains up indefinitely

                            passwdRequest.MakeRequest();
                            if (passwdRequest.ResponseReceived)
                            {
                                PasswordResponse pwdResp = new PasswordResponse();
                                pwdResp.ReadXml(passwdRequest.ResponseMsg);
                                if (pwdResp.Passed == true)
                                {
                                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, "VerifyUninstallPassword (request): passed, {0}, {1}", pwdResp.Filter, passwdRequest.ResponseMsg);
                                    return (int)Error.Success;
                                }
                                else
                                {
                                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, "VerifyUninstallPassword (request): failed, {0}", passwdRequest.ResponseMsg);
                                }
                            }
                            else
                            {
                                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "VerifyUninstallPassword: did not receive response from portal");
                            }
                        }
                        else
                        {
                            UninstallPwd_Dlg dlg = new UninstallPwd_Dlg();

                            passwordFilter = new List<string>()
                            {
                                UninstallPwdOverAllConfig1,
                                UninstallPwd,
                                Config_1_UninstallPwd,
                            };
                            List<TaggedString> filterPasswords = Service.Settings.UninstallPwdList(passwordFilter, true);
                            dlg.CompareList = TaggedString.ValueList(filterPasswords);
                            dlg.TitleText = Resources.Password_Title_Uninstall;
                            dlg.FailureAttemptsExceededMsg = Resources.Password_Attempts_Exceeded;
                            dlg.FailureMessage = Resources.Password_Mismatch_Try_Again;
                            dlg.FailureTitle = Resources.MessageBox_Client_Title;
                            dlg.ShowDialog();
                            if (dlg.Passed)
                            {
                                string filter = Service.Settings.UninstallPwdFilterMatch(passwordFilter, true, dlg.Password);
                                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "VerifyUninstallPassword (dialog): passed, {0}", filter);
                                return (int)Error.Success;
                            }
                            else
                            {
                                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "VerifyUninstallPassword (dialog): failed");
                            }
                        }

                        return (int)Error.InvalidFunction;
                    }
                }
                // Reached only when the token fails in the three-argument form.
                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "VerifyUninstallPassword: Failed authentication");
                return (int)Error.SecurityFailure;
            }
            Service.Log.Write(LogSeverity.Information, LogCat.Commands, "VerifyUninstallPassword: parameter count");
            return (int)Error.InvalidParameter;
        }

        /// <summary>
        /// ssUninstall &lt;token&gt;: removes the secure store and returns the store's own result
        /// code unchanged.
        /// </summary>
        int SSUninstallHandler(string[] argv)
        {
            if (argv.Length == 2)  // ssUninstall <securityToken>
            {
                if (VerifySecurityToken(argv[1]))
                {
                    int hr;
                    using (ServiceStore store = new ServiceStore("SS Uninstall", false, false))
                    {
                        hr = store.Uninstall(false);
                    }

                    return hr;
                }
                else
                {
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, "SSUninstall: Failed authentication");
                }
                return (int)Error.SecurityFailure;
            }
            Service.Log.Write(LogSeverity.Information, LogCat.Commands, "SSUninstall: parameter count");
            return (int)Error.InvalidParameter;
        }

        /// <summary>
        /// sesEnabled [token]: exit code 1 when SES is enabled and 0 when not. In the Remote
        /// process the answer comes from the SES feature's reply; a missing Response element or
        /// Enable attribute counts as disabled. Elsewhere Service.Settings.SESEnabled is read.
        /// Failed authentication and wrong argument counts return SecurityFailure, which differs
        /// from both 0 and 1.
        /// </summary>
        int SESEnabledCmd(string[] argv)
        {
            if (argv.Length == 1 || argv.Length == 2) // sesEnabled/sesEnabled <securityToken>
            {
                string token = null;
                if (argv.Length > 1)
                {
                    token = argv[1];
                }

                if (VerifySecurityToken(token))
                {
                    if (Service.ProcessType == ProcessTypeID.Remote)
                    {
                        int enabled = 0;

                        bool found;
                        using (XmlReader xInf = XmlHelper.FindElement(Operation.Request(this, eSensitivity.ES_Low, DALTALIXFeature.SES, (int)OpEvent.Op.SESReturnEnabled, null), "Response", out found))
                        {
                            if (found == true)
                            {
                                enabled = XmlHelper.ReadAttributeAsBool(xInf, "Enable", false) ? 1 : 0;
                            }
                        }
                        return enabled;
                    }

                    if (Service.Settings.SESEnabled)
                    {
                        return 1;
                    }

                    return 0;
                }
                else
                {
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, "SESEnabledCmd: Failed authentication");
                }
                return (int)Error.SecurityFailure;
            }
            Service.Log.Write(LogSeverity.Information, LogCat.Commands, "SESEnabledCmd: parameter count");
            return (int)Error.SecurityFailure;
        }

        /// <summary>
        /// sesSafeHarbors &lt;token&gt; is handled only in the Remote process; elsewhere the result
        /// stays InvalidFunction. Success requires the service's reply to be exactly S_OK.
        /// </summary>
        int SESSafeHarborCmd(string[] argv)
        {
            int result = (int)Error.InvalidFunction;
            if (ProcessType == ProcessTypeID.Remote)
            {
                if (argv.Length == 2) // sesSafeHarbors <securityToken>
                {
                    string token = null;

                    token = argv[1];

                    if (VerifySecurityToken(token))
                    {
                        if (Operation.Request(this, eSensitivity.ES_Low, DALTALIXFeature.SES, (int)OpEvent.Op.SESReturnSafeHarbors, null) == "S_OK")
                        {
                            result = (int)Error.Success;
                        }
                    }
                    else
                    {
                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, "SESSafeHarborCmd: Failed authentication");
                        result = (int)Error.SecurityFailure;
                    }
                }
                else
                {
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, "SESSafeHarborCmd: parameter count");
                    result = (int)Error.SecurityFailure;
                }
            }

            return result;
        }

        /// <summary>
        /// csd [token] &lt;0|1&gt; sets the local self-defense policy. 1 sets the allow mask to
        /// 0xFF, clears the deny mask and adds CSD to the configured features; 0 does the reverse
        /// and removes CSD. Any other text, including true or false, clears both masks, which
        /// CSDEnabledCmd reports as -1. The comparison is exact and case-sensitive. In the
        /// two-argument form the token is null.
        /// </summary>
        int CSDCmd(string[] argv)
        {
            // usage: no enforcement: esg csd 0
            //        full enforcement: esg csd 1

            if (argv.Length == 3 || argv.Length == 2)
            {
                string token;
                string arg2;

                if (argv.Length == 3) // esg csd <securityToken> <true/false>
                {
                    token = argv[1];
                    arg2 = argv[2];
                }
                else                  // esg csd <true/false>
                {
                    token = null;
                    arg2 = argv[1];
                }

                int desiredState = int.MinValue;

                if (string.Compare("0", arg2, false) == 0)
                {
                    desiredState = 0; // false
                }
                else if (string.Compare("1", arg2, false) == 0)
                {
                    desiredState = 1;
                }

                if (VerifySecurityToken(token))
                {
                    if (desiredState == int.MinValue)
                    {
                        Service.Settings.LocalCSDAllowed = 0x0;
                        Service.Settings.LocalCSDDenied = 0x0;
                    }
                    else if (desiredState == 1) // true
                    {
                        Service.Settings.LocalCSDAllowed = 0xFF;
                        Service.Settings.LocalCSDDenied = 0x0;

                        Service.Settings.AddConfigFeature(DALTALIXFeature.CSD);
                    }
                    else // false
                    {
                        // no enforcement policy
                        Service.Settings.LocalCSDAllowed = 0x0;
                        Service.Settings.LocalCSDDenied = 0xFF;

                        Service.Settings.RemoveConfigFeature(DALTALIXFeature.CSD);
                    }
                    // Settings are written before the driver clean-up, so the new policy persists
                    // even if the driver steps fail.
                    Service.Settings.Write(Producer);

                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, "CSD StandAlone: {0}",
                        TagList.Find(GlobalSettings.EnabledTagList, desiredState));

                    // Turning enforcement off also clears protection in the FSFD driver when it is
                    // running: defense is disabled on the common, interface and service stores,
                    // and each self-defense DFAC group is cleared. A group that fails to clear is
                    // logged and the loop moves on. An exception is logged as critical, and the
                    // command returns Success either way.
                    if (desiredState == 0)
                    {
                        using (FSFD iFSFD = new FSFD("CSD Standalone"))
                        {
                            try
                            {
                                if (iFSFD.IsRunning())
                                {
                                    using (EncStore iStore = EncStore.GetCommonStore(iFSFD, "Clear Protection"))
                                    {
                                        iStore.DisableDefense();
                                    }
                                    using (EncStore iStore = EncStore.GetInterfaceStore(iFSFD, "Clear Protection"))
                                    {
                                        iStore.DisableDefense();
                                    }
                                    using (EncStore iStore = EncStore.GetServiceStore(iFSFD, "Clear Protection"))
                                    {
                                        iStore.DisableDefense();
                                    }
                                    foreach (TagList itm in DFACRule.SelfDefenseTagGroups)
                                    {
                                        if (iFSFD.ClearDFACList((uint)itm.Tag) != (int)Error.Success)
                                        {
                                            Service.Log.Write(LogSeverity.Information, LogCat.Commands, eSensitivity.ES_Low, "CSD StandAlone: failed to remove: {0} Self Defense group", itm.Description);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Service.Log.Write(LogSeverity.Critical, LogCat.Commands, ex, "CSD StandAlone: FSFD Driver");
                            }
                        }
                    }

                    return (int)Error.Success;
                }
                else
                {
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, "CSD StandAlone: Failed authentication");
                }
                return (int)Error.SecurityFailure;
            }
            Service.Log.Write(LogSeverity.Information, LogCat.Commands, "CSD StandAlone: parameter count");
            return (int)Error.SecurityFailure;
        }

        /// <summary>
        /// csdEnabled [token]: returns -1 when neither mask is set, 1 when the allow mask is set,
        /// and 0 otherwise. Example: after csd 0 the allow mask is 0 and the deny mask 0xFF, so 0
        /// is returned.
        /// </summary>
        int CSDEnabledCmd(string[] argv)
        {
            if (argv.Length == 2 || argv.Length == 1) // esg csdEnabled/esg csdEnabled <securityToken>
            {
                string token;

                if (argv.Length == 2)
                {
                    token = argv[1];
                }
                else
                {
                    token = null;
                }

                if (VerifySecurityToken(token))
                {
                    int ret = 0;
                    if (Service.Settings.LocalCSDAllowed == 0x0 && Service.Settings.LocalCSDDenied == 0x0)
                    {
                        ret = -1;
                    }
                    else if (Service.Settings.LocalCSDAllowed != 0x0)
                    {
                        ret = 1;
                    }
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, "CSD Enabled StandAlone: returning: {0}", ret);
                    return ret;
                }
                else
                {
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, "CSD Enabled StandAlone: Failed authentication");
                }
                return (int)Error.SecurityFailure;
            }
            Service.Log.Write(LogSeverity.Information, LogCat.Commands, "CSD Enabled StandAlone: parameter count");
            return (int)Error.SecurityFailure;
        }

        /// <summary>
        /// wscRegistration [token] &lt;0|1&gt;: stores 0, 1, or int.MinValue for any other text in
        /// LocalWSCRegistration, and writes the settings. Choosing 0 also sets the firewall state
        /// to Off through WindowsSecurityCenter.
        /// </summary>
        int WSCRegistrationCmd(string[] argv)
        {
            if (argv.Length == 3 || argv.Length == 2)
            {
                string token;
                string arg2;
                if (argv.Length == 3) // esg wscRegistration <securityToken> <true/false>
                {
                    token = argv[1];
                    arg2 = argv[2];
                }
                else                  // esg wscRegistration <true/false>
                {
                    token = null;
                    arg2 = argv[1];
                }

                int desiredState = int.MinValue;
                if (string.Compare("0", arg2, false) == 0)
                {
                    desiredState = 0; // false
                }
                else if (string.Compare("1", arg2, false) == 0)
                {
                    desiredState = 1; // true
                }

                if (VerifySecurityToken(token))
                {
                    Service.Settings.LocalWSCRegistration = desiredState;
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, "WSC Registration StandAlone CMD setting LocalWSCRegistration value: {0} ", Service.Settings.LocalWSCRegistration);

                    Service.Settings.Write(Producer);

                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, "WSC Registration StandAlone: {0}", TagList.Find(GlobalSettings.EnabledTagList, desiredState));

                    if (desiredState == 0)
                    {
                        WindowsSecurityCenter.SetDALTALIXFirewallState((int)WindowsSecurityCenter.ReenforceState.Off);
                    }

                    return (int)Error.Success;
                }
                else
                {
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, "WSC Registration StandAlone: Failed authentication");
                }
                return (int)Error.SecurityFailure;
            }
            Service.Log.Write(LogSeverity.Information, LogCat.Commands, "WSC Registration StandAlone: parameter count");
            return (int)Error.SecurityFailure;
        }

        /// <summary>
        /// Maps LocalWSCRegistration to the exit code: int.MinValue gives -1, 1 gives 1, and every
        /// other value gives 0.
        /// </summary>
        int WSCRegistrationEnabledCmd(string[] argv)
        {
            if (argv.Length == 2 || argv.Length == 1) // esg wscRegistrationlEnabled/esg wscRegistrationlEnabled <securityToken>
            {
                string token;

                if (argv.Length == 2)
                {
                    token = argv[1];
                }
                else
                {
                    token = null;
                }

                if (VerifySecurityToken(token))
                {
                    int ret = 0;
                    // Value not found in local settings (hardware engine), must have received
                    // from enterprise server (hybrid / hybrid hardware) or not set (defaults to disabled hardware engine / disabled)
                    if (Service.Settings.LocalWSCRegistration == int.MinValue)
                    {
                        ret = -1;
                    }
                    else if (Service.Settings.LocalWSCRegistration == 1)
                    {
                        ret = 1;
                    }
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, "WSC Registration Enabled StandAlone: returning: {0}", ret);
                    return ret;
                }
                else
                {
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, "WSC Registration Enabled StandAlone: Failed authentication");
                }
                return (int)Error.SecurityFailure;
            }
            Service.Log.Write(LogSeverity.Information, LogCat.Commands, "WSC Registration Enabled StandAlone: parameter count");
            return (int)Error.SecurityFailure;
        }

        /// <summary>
        /// daltalixFirewallOn [token]: sets the reenforce state to Relaxed. A bad token or argument
        /// count returns SecurityFailure.
        /// </summary>
        int DALTALIXFirewallOn(string[] argv)
        {
            if (argv.Length == 1 || argv.Length == 2)
            {
                string token = null;
                if (argv.Length > 1)
                {
                    token = argv[1];
                }

                if (VerifySecurityToken(token))
                {
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, eSensitivity.ES_High, "Turning DALTALIX firewall on & Windows firewall off");
                    WindowsSecurityCenter.SetDALTALIXFirewallState((int)WindowsSecurityCenter.ReenforceState.Relaxed);
                    return (int)Error.Success;
                }
                else
                {
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, "ZERFirewallOn: Failed authentication");
                }
                return (int)Error.SecurityFailure;
            }
            Service.Log.Write(LogSeverity.Information, LogCat.Commands, "DALTALIXFirewallOn: incorrect parameter count");
            return (int)Error.SecurityFailure;
        }

        /// <summary>
        /// daltalixFirewallOff [token]: sets the reenforce state to Off, the same state
        /// wscRegistration 0 applies.
        /// </summary>
        int DALTALIXFirewallOff(string[] argv)
        {
            if (argv.Length == 1 || argv.Length == 2)
            {
                string token = null;
                if (argv.Length > 1)
                {
                    token = argv[1];
                }

                if (VerifySecurityToken(token))
                {
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, eSensitivity.ES_High, "Turning DALTALIX firewall off & Windows firewall on");
                    WindowsSecurityCenter.SetDALTALIXFirewallState((int)WindowsSecurityCenter.ReenforceState.Off);

                    return (int)Error.Success;
                }
                else
                {
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, "DALTALIXFirewallOff: Failed authentication");
                }

                return (int)Error.SecurityFailure;
            }
            Service.Log.Write(LogSeverity.Information, LogCat.Commands, "DALTALIXFirewallOff: incorrect parameter count");
            return (int)Error.SecurityFailure;
        }

        int LoadPolicy(string[] argv)
        {
            string callingFile = string.Empty;
            bool okToRun = false;

            if (argv.Length == 2) // loadPolicy <callingFile>
            {
                // during srv install, we are not adminmode, but
                // we do want to get the policy restored if we having an engine...

                // if the ISAT is there, we must be running the reinstall windows msi...
                if (string.IsNullOrEmpty(Service.Settings.ISAT))
                {
                    okToRun = true;

                    if (string.IsNullOrEmpty(argv[1]) == false)
                    {
                         callingFile = argv[1];
                    }
                }
            }
            else if (argv.Length == 3) // esg loadPolicy <securityToken> <callingFile>
            {
                if (VerifySecurityToken(argv[1]))
                {
                    okToRun = true;

                    if (string.IsNullOrEmpty(argv[2]) == false)
                    {
                         callingFile = argv[2];
                    }
                }
            }

            if (okToRun && string.IsNullOrEmpty(callingFile) == false)
            {
                if (File.Exists(callingFile) == false)
                {
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Load Policy failed: file not found, {0}", callingFile);
                    return (int)Error.SecurityFailure;
                }

                XmlDocument xDoc = new XmlDocument();
                if (LoadXMLFile(callingFile, xDoc) == false)
                {
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Load Policy failed: load xml document, {0}", callingFile);
                    return (int)Error.SecurityFailure;
                }

                int status = (int)Error.Success;
                using (ServiceStore store = new ServiceStore("LoadPolicy", false, false))
                {
                    // NewFileName picks an unused operation file name in this store; an empty name
                    // means the store reported an error.
                    string installSwitch = NewFileName(store, "NPOP");
                    if (string.IsNullOrEmpty(installSwitch))
                    {
                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Load Policy failed: new file name, {0}", callingFile);
                        return (int)Error.SecurityFailure;
                    }
                    // The policy is re-serialised through FormatOutput, so the stored copy is the
                    // parsed document, not the raw file bytes.
                    status = store.WriteEncryptedFile(installSwitch, XmlHelper.FormatOutput(xDoc));

                    if (status != (int)Error.Success)
                    {
                        Service.Log.Write(LogSeverity.Information, LogCat.Commands,
                                    "Load Policy failed: store write 0x{0:0x}, {1}", status, callingFile);
                        return (int)Error.SecurityFailure;
                    }
                    else
                    {
                        Service.Log.Write(LogSeverity.Information, LogCat.Commands,
                                    "Load Policy success: {0}", status);
                    }
                }

                return (int)Error.Success;
            }
            if (okToRun == false)
            {
                Service.Log.Write(LogSeverity.Information, LogCat.Commands,
                                    "Load Policy failed: auth token is present");
                return (int)Error.SecurityFailure;
            }

            Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Load Policy failed: parameter count");
            return (int)Error.SecurityFailure;
        }

        /// <summary>
        /// Loads the XML with XmlResolver set to null, so external resources the document refers to
        /// are not fetched. Returns false when the file is missing. Only FileNotFoundException is
        /// caught, so malformed XML raises an XmlException to the caller.
        /// </summary>
        private bool LoadXMLFile(string filePath, XmlDocument doc)
        {
            bool result = false;
            try
            {
                if (File.Exists(filePath))
                {
                    doc.XmlResolver = null;
                    doc.Load(filePath);
                    result = true;
                }
            }
            catch (FileNotFoundException ex)
            {
                ex.ToString();
            }
            return result;
        }

        /// <summary>
        /// Builds names from the prefix and successive NextNewOperationNumber values until the
        /// store reports FileNotFound for one, then writes Settings. A name that already exists
        /// (Success) leads to asking for another number; any other store result returns an empty
        /// string.
        /// </summary>
        public string NewFileName(DALTALIX.Store.EncStore store, string prefix)
        {
            string opFileName;

            while (true)
            {
                int opNbr = Service.Settings.NextNewOperationNumber;
                opFileName = Commands.OperationFileName(prefix, opNbr, "xml");
                int hr = store.EncryptedFileExists(opFileName);
                if (hr == (int)Error.FileNotFound)
                {
                    break;
                }
                if (hr != (int)Error.Success)
                {
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands,
                        "New Policy file name failed: 0x{0:x}", hr);

                    return string.Empty; // error
                }

                opFileName = string.Empty; // try again
            }
            if (string.IsNullOrEmpty(opFileName) == false)
            {
                Service.Settings.Write(null);
            }

            return opFileName;
        }

        /// <summary>
        /// upgrade: upgrades the secure store through ServiceUpgrade without reading any arguments,
        /// and returns InvalidFunction on failure.
        /// </summary>
        int PreRebootUpgrade(string[] argv)
        {
            ServiceUpgrade serviceUpgrade = new ServiceUpgrade();
            if (serviceUpgrade.UpgradeStore() == false)
            {
                Service.Log.Write(LogSeverity.Information, LogCat.Commands, eSensitivity.ES_Low, "Upgrade failed: store failed to upgrade");
                return (int)Error.InvalidFunction;
            }

            Service.Log.Write(LogSeverity.Information, LogCat.Commands, eSensitivity.ES_Low, "Upgrade: succeeded");
            return (int)Error.Success;
        }

        /// <summary>
        /// comment joins every argument after the command into one line in the Test log category.
        /// Example: comment build 42 ok logs 'Cmd: build 42 ok'. It always returns Success.
        /// </summary>
        int AddComment(string[] argv)
        {
            StringBuilder converstion = new StringBuilder();

            converstion.Append("Cmd:");
            for (int loop = 1; loop < argv.Length; loop++)
            {
                converstion.Append(' ');
                converstion.Append(argv[loop]);
            }

            Service.Log.Write(LogSeverity.Information, LogCat.Test, "{0}", converstion);

            return (int)Error.Success;
        }

        /// <summary>
        /// fdeHup [token]: same as hup, but checks the FDE uninstall password filter alone.
        /// </summary>
        int HasFDEUninstallPassword(string[] argv)
        {
            if (argv.Length == 1 || argv.Length == 2)  // hup/hup <securityToken>
            {
                string token = null;
                if (argv.Length > 1)
                {
                    token = argv[1];
                }
                if (VerifySecurityToken(token))
                {
                    List<string> passwordFilter = new List<string>() { FDEUninstallPwdOverAllConfig };

                    if (Service.Settings.HasUninstallPassword(passwordFilter))
                    {
                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, eSensitivity.ES_High, "Returning fde uninstall password found");
                        return (int)Error.Success;
                    }
                    else
                    {
                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, eSensitivity.ES_High, "Returning no fde uninstall password found");
                        return (int)Error.InvalidFunction;
                    }
                }
                else
                {
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, "HasFDEUninstallPassword: Failed authentication");
                }
                return (int)Error.SecurityFailure;
            }
            Service.Log.Write(LogSeverity.Information, LogCat.Commands, "HasFDEUninstallPassword: parameter count");
            return (int)Error.SecurityFailure;
        }

        /// <summary>
        /// fdeVup &lt;token&gt; &lt;password&gt; follows the three-argument vup flow, keyed on the
        /// FDE filter. The password is validated against the FDE and the three uninstall filters in
        /// the uninstall list, then against the override list with the same four filters. The
        /// prompt uses the FDE title. Returns Success, InvalidFunction, SecurityFailure for a bad
        /// token, or InvalidParameter for other counts.
        /// </summary>
        int VerifyFDEUninstallPassword(string[] argv)
        {
            // To be called by SES Client to support cleanup.
            if (argv.Length == 3) // fdeVup <securityToken> <password>
            {
                string token = argv[1];
                if (VerifySecurityToken(token))
                {
                    string strPassword = null;

                    if (Service.Settings.IsAdminUninstall)
                    {
                        Service.Log.Write(LogSeverity.Information, LogCat.FDE, "Returning success, admin uninstall");
                        return (int)Error.Success;
                    }

                    {
                        List<string> passwordFilter = new List<string>() { FDEUninstallPwdOverAllConfig };

                        strPassword = argv[2];

                        // An empty password falls through to the prompt path below, as in vup.
                        if (!string.IsNullOrEmpty(strPassword))
                        {
                            if (Service.Settings.HasUninstallPassword(passwordFilter))
                            {
                                // Validate password
                                List<string> validateFilter = new List<string>() { FDEUninstallPwdOverAllConfig, UninstallPwdOverAllConfig1, Config_1_UninstallPwd, UninstallPwd };
                                Service.Settings.InUninstallPwdList(strPassword, validateFilter, out bool deploymentAccessGranted, out string filterMatch);
                                if (deploymentAccessGranted)
                                {
                                    Service.Log.Write(LogSeverity.Information, LogCat.FDE, "FDE Uninstall Password: Verify succeeded, {0}", filterMatch);
                                    return (int)Error.Success;
                                }
                                else
                                {
                                    Service.Settings.InPwdList(true, (int)UserMode.Override, strPassword, validateFilter, out deploymentAccessGranted, out filterMatch, out DateTime systemExpireTime);
                                    if (deploymentAccessGranted)
                                    {
                                        Service.Log.Write(LogSeverity.Information, LogCat.FDE, "FDE Uninstall Password: Verify succeeded, via override, {0}", filterMatch);
                                        return (int)Error.Success;
                                    }
                                    else
                                    {
                                        Service.Log.Write(LogSeverity.Information, LogCat.FDE, eSensitivity.ES_High, "Verify failed of fde uninstall for password");
                                        return (int)Error.InvalidFunction;
                                    }
                                }
                            }
                            else
                            {
                                Service.Log.Write(LogSeverity.Information, LogCat.FDE, eSensitivity.ES_High, "Verify succeeded, no fde uninstall password, but password provided");
                                return (int)Error.Success;
                            }
                        }

                        if (!Service.Settings.HasUninstallPassword(passwordFilter))
                        {
                            Service.Log.Write(LogSeverity.Information, LogCat.FDE, "Returning success, no fde uninstall password");
                            return (int)Error.Success;
                        }

                        string dialogFilterMatch = string.Empty;
                        if (Service.ProcessType == ProcessTypeID.Remote)
                        {
                            WaitForPortalRequest passwdRequest = new WaitForPortalRequest();

                            passwdRequest.StartUserProcess = true;
                            passwdRequest.Function = "ShowUninstallDialog";
                            passwdRequest.CustomMsg = FDEUninstallPwdOverAllConfig;
                            passwdRequest.MaxWaitTime = 0;          // this window remains up indefinitely

                            passwdRequest.MakeRequest();

                            if (passwdRequest.ResponseReceived)
                            {
                                PasswordResponse pwdResp = new PasswordResponse();
                                pwdResp.ReadXml(passwdRequest.ResponseMsg);
                                if (pwdResp.Passed == true)
                                {
                                    Service.Log.Write(LogSeverity.Information, LogCat.FDE, "VerifyFDEUninstallPassword(internal), passed, filter: {0}, {1}", pwdResp.Filter, passwdRequest.ResponseMsg);
                                    return (int)Error.Success;
                                }
                                else
                                {
                                    Service.Log.Write(LogSeverity.Information, LogCat.FDE, "VerifyFDEUninstallPassword(internal), failed: {0}", passwdRequest.ResponseMsg);
                                }
                            }
                            else
                            {
                                Service.Log.Write(LogSeverity.Information, LogCat.FDE, "VerifyFDEUninstallPassword: did not receive response from portal");
                            }
                        }
                        else
                        {
                            UninstallPwd_Dlg dlg = new UninstallPwd_Dlg();
                            passwordFilter = new List<string>() { FDEUninstallPwdOverAllConfig, UninstallPwdOverAllConfig1, UninstallPwd, Config_1_UninstallPwd };

                            List<TaggedString> filterPasswords = Service.Settings.UninstallPwdList(passwordFilter, true);
                            dlg.CompareList = TaggedString.ValueList(filterPasswords);
                            dlg.TitleText = Resources.FDE_Uninstall_Client_Title;
                            dlg.FailureAttemptsExceededMsg = Resources.Password_Attempts_Exceeded;
                            dlg.FailureMessage = Resources.Password_Mismatch_Try_Again;
                            dlg.FailureTitle = Resources.MessageBox_Client_Title;

                            dlg.ShowDialog();
                            if (dlg.Passed)
                            {
                                dialogFilterMatch = Service.Settings.UninstallPwdFilterMatch(passwordFilter, true, dlg.Password);
                                Service.Log.Write(LogSeverity.Information, LogCat.FDE, "VerifyFDEUninstallPassword (Resource dialog): passed, filter: {0}", dialogFilterMatch);
                                return (int)Error.Success;
                            }
                            else
                            {
                                Service.Log.Write(LogSeverity.Information, LogCat.FDE, "VerifyFDEUninstallPassword (Resource dialog): failed");
                            }
                        }
                        return (int)Error.InvalidFunction;
                    }
                }
                else
                {
                    Service.Log.Write(LogSeverity.Information, LogCat.FDE, "VerifyFDEUninstallPassword: Failed authentication");
                }

                return (int)Error.SecurityFailure;
            }

            Service.Log.Write(LogSeverity.Information, LogCat.FDE, "VerifyFDEUninstallPassword: parameter count");

            return (int)Error.InvalidParameter;
        }

        /// <summary>
        /// fdeLoadPolicy &lt;path&gt; sends the path to the FDE feature as an FDELoadPolicy
        /// request. The Success attribute of the reply's Response element decides the result; if
        /// the element is absent, the result stays Success.
        /// </summary>
        int FdeLoadPolicy(string[] argv)
        {
            int result = (int)Error.Success;
            bool found = false;

            if (argv.Length < 2)
            {
                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "FdeLoadPolicy: parameter count");
                return (int)Error.InvalidParameter;
            }

            string response = Operation.Request(this, eSensitivity.ES_Low, DALTALIXFeature.FDE, (int)OpEvent.Op.FDELoadPolicy,argv[1]);
            using (XmlReader xReq = XmlHelper.FindElement(response, "Response", out found))
            {
                if (found == true)
                {
                    result = XmlHelper.ReadAttributeAsBool(xReq, "Success", false) == true ? (int)Error.Success : (int)Error.InvalidFunction;
                }
            }
            return result;
        }

        /// <summary>
        /// Quiet-mode flag that ProcessCommandLine sets from the q switch.
        /// </summary>
        static bool silent;
        public static bool Silent
        {
            get { return LocalCommandHandler.silent; }
            set { LocalCommandHandler.silent = value; }
        }

        /// <summary>
        /// Entry point for one command line. The q and d switches are looked up with Util.ArgFound,
        /// which receives args by reference, and IssueCommand gets that same array. d launches a
        /// debugger only when the build check allows it. A handler is created for the process type,
        /// loaded, run and unloaded. If Load fails, the result is InvalidFunction and no command
        /// runs.
        /// </summary>
        public static int ProcessCommandLine(string[] argv, ProcessTypeID processType)
        {
            string[] args = argv;
            Silent = Util.ArgFound(ref args, "q", true) >= 0;

            if (Util.ArgFound(ref args, "d", true) >= 0 && Build.IsObfuscated() == false)
            {
                Debugger.Launch();
            }

            int result = (int)Error.InvalidFunction;
            LocalCommandHandler handler = new LocalCommandHandler(processType);
            if (handler.Load())
            {
                result = handler.IssueCommand(args);
                handler.Unload();
            }

            return result;
        }

        /// <summary>
        /// bypassPbaWithRebootCount &lt;count&gt; &lt;password&gt; authenticates the password, then
        /// forwards count unchanged to the FDE feature as an FDEPbaReset request. The password
        /// passes on a case-sensitive match with any uninstall-list password under the FDE and
        /// three uninstall filters, or through the override list under the three uninstall filters.
        /// An empty reply, or an exception while reading it, is reported as Success; otherwise the
        /// reply's Success attribute decides.
        /// </summary>
        int BypassPbaWithRebootCount(string[] argv)
        {
            int result = (int)Error.Success;
            if (argv.Length < 3 || string.IsNullOrEmpty(argv[1]) || string.IsNullOrEmpty(argv[2]))
            {
                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "BypassPbaWithRebootCount invalid or empty arguments.");
                return (int)Error.InvalidFunction;
            }

            bool authenticated = false;
            string passwd = string.Empty;
            List<string> passwordFilter = new List<string>()
            {
                FDEUninstallPwdOverAllConfig,
                UninstallPwdOverAllConfig1,
                UninstallPwd,
                Config_1_UninstallPwd,
            };

            List<string> filterPasswordList = TaggedString.ValueList(Service.Settings.UninstallPwdList(passwordFilter, true));
            if (argv[2].Length > 0 && !string.IsNullOrEmpty(argv[2].ToString()))
            {
                passwd = argv[2].ToString();
            }
            foreach (string filterPassword in filterPasswordList)
            {
                if (string.Compare(passwd, filterPassword) == 0)
                {
                    authenticated = true;
                    break;
                }
            }
            // The override list is consulted even after a direct match, without the FDE filter;
            // either source is enough to authenticate.
            passwordFilter = new List<string>() { UninstallPwdOverAllConfig1, UninstallPwd, Config_1_UninstallPwd };
            Service.Settings.InPwdList(true, (int)UserMode.Override, passwd, passwordFilter, out bool deploymentAccessGranted, out string filterMatch, out DateTime systemExpireTime);
            if (deploymentAccessGranted)
            {
                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Verify PBA Override InPwdList succeeded {0}", filterMatch);
                authenticated = true;
            }

            if (!authenticated)
            {
                Service.Log.Write(LogSeverity.Information, LogCat.FDE, "BypassPbaWithRebootCount failed authentication.");
                return (int)Error.InvalidFunction;
            }

            Service.Log.Write(LogSeverity.Critical, LogCat.FDE, "BypassPbaWithRebootCount successfull authentication.");

            string response = Operation.Request(this, eSensitivity.ES_Low, DALTALIXFeature.FDE, (int)OpEvent.Op.FDEPbaReset, argv[1]);
            try
            {
                bool found = false;
                if (!string.IsNullOrEmpty(response))
                {
                    using (XmlReader xReq = XmlHelper.FindElement(response, "Response", out found))
                    {
                        if (found == true)
                        {
                            result = XmlHelper.ReadAttributeAsBool(xReq, "Success", false) == true ? (int)Error.Success : (int)Error.InvalidFunction;
                        }
                    }
                }
                else
                {
                    Service.Log.Write(LogSeverity.Critical, LogCat.FDE, "Null response when reading BypassPbaWithRebootCount response.  This is usually a success.");
                    result = (int)Error.Success;
                }
            }
            catch (Exception ex)
            {
                Service.Log.Write(LogSeverity.Critical, LogCat.FDE, "Exception reading BypassPbaWithRebootCount response.  This is usually a success. {0}", ex.ToString());
                result = (int)Error.Success;
            }

            return result;
        }

        /// <summary>
        /// pbaLoadPolicy &lt;path&gt;: same request and reply handling as fdeLoadPolicy, using the
        /// PbaLoadPolicy operation.
        /// </summary>
        int PbaLoadPolicy(string[] argv)
        {
            int result = (int)Error.Success;
            bool found = false;
            if (argv.Length < 2)
            {
                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "PbaLoadPolicy: parameter count");
                return (int)Error.InvalidParameter;
            }

            string response = Operation.Request(this, eSensitivity.ES_Low, DALTALIXFeature.FDE, (int)OpEvent.Op.PbaLoadPolicy, argv[1]);

            using (XmlReader xReq = XmlHelper.FindElement(response, "Response", out found))
            {
                if (found == true)
                {
                    result = XmlHelper.ReadAttributeAsBool(xReq, "Success", false) == true ? (int)Error.Success : (int)Error.InvalidFunction;
                }
            }
            return result;
        }

        /// <summary>
        /// componentStatus &lt;name&gt; in the Remote process posts a ComponentStatus operation and
        /// waits. No response gives NotSupported; otherwise the error code carried in the response
        /// XML is returned.
        /// </summary>
        int ComponentStatusHandler(string[] argv)
        {
            int result;

            if (argv.Length == 2)
            {
                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "ComponentStatusHandler: {0}", argv[1]);

                OpEvent opEvent = new OpEvent(OperationRequest, eSensitivity.ES_High, DALTALIXFeature.None, OpEvent.Op.ComponentStatus, argv[1]);
                WaitForResponseEvent response = new WaitForResponseEvent(LogCat.Commands, string.Format("Cmd: ComponentStatus: {0}", argv[1]), int.MaxValue, SpinWaitDefault);

                response.PostEvent(this,  opEvent);

                string responseMessage = response.ResponseMessage;
                if (response.ResponseCount != 0)
                {
                    result = ResponseXML.ResponseErrorCode(responseMessage);

                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, "ComponentStatusHandler: {0} - returning - {1}", argv[1], result);
                }
                else
                {
                    result = (int)Error.NotSupported;

                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, "ComponentStatusHandler: {0} - Not Supported - {1}", argv[1], result);
                }
            }
            else
            {
                result = (int)Error.InvalidParameter;

                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "ComponentStatusHandler: parameter count, {0}", result);
            }

            return result;
        }

        /// <summary>
        /// Stand-alone componentStatus supports only FDE, in any letter case. FDE settings are read
        /// first, and a missing settings file counts as readable. The status then comes from
        /// FDEStatus.ServiceStatus, cast to int. An exception leaves GeneralFailure, and other read
        /// errors are returned as they are.
        /// </summary>
        int ComponentStatusStandAloneHandler(string[] argv)
        {
            int result;

            if (argv.Length == 2)
            {
                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "ComponentStatusHandler(SA): {0}", argv[1]);

                if (string.Compare("FDE", argv[1], true) == 0)
                {
                    result = (int)Error.GeneralFailure;
                    try
                    {
                        result = FDESettings.Instance.Read(null);
                        if (result == (int)Error.FileNotFound || result == (int)Error.Success)
                        {
                            result = (int)FDEStatus.ServiceStatus();
                        }
                    }
                    catch (Exception ex)
                    {
                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, "ComponentStatusHandler(SA): {0} - failure - ", argv[1], ex);
                    }

                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, "ComponentStatusHandler(SA): {0} - returning - {1} ", argv[1], result);
                }
                else
                {
                    result = (int)Error.NotSupported;

                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, "ComponentStatusHandler(SA): {0} - Not Supported - {1}", argv[1], (int)Error.NotSupported);
                }
            }
            else
            {
                result = (int)Error.InvalidParameter;

                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "ComponentStatusHandler(SA): parameter count, {0}", (int)Error.InvalidParameter);
            }

            return result;
        }

        int TestAudit(string[] argv)
        {
            int result = (int)Error.Success;

            // Absorb any previous ServiceStore timeouts and post the audit
            using (new ServiceStore("Post FDE audit reports", false, false))
            {
                Service.Event.PostEvent(this,  new BoolEvent((long)(OpEvent.Op.FDEPostAudit), DALTALIXFeature.FDE, true));
            }

            return result;
        }

        /// <summary>
        /// encryptionDetails &lt;path&gt; or encryptionDetails -r &lt;path&gt;; three arguments
        /// without -r are rejected. The path decides between a file and a folder request. A remount
        /// is always posted: through WaitForResponseEvent plus a 3-second pause with -r, and as a
        /// plain event without. For an existing path the details request follows after 200 ms, and
        /// its reply's error code is returned, or GeneralFailure if none came. A first NotEncrypted
        /// result reruns the command once.
        /// </summary>
        int EncryptionDetails(string[] argv)
        {
            int result = (int)Error.Success;
            DateTime time = DateTime.Now;

            //first argument would be -r and the second file path
            bool rescan = argv.Length == 3 && argv[1].Equals("-r", StringComparison.CurrentCultureIgnoreCase);
            //check if just file path is supplied or -r flag is given for rescanning missing information
            if (argv.Length == 2 || rescan)
            {
                // With -r the path is the third argument; otherwise it is the second.
                string filePath = argv[rescan ? 2 : 1];
                OpEvent response = null;
                // A missing path sets FileNotFound but does not stop the remount and clear events
                // below.
                if (File.Exists(filePath))
                {
                    response = new OpEvent(OperationRequest, eSensitivity.ES_High, DALTALIXFeature.SES, OpEvent.Op.EncryptionDetailsFile, filePath);
                }
                else if (Directory.Exists(filePath))
                {
                    response = new OpEvent(OperationRequest, eSensitivity.ES_High, DALTALIXFeature.SES, OpEvent.Op.EncryptionDetailsFolder, filePath);
                }
                else
                {
                    result = (int)Error.FileNotFound;
                    Service.Log.Write(LogSeverity.Error, LogCat.Commands, "File or directory does not exist. {0}", filePath);
                }

                //Remount all removable volumes
                if (rescan)
                {
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Posting store encryption details event remount for {0}", filePath);

                    OpEvent opEvent = new OpEvent(OperationRequest, eSensitivity.ES_High, DALTALIXFeature.SES, OpEvent.Op.FDEEncryptionDetailsRemount, "Remount");
                    WaitForResponseEvent remountResponse = new WaitForResponseEvent(LogCat.Commands, "Remount removable drives", SpinWaitDefault, SpinWaitDefault);

                    DateTime remountTime = DateTime.Now;

                    remountResponse.PostEvent(this, opEvent);

                    Service.Log.Write(LogSeverity.Critical, LogCat.Commands, "Posted store encryption details event with remount, now getting encryption details for {0}", filePath);
                    Service.Log.Write(LogSeverity.Critical, LogCat.Commands, "Waited {0}ms for remount", DateTime.Now - remountTime);
                    System.Threading.Thread.Sleep(3000);
                }
                else
                {
                    OpEvent opEvent = new OpEvent(OperationRequest, eSensitivity.ES_High, DALTALIXFeature.SES, OpEvent.Op.FDEEncryptionDetailsRemount);
                    Service.Event.PostEvent(this,  opEvent);
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Posted store encryption details event, now getting encryption details for {0}", filePath);
                }

                //If the file path is valid, send a event for it and get info
                if (response != null)
                {
                    System.Threading.Thread.Sleep(200);
                    result = (int)Error.Success;

                    Service.Log.Write(LogSeverity.Critical, LogCat.Commands, "Posting get encryption details event for {0}", filePath);

                    WaitForResponseEvent opResponse = new WaitForResponseEvent(LogCat.Commands, string.Format("FileEncryptionDetails: {0}, waiting for response...", filePath), SpinWaitOperation, SpinWaitDefault);
                    opResponse.PostEvent(this,  response);

                    string responseMessage = opResponse.ResponseMessage;
                    if (opResponse.ResponseCount != 0)
                    {
                        result = ResponseXML.ResponseErrorCode(responseMessage);

                        // The rerun returns its result directly, so only the rerun posts a clear
                        // event for this path.
                        if (!runningAgain && result == (int)Error.NotEncrypted) //Sometimes the driver takes a little time to update
                        {
                            runningAgain = true;
                            Service.Log.Write(LogSeverity.Warning, LogCat.Commands, "CMD encryptionDetails {0} - couldn't find entry so remounting removable drives and attemping again", argv[1]);
                            return EncryptionDetails(argv);
                        }

                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, "CMD encryptionDetails {0} - returning {1}. Message: {2}", argv[1], result, ResponseXML.ResponseMessage(responseMessage));
                    }
                    else
                    {
                        result = (int)Error.GeneralFailure;

                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, "CMD encryptionDetails: {0} - Failed - {1}", argv[1], result);
                    }
                }

                //Clear the encryption details and rescan flags
                OpEvent clearEvent = new OpEvent(OperationRequest, eSensitivity.ES_High, DALTALIXFeature.SES, OpEvent.Op.EncryptionDetailsClear, filePath);
                // The clear event is posted for every path, whether or not it existed.
                Service.Event.PostEvent(this,  clearEvent);
                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Posted clear encryption details event");

            }
            else
            {
                result = (int)Error.InvalidParameter;

                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "encryptionDetails: invalid parameter count, {0}", result);
            }

            Service.Log.Write(LogSeverity.Information, LogCat.Commands, "EncryptionDetails took {0}ms to run", DateTime.Now - time);

            return result;
        }

        /// <summary>
        /// operation &lt;token&gt; &lt;name&gt; [param] in the Remote process. The name is looked
        /// up in OpEvent.ExternalOperationMap, which supplies the feature and the operation tag,
        /// and the parameter defaults to an empty string. The handler waits for the service's
        /// reply: none gives NotSupported, otherwise the response's error code is returned. An
        /// unknown name gives NotFound and a bad token gives SecurityFailure.
        /// </summary>
        int OperationHandler(string[] argv)
        {
            int result;

            if (argv.Length == 3 || argv.Length == 4)
            {
                string token = argv[1];

                if (VerifySecurityToken(token))
                {
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, "OperationHandler: {0}", argv[2]);

                    FTagList opTag = FTagList.Find(OpEvent.ExternalOperationMap, argv[2]);
                    if (opTag != null)
                    {
                        string opParam = string.Empty;
                        if (argv.Length == 4)
                        {
                            opParam = argv[3];
                        }
                        OpEvent opEvent = new OpEvent(OperationRequest, eSensitivity.ES_High, opTag.Feature, opTag.Tag, opParam);
                        WaitForResponseEvent response = new WaitForResponseEvent(LogCat.Commands, string.Format("Cmd: OperationHandler: {0}", argv[2]), int.MaxValue, SpinWaitDefault);

                        response.PostEvent(this,  opEvent);

                        string responseMessage = response.ResponseMessage;
                        if (response.ResponseCount != 0)
                        {
                            result = ResponseXML.ResponseErrorCode(responseMessage);

                            Service.Log.Write(LogSeverity.Information, LogCat.Commands, "OperationHandler: {0} - returning - {1}", argv[2], result);
                        }
                        else
                        {
                            result = (int)Error.NotSupported;

                            Service.Log.Write(LogSeverity.Information, LogCat.Commands, "OperationHandler: {0} - Not Supported - {1}", argv[2], result);
                        }
                    }
                    else
                    {
                        result = (int)Error.NotFound;

                        Service.Log.Write(LogSeverity.Information, LogCat.FDE, "OperationHandler: {0} - operation not found - {1}", argv[2], result);
                    }
                }
                else
                {
                    result = (int)Error.SecurityFailure;

                    Service.Log.Write(LogSeverity.Information, LogCat.FDE, "OperationHandler: {0} - Failed authentication - {1}", argv[2], result);
                }
            }
            else
            {
                result = (int)Error.InvalidParameter;

                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "OperationHandler: parameter count - {0} ", result);
            }

            return result;
        }

        /// <summary>
        /// Signature for stand-alone operations: the full argv plus the matched
        /// ExternalOperationMap entry.
        /// </summary>
        delegate int OpFeatureDelegate(string[] argv, FTagList opTag);

        /// <summary>
        /// Stand-alone operations, keyed by the operation's Description and compared ignoring case.
        /// parameterCount is the exact argv length required, so both entries need operation
        /// &lt;token&gt; &lt;name&gt; &lt;feature&gt;.
        /// </summary>
        OperationDelegates[] SAOpDelList = new OperationDelegates[]
        {
            new OperationDelegates ("AddFeature", ChangeConfiguredFeature,4),
            new OperationDelegates("RemoveFeature", ChangeConfiguredFeature,4),
        };

        /// <summary>
        /// Table entry that pairs an operation name with its handler and its required argument
        /// count.
        /// </summary>
        private class OperationDelegates
        {
            public string value;
            public OpFeatureDelegate operation;
            public int parameterCount;
            public OperationDelegates(string opValue, OpFeatureDelegate opDel, int pCount)
            {
                value = opValue;
                operation = opDel;
                parameterCount = pCount;
            }
        }

        /// <summary>
        /// Adds or removes a configured feature named by argv[3], in stand-alone mode. A
        /// ServiceStore is first opened with true as its second argument and disposed. The literal
        /// esm adds only ESM and returns. Other names go through Helper.FeatureList: FDE also gets
        /// a transition, ESM reached under another name adds ESM and One with a transition, and
        /// anything else is added plainly. Removal also clears external and driver blocks. Each
        /// change is written to Settings; an unknown name gives InvalidParameter.
        /// </summary>
        static int ChangeConfiguredFeature(string[] argv, FTagList opTag)
        {
            // Handle this before the feature has been added
            // Bring DALTALIX up without removing what is there
            ServiceStore init = new ServiceStore("ChangeConfiguredFeature: Ensure Store is Created", true, false);
            init.Dispose();

            int result;
            if (string.Compare(opTag.Description,"AddFeature",true) == 0)
            {
                if (string.Compare(argv[3],"esm",true)==0)
                {
                    Service.Settings.AddConfigFeature(DALTALIXFeature.ESM);
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, "ChangeConfiguredFeature: DALTALIXCommand was told to add the ZESM feature");
                    Service.Settings.Write(null);
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, eSensitivity.ES_Low, "ChangeConfiguredFeature: add config feature in stand-alone feature:  {0}", argv[3]);
                    return (int)Error.Success;
                }
                // The lookup falls back to 0, and a result equal to DALTALIXFeature.None is
                // rejected below.
                DALTALIXFeature value = (DALTALIXFeature)TagList.Find(Helper.FeatureList, argv[3], 0);
                if (value != DALTALIXFeature.None)
                {
                    if (value == DALTALIXFeature.FDE)
                    {
                        Service.Settings.AddConfigFeature(DALTALIXFeature.FDE);
                        Service.Settings.AddFeatureTransition(DALTALIXFeature.FDE);
                    }
                    if (value == DALTALIXFeature.ESM)
                    {
                        Service.Settings.AddConfigFeature(DALTALIXFeature.ESM);
                        Service.Settings.AddConfigFeature(DALTALIXFeature.One);
                        Service.Settings.AddFeatureTransition(DALTALIXFeature.ESM);
                    }
                    else
                    { 
                        Service.Settings.AddConfigFeature(value);
                    }
                   
                    Service.Settings.Write(null);
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, eSensitivity.ES_Low, "ChangeConfiguredFeature: add config feature in stand-alone feature:  {0}", argv[3]);

                    return (int)Error.Success;
                }
            }
            else if (string.Compare(opTag.Description, "RemoveFeature", true) == 0)
            {
                DALTALIXFeature value = (DALTALIXFeature)TagList.Find(Helper.FeatureList, argv[3], 0);
                if (value != DALTALIXFeature.None)
                {
                    Service.Settings.RemoveConfigFeature(value);
                    Service.Settings.ClearExternalBlock(value, "RemoveFeature");
                    Service.Settings.ClearDriverBlock(value, "RemoveFeature");
                    Service.Settings.Write(null);
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, eSensitivity.ES_Low, "ChangeConfiguredFeature: remove config feature in stand-alone mode:  {0}", argv[3]);

                    return (int)Error.Success;
                }
            }

            result = (int)Error.InvalidParameter;

            Service.Log.Write(LogSeverity.Information, LogCat.Commands, eSensitivity.ES_Low, "ChangeConfiguredFeature: failed operation, invalid feature tag {0}, returning {1} ", argv[3], result);

            return result; // indicate failure
        }

        //sef command handler
        int SAOperationHandler(string[] argv)
        {
            // Stand-alone counterpart of OperationHandler, with the same argument forms and
            // lookup, but it runs a local delegate from SAOpDelList instead of posting to the
            // service. A bad token gives AccessDenied here. An operation without a delegate gives
            // NotSupported, and a count other than the delegate's gives InvalidParameter.
            int result;

            if (argv.Length == 3 || argv.Length == 4)
            {
                string token = argv[1];

                if (VerifySecurityToken(token))
                {
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, "SAOperationHandler: {0}", argv[2]);

                    FTagList opTag = FTagList.Find(OpEvent.ExternalOperationMap, argv[2]);
                    if (opTag != null)
                    {
                        OperationDelegates operation = null;
                        foreach (OperationDelegates opDel in SAOpDelList)
                        {
                            if (string.Compare(opTag.Description, opDel.value, true) == 0)
                            {
                                operation = opDel;
                                break;
                            }
                        }

                        if (operation != null)
                        {
                            if (operation.parameterCount == argv.Length)
                            {
                                result = operation.operation(argv, opTag);
                            }
                            else
                            {
                                result = (int)Error.InvalidParameter;
                                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "SAOperationHandler: failed operation parameter count - {0} ", result);
                            }
                        }
                        else
                        {
                            result = (int)Error.NotSupported;
                            Service.Log.Write(LogSeverity.Information, LogCat.Commands, "SAOperationHandler: {0} - Not Supported - {1}", argv[2], result);
                        }
                    }
                    else
                    {
                        result = (int)Error.NotFound;

                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, "SAOperationHandler: {0} - operation not found - {1}", argv[2], result);
                    }
                }
                else
                {
                    result = (int)Error.AccessDenied;

                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, "SAOperationHandler: {0} - Failed authentication - {1}", argv[2], result);
                }
            }
            else
            {
                result = (int)Error.InvalidParameter;

                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "SAOperationHandler: failed parameter count - {0} ", result);
            }

            return result;
        }

        /// <summary>
        /// Forwards a session command to the service with the current process's session id appended
        /// as the last argument. Example: about in session 2 is sent as about 2. ignoreException is
        /// false, so a RemotingException is logged with its details.
        /// </summary>
        int SessionHandler(string[] argv)
        {
            if (argv == null || argv.Length < 1)
            {
                return (int)Error.InvalidParameter;
            }

            string[] newList = new string[argv.Length + 1];

            argv.CopyTo(newList, 0);
            using (Process sessionAgent = Process.GetCurrentProcess())
            {
                newList[argv.Length] = sessionAgent.SessionId.ToString();
            }

            Service.Log.Write(LogSeverity.Information, LogCat.Commands,
                                  "Executing: SessionHandler: {0} with {1} parameters", argv[0], argv.Length - 1);

            // The full command line is logged separately at high sensitivity, apart from the
            // name-and-count message above.
            string fullCmdLine = argv[0] + " " + Util.GetArgumentString(argv, 1);
            Service.Log.Write(LogSeverity.Information, LogCat.Commands, eSensitivity.ES_High,
                                  "Executing: SessionHandler: {0}", fullCmdLine);

            IssueClientCommand(newList, out int result, false);

            return result;
        }

        /// <summary>
        /// This handler and the following Session* handlers pass argv unchanged to SessionHandler;
        /// they differ only in which table entries refer to them.
        /// </summary>
        int SessionEncryptionMgmtDialogHandler(string[] argv)
        {
            return SessionHandler(argv);
        }

        int SessionFolderEncryptionDialogHandler(string[] argv)
        {
            return SessionHandler(argv);
        }

        int SessionMSFolderShellExtensionHandler(string[] argv)
        {
            return SessionHandler(argv);
        }

        int SessionAboutHandler(string[] argv)
        {
            return SessionHandler(argv);
        }

        int SessionHelpCmdHandler(string[] argv)
        {
            return SessionHandler(argv);
        }

        int SessionSesaboutCmdHandler(string[] argv)
        {
            return SessionHandler(argv);
        }

        int SessionLogWatcherHandler(string[] argv)
        {
            return SessionHandler(argv);
        }

        int SessionAgentStatusHandler(string[] argv)
        {
            return SessionHandler(argv);
        }

        int SessionViewPolicyHandler(string[] argv)
        {
            return SessionHandler(argv);
        }

        /// <summary>
        /// support takes no arguments, and any extra argument gives NotFound. If Execute returns
        /// that value, IssueCommand treats it as a session failure and goes on to the service and
        /// stand-alone attempts.
        /// </summary>
        int SessionSupportPasswordCmdDelegate(string[] argv)
        {
            // This command is only supported with 1 argument.
            // Check for the requirements that aren't checked in the delegate
            if (argv.Length == 1)
            {
                return SessionHandler(argv);
            }

            return (int)Error.NotFound;
        }

        /// <summary>
        /// Forwards diagnostics commands to the service. With exactly one argument after the
        /// command, argv is sent as given; otherwise the current user's desktop directory path is
        /// appended. Example: diagnostics alone is sent as diagnostics followed by the desktop
        /// path.
        /// </summary>
        int DiagnosticsHandler(string[] argv)
        {
            if (argv == null || argv.Length < 1)
            {
                return (int)Error.InvalidParameter;
            }

            string[] newList;
            int result;

            if (argv.Length == 2)
            {
                newList = argv;
            }
            else
            {
                string desktopFolderPath = DALTALIX.Native.Win32.shell.GetFolderPath((int)DALTALIX.Native.Win32.shell.CSIDL.DESKTOPDIRECTORY);

                newList = new string[argv.Length + 1];

                argv.CopyTo(newList, 0);
                newList[argv.Length] = desktopFolderPath;

                Service.Log.Write(LogSeverity.Information, LogCat.Commands,
                                      "Executing: DiagnosticsHandler: {0} with {1} parameters", argv[0], argv.Length - 1);

                string fullCmdLine = argv[0] + " " + Util.GetArgumentString(argv, 1);
                Service.Log.Write(LogSeverity.Information, LogCat.Commands, eSensitivity.ES_High,
                                      "Executing: SessionHandler: {0}", fullCmdLine);
            }

            IssueClientCommand(newList, out result, false);

            return result;
        }

        /// <summary>
        /// Splits a tag=value argument, which must contain exactly one '='. device=abc gives device
        /// and abc, and =x gives an empty tag and x. abc or a=b=c return BadFormat.
        /// </summary>
        int SplitTag(string arg, out string tag, out string value)
        {
            tag = string.Empty;
            value = string.Empty;

            string[] split = arg.Split(new char[] { '=' });
            if ((split.Length == 2))
            {
                tag = split[0];
                value = split[1];

                return (int)Error.Success;
            }

            return (int)Error.BadFormat;
        }

        /// <summary>
        /// Returns a random string of letters. Its length is minSize when the two sizes are equal,
        /// otherwise minSize plus a random value below maxSize - minSize, so maxSize itself is
        /// never reached: (2, 6) gives 2 to 5 characters. Values 0-25 become A-Z and 26-51 become
        /// a-z, and upperOnly limits draws to 0-25. Example: a draw of 30 gives e.
        /// </summary>
        string RandomString(int minSize, int maxSize, bool upperOnly)
        {

            StringBuilder converstion = new StringBuilder();
            using (RandomNumberGenerator rand = RandomNumberGenerator.Create())
            {
                int shift = upperOnly ? 26 : 52;
                int size;

                if (maxSize == minSize)
                {
                    size = minSize;
                }
                else
                {
                    size = NextRandom(rand, maxSize - minSize) + minSize;
                }

                for (int loop = 0; loop < size; loop++)
                {
                    char c;
                    int val = NextRandom(rand, shift);

                    if (val > 25)
                    {
                        c = Convert.ToChar((val - 26) + (int)'a');
                    }
                    else
                    {
                        c = Convert.ToChar(val + (int)'A');
                    }

                    converstion.Append(c);
                }
            }

            return converstion.ToString();
        }

        /// <summary>
        /// Draws four bytes from the generator and returns their UInt32 value modulo range, giving
        /// 0 to range - 1. A range of 0 or less returns 0.
        /// </summary>
        private static int NextRandom(RandomNumberGenerator rand, int range)
        {
            if (range <= 0)
            {
                return 0;
            }

            byte[] buffer = new byte[4];
            rand.GetBytes(buffer);
            return (int)(BitConverter.ToUInt32(buffer, 0) % (uint)range);
        }

        /// <summary>
        /// Builds a cleanup key tied to the stored zone id, uppercased, and returns it in key. The
        /// key combines the password, a random 2-5 letter string, the expiry in whole hours from
        /// SupportPassword.ExpireBase to now plus exDays, the ForAgent and HideFromUI flags, and
        /// the optional device and name tags, which follow an empty first entry. A missing zone id,
        /// or one equal to BadZoneId, returns SecurityFailure.
        /// </summary>
        int GenCleanupKeyToFile(string password, int exDays, List<TaggedString> additionals, out string key)
        {
            key = string.Empty;
            int result = (int)Error.Success;

            string zoneID;

            TaggedDataStore.Instance.Item(LocationManager, ZoneIDNode, out zoneID);

            if (string.IsNullOrEmpty(zoneID) || string.Compare(zoneID, BadZoneId, true) == 0)
            {
                result = (int)Error.SecurityFailure;
                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Valid zone id was not found, returning 0x{0}", result);
                return result;
            }

            string zoneId = zoneID.ToUpper();
            SupportPassword keyGenerator = new SupportPassword(new KeyHelper());

            List<string> crytoStringList = new List<string>();
            string cryptoString = RandomString(2, 6, false);
            crytoStringList.Add(cryptoString);
            // The hour count is truncated toward zero. Example: exDays 7 adds 168 hours to the
            // hours already elapsed since ExpireBase.
            TimeSpan expireTime = DateTime.Now.AddDays(exDays) - SupportPassword.ExpireBase;
            int expireHours = (int)expireTime.TotalHours;

            const int flags = (int)(SupportPassword.Features.ForAgent | DALTALIX.Auth.SupportPassword.Features.HideFromUI);

            List<string> stringList = new List<string>();
            stringList.Add(string.Empty);
            stringList.Add(TaggedString.FindWithDefault(additionals, "device", string.Empty).Value);
            stringList.Add(TaggedString.FindWithDefault(additionals, "name", string.Empty).Value);

            // generate the access code key
            string hash = keyGenerator.GenerateHash(password, zoneId.ToUpper(), crytoStringList, expireHours, flags, stringList);
            key = keyGenerator.BuildKey(hash, crytoStringList, expireHours, flags);

            Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Cleanup key was generated");

            try
            {
                // The key is also saved to a temp file named CleanupKey. A save failure is logged
                // but leaves the result at Success.
                Helper.WriteUTF8File(Service.Directories.GetTempFilePath("CleanupKey"), key);
            }
            catch (Exception ex)
            {
                Service.Log.Write(LogSeverity.Information, LogCat.Commands, ex, "Save cleanup key to file failed, returning 0x{0}", result);
            }

            return result;
        }

        /// <summary>
        /// cleanupGenKey &lt;adminPassword&gt; &lt;keyPassword&gt; &lt;days&gt; [tag=value]
        /// [tag=value]. days must parse as an integer, and each optional argument must split into a
        /// tag and a value. The admin password must match the uninstall list, or failing that the
        /// override list, under the three uninstall filters; an empty one gives AccessDenied. On
        /// success the key is printed to the console.
        /// </summary>
        int GenCleanupKey(string[] argv)
        {
            int result = (int)Error.Success;

            if (argv.Length >= 4 && argv.Length <= 6)
            {
                string adminPassword = argv[1];
                string keyPassword = argv[2];
                string devAgent = argv[3];

                int exDays;

                if (!int.TryParse(devAgent,out exDays))
                {
                    result = (int)Error.InvalidParameter;
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, " invalid expire days: {0} - error: {1} ", devAgent, result);
                    return result;
                }

                List<TaggedString> additionals = new List<TaggedString>();
                if (argv.Length >= 5)
                {
                    string kvp;
                    string value;

                    result = SplitTag(argv[4], out kvp, out value);
                    if (result != (int)Error.Success)
                    {
                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, " failed parsing arg 4: {0} - error: {1} ", argv[4], result);
                        return result;
                    }
                    additionals.Add(new TaggedString(kvp, value));
                }

                if (argv.Length >= 6)
                {
                    string kvp;
                    string value;

                    result = SplitTag(argv[5], out kvp, out value);
                    if (result != (int)Error.Success)
                    {
                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, " failed parsing arg 5: {0} - error: {1} ", argv[5], result);
                        return result;
                    }
                    additionals.Add(new TaggedString(kvp, value));
                }

                if (!string.IsNullOrEmpty(adminPassword))
                {
                    List<string> filterMatchList = new List<string>() { UninstallPwdOverAllConfig1, UninstallPwd, Config_1_UninstallPwd };

                    Service.Settings.InUninstallPwdList(adminPassword, filterMatchList, out bool deploymentAccessGranted, out string filterMatch);
                    if (!deploymentAccessGranted)
                    {
                        Service.Settings.InPwdList(true, (int)UserMode.Override, adminPassword, filterMatchList, out deploymentAccessGranted, out string adminFilterMatch, out DateTime systemExpireTime);
                        if (!deploymentAccessGranted)
                        {
                            result = (int)Error.AccessDenied;
                            Service.Log.Write(LogSeverity.Information, LogCat.Commands, "password did not validated, returning 0x{0}", result);
                            return result;
                        }
                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, "password validated, filter: {0}", adminFilterMatch);
                    }
                    else
                    {
                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, "password validated, filter: {0}", filterMatch);
                    }
                }
                else
                {
                    result = (int)Error.AccessDenied;
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Verify password failed, no password, returning 0x{0}", result);
                    return result;
                }

                string key;
                result = GenCleanupKeyToFile(keyPassword, exDays, additionals, out key);

                // Output the results
                if (result == (int)Error.Success)
                {
                    Console.WriteLine(key);
                }
            }
            else
            {
                result = (int)Error.InvalidParameter;
                Service.Log.Write(LogSeverity.Information, LogCat.Commands, " parameter count: {0} - error: {1} ", argv.Length, result);
            }

            return result;
        }

        /// <summary>
        /// Validates a support key. Keys flagged AllConfig are tried against each password stored
        /// under UninstallPwdOverAllConfig1, ignoring the supplied password, stopping at the first
        /// that validates or reports expiry. Other keys use the supplied password. Returns TimedOut
        /// when a check reported expiry, otherwise Success whether or not the key validated, so
        /// callers must also test authenticated.
        /// </summary>
        int AuthSupportKey(string key, string password, string clientId, out bool authenticated)
        {
            authenticated = false;
            bool expired = false;

            SupportPassword security = new SupportPassword(new KeyHelper());
            if ((security.Flags(key) & (int)SupportPassword.Features.AllConfig) != 0)
            {
                List<string> passwdFilter = new List<string>();
                passwdFilter.Add(UninstallPwdOverAllConfig1);
                
                List<TaggedString> filterPasswords = Service.Settings.PwdList(passwdFilter);
                foreach (TaggedString str in filterPasswords)
                {
                    if (Helper.IdEqual(str.Tag, UninstallPwdOverAllConfig1))
                    {
                        // The first argument 3 and the null are passed as they stand; the machine
                        // and user names tie validation to the current machine and user.
                        authenticated = security.ValidateKey(3, key, str.Value, clientId, null, Machine.Name, Environment.UserName, out expired);
                        if (authenticated || expired)
                        {
                           break;
                        }
                    }
                }
            }
            else
            {
                authenticated = security.ValidateKey(3, key, password, clientId, null, Machine.Name, Environment.UserName, out expired);
            }

            if (expired)
            {
                return (int)Error.TimedOut;
            }

            return (int)Error.Success;
        }

        /// <summary>
        /// cleanupGenSupportKey &lt;supportKey&gt; &lt;password&gt; &lt;clientId&gt;
        /// &lt;keyPassword&gt; &lt;days&gt; [tag=value] [tag=value] issues a cleanup key backed by
        /// a valid support key. The support key must authenticate, must not be expired, and must
        /// carry the Agent, Support or UpdateCheck flag. The new key cannot outlive it. Example: a
        /// support key expiring in 3.6 days with 10 requested gives 3 days, the fraction dropped.
        /// The key is then built and printed as in cleanupGenKey.
        /// </summary>
        int GenCleanupKeySupport(string[] argv)
        {
            int result = (int)Error.Success;

            if (argv.Length >= 6 && argv.Length <= 8)
            {
                string key = argv[1];
                string password = argv[2];
                string clientId = argv[3];
                string keyPassword = argv[4];
                string devAgent = argv[5];

                int exDays;
                if (!int.TryParse(devAgent, out exDays))
                {
                    result = (int)Error.InvalidParameter;
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, " invalid expire days: {0} - error: {1} ", devAgent, result);
                    return result;
                }

                List<TaggedString> additionals = new List<TaggedString>();
                if (argv.Length >= 7)
                {
                    string kvp;
                    string value;

                    result = SplitTag(argv[6], out kvp, out value);
                    if (result != (int)Error.Success)
                    {
                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, " failed parsing arg 6: {0} - error: {1} ", argv[6], result);
                        return result;
                    }
                    additionals.Add(new TaggedString(kvp, value));
                }

                if (argv.Length >= 8)
                {
                    string kvp;
                    string value;

                    result = SplitTag(argv[7], out kvp, out value);
                    if (result != (int)Error.Success)
                    {
                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, " failed parsing arg 7: {0} - error: {1} ", argv[7], result);
                        return result;
                    }
                    additionals.Add(new TaggedString(kvp, value));
                }

                // This instance is used only for flag and expiry reads; AuthSupportKey builds its
                // own.
                SupportPassword security = new SupportPassword(new KeyHelper());

                bool authenticated;
                result = AuthSupportKey(key, password, clientId, out authenticated);
                if (result == (int)Error.TimedOut)
                {
                    DateTime expTime = security.ExpireTime(key);
                    result = (int)Error.AccessDenied;
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, " support key failed, expired: {0} - error: {1} ", expTime.ToLocalTime(),result);
                    return result;
                }

                if (result != (int)Error.Success)
                {
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, " validating support key - error: {0} ", result);
                   return result;
                }

                if (!authenticated)
                {
                    result = (int)Error.AccessDenied;
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, " support key failed to authenicate - error: {0} ", result);
                    return result;
                }

                int flags = security.Flags(key);
                if (!SupportPassword.HasFlag(flags,(int)SupportPassword.Features.Agent) &&
                    !SupportPassword.HasFlag(flags, (int)SupportPassword.Features.Support) && 
                    !SupportPassword.HasFlag(flags, (int)SupportPassword.Features.UpdateCheck))
                {
                    result = (int)Error.AccessDenied;
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, " support key failed, not correct type - error: {0} ", result);
                    return result;
                }

                DateTime keyValid = security.ExpireTime(key);
                if (Helper.DateCompare(keyValid, DateTime.Now.AddDays(exDays)) < 0)
                {
                    int days = (int)(keyValid - DateTime.Now).TotalDays;

                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, " support key expires {0}, reducing new key ex time from {1} to: {2} ", keyValid.ToLocalTime(), exDays, days);

                    exDays = days;
                }

                string cleanupKey;
                result = GenCleanupKeyToFile(keyPassword, exDays, additionals, out cleanupKey);
                
                // Output the results
                if (result == (int)Error.Success)
                {
                    Console.WriteLine(cleanupKey);
                }
            }
            else
            {
                result = (int)Error.InvalidParameter;
                Service.Log.Write(LogSeverity.Information, LogCat.Commands, " parameter count: {0} - error: {1} ", argv.Length, result);
            }
            return result;
        }

        /// <summary>
        /// Checks structure only, with no password: more than 12 characters, ending in '0', a
        /// feature list that parses, and an expiry other than DateTime.MinValue. Any exception, for
        /// example from a null key, returns false.
        /// </summary>
        bool KeyIsValid(string key)
        {
            try
            {
                if (key.Length > 12)
                {
                    if ((key[key.Length-1] == '0')) // zero revision.
                    {
                        SupportPassword security = new SupportPassword(new KeyHelper());
                        security.FeatureList(key);
                        if (security.ExpireTime(key) != DateTime.MinValue) // internal validation
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ex.ToString();
            }

            return false;
        }

        /// <summary>
        /// isASupportKey &lt;key&gt; [flags]. Without flags, a structurally valid key gives
        /// Success. With an integer mask, a GeneralKey key always gives Success; otherwise the
        /// key's flags must share at least one bit with the mask. Example: key flags 6 with mask 4
        /// succeed, while mask 1 gives InvalidFunction. A non-integer mask gives InvalidParameter.
        /// </summary>
        int IsSupportKey(string[] argv)
        {
            int result = (int)Error.Success;

            if (argv.Length >= 2 && argv.Length <= 3)
            {
                if (KeyIsValid(argv[1]))
                {
                    if (argv.Length == 3)
                    {
                        int flags = new SupportPassword(new KeyHelper()).Flags(argv[1]);
                        int match = 0;
                        if (!int.TryParse(argv[2], out match))
                        {
                            result = (int)Error.InvalidParameter;
                            Service.Log.Write(LogSeverity.Information, LogCat.Commands, " could not parse flags: {0} - error: {1} ", argv[2], result);
                            return result;
                        }

                        if ((flags & (int)SupportPassword.Features.GeneralKey)!=0)
                        {
                            result = (int)Error.Success;
                            Service.Log.Write(LogSeverity.Information, LogCat.Commands, " key flags: {0}, matches: {1} - returning: {2} ", flags, argv[2], result);
                            return result;
                        }
                        else if ((flags & match) != 0)
                        {
                            result = (int)Error.Success;
                            Service.Log.Write(LogSeverity.Information, LogCat.Commands, " key flags: {0}, matches: {1} - returning: {2} ", flags, argv[2], result);
                            return result;
                        }
                        else
                        {
                            result = (int)Error.InvalidFunction;
                            Service.Log.Write(LogSeverity.Information, LogCat.Commands, " key flags: {0}, did not match: {1} - returning: {2} ", flags, argv[2], result);
                            return result;
                        }
                    }
                    else
                    {
                        result = (int)Error.Success;
                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Valid support key: {0}, returning {1} ", argv[1], result);
                    }
                }
                else
                {
                    result = (int)Error.InvalidFunction;
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, " not a valid support key: {0}, returning {1} ", argv[1], result);
                }
            }
            else
            {
                result = (int)Error.InvalidParameter;
                Service.Log.Write(LogSeverity.Information, LogCat.Commands, " parameter count: {0} - error: {1} ", argv.Length, result);
            }

            return result;
        }

        /// <summary>
        /// cleanupValidate &lt;key&gt; &lt;password&gt; [clientId]. The key must be structurally
        /// valid and pass HasFlag for the combined ForAgent and HideFromUI mask or for the Local
        /// flag, else AccessDenied. With a client id, and a key that is GeneralKey or not Local,
        /// the key is authenticated against that client id. Otherwise it is authenticated against
        /// the stored zone id, uppercased, which is the value GenCleanupKeyToFile builds keys with.
        /// Any authentication error or rejection ends the command.
        /// </summary>
        int ValidateCleanup(string[] argv)
        {
            int result = (int)Error.Success;

            if (argv.Length >= 3 && argv.Length <= 4)
            {
                string key = argv[1];
                string password = argv[2];
                string clientId = argv.Length == 4 ? argv[3] : string.Empty;
                   
                bool validted = false;

                int flags = (int)(SupportPassword.Features.ForAgent | SupportPassword.Features.HideFromUI);
                if (KeyIsValid(key) == false)
                {
                    result = (int)Error.AccessDenied;
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, " not a valid support key: {0}, returning {1} ", key, result);
                    return result;
                }

                int keyFlags = new SupportPassword(new KeyHelper()).Flags(key);
                if (!SupportPassword.HasFlag(keyFlags,flags) && !SupportPassword.HasFlag(keyFlags, (int)SupportPassword.Features.Local))
                {
                    result = (int)Error.AccessDenied;
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, " key {0}, does not support flags requested: {1}, flags found: {2}, returning {3} ", key, flags, keyFlags, result);
                    return result;
                }

                bool vendor = false;
                if (!string.IsNullOrEmpty(clientId))
                {
                    if (SupportPassword.HasFlag(keyFlags, (int)SupportPassword.Features.GeneralKey))
                    {
                        vendor = true;
                    }
                    else if (!SupportPassword.HasFlag(keyFlags, (int)SupportPassword.Features.Local))
                    {
                        vendor = true;
                    }
                    else
                    {
                        clientId = clientId.ToUpper();
                    }
                }

                if (vendor)
                {
                    result = AuthSupportKey(key, password, clientId, out validted);
                    if (result != (int)Error.Success)
                    {
                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, " support key, validation failure, returning error: {0} ", result);
                        return result;
                    }

                    if (!validted)
                    {
                        result = (int)Error.AccessDenied;
                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, " support key failed to authenicate - error: {0} ", result);
                        return result;
                    }
                }
                else
                {
                    string zoneID;
                    TaggedDataStore.Instance.Item(LocationManager, ZoneIDNode, out zoneID);

                    if (string.IsNullOrEmpty(zoneID) || string.Compare(zoneID, BadZoneId, true) == 0)
                    {
                        result = (int)Error.Success;
                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, "Valid zone id was not found, returning 0x{0}", result);
                        return result;
                    }

                    string zoneId = zoneID.ToUpper();

                    result = AuthSupportKey(key, password, zoneId, out validted);
                    if (result != (int)Error.Success)
                    {
                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, " cleanup key, validation failure, returning error: {0} ", result);
                        return result;
                    }

                    if (!validted)
                    {
                        result = (int)Error.AccessDenied;
                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, " support key failed to authenicate - error: {0} ", result);
                        return result;
                    }
                }

                // No error. Indicate success
                result = (int)Error.Success;
                Service.Log.Write(LogSeverity.Information, LogCat.Commands, " cleanup key was validated, returning: {0} ", result);
            }
            else
            {
                result = (int)Error.InvalidParameter;
                Service.Log.Write(LogSeverity.Information, LogCat.Commands, " parameter count: {0} - error: {1} ", argv.Length, result);
            }

            return result;
        }

        /// <summary>
        /// featureConfigured &lt;name&gt;: 1 when the named feature is configured, 0 when not, and
        /// InvalidParameter for an unknown name or wrong count. Names are resolved through
        /// Helper.FeatureList, and a result of DALTALIXFeature.None counts as unknown.
        /// </summary>
        int FeatureConfigured(string[] argv)
        {
            int result;

            if (argv.Length == 2)
            {
                DALTALIXFeature daltalixFeature = (DALTALIXFeature)TagList.Find(Helper.FeatureList, argv[1], 0);
                if (daltalixFeature != DALTALIXFeature.None)
                {
                    if (Service.Settings.IsFeatureConfigured(daltalixFeature) == true)
                    {
                        result = 1;

                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, "FeatureConfigured: feature {0}, is configured, returning {1} ", argv[1], result);
                    }
                    else
                    {
                        result = 0;

                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, "FeatureConfigured: feature {0}, not configured, returning {1} ", argv[1], result);
                    }
                }
                else
                {
                    result = (int)Error.InvalidParameter;

                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, "FeatureConfigured: failed to translate feature - {0}, returning {1} ", argv[1], result);
                }
            }
            else
            {
                result = (int)Error.InvalidParameter;

                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "FeatureConfigured: failed parameter count - {0} ", result);
            }

            return result;
        }

        /// <summary>
        /// featureBlocked &lt;name&gt;: 0 only for a configured, unblocked feature, so an
        /// unconfigured feature also reports 1.
        /// </summary>
        int FeatureBlocked(string[] argv)
        {
            int result;

            if (argv.Length == 2)
            {
                DALTALIXFeature daltalixFeature = (DALTALIXFeature)TagList.Find(Helper.FeatureList, argv[1], 0);
                if (daltalixFeature != DALTALIXFeature.None)
                {
                    // If the feature isn't configured or is blocked return blocked
                    if (Service.Settings.IsFeatureConfigured(daltalixFeature) && (Service.Settings.IsFeatureBlocked(daltalixFeature) == false))
                    {
                        result = 0;

                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, "FeatureBlocked: feature {0}, is not blocked, returning {1}", argv[1], result);
                    }
                    else
                    {
                        result = 1;

                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, "FeatureBlocked: feature {0}, is blocked, returning {1}", argv[1], result);
                    }
                }
                else
                {
                    result = (int)Error.InvalidParameter;

                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, "FeatureBlocked: failed to translate feature - {0}, returning {1}", argv[1], result);
                }
            }
            else
            {
                result = (int)Error.InvalidParameter;

                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "FeatureBlocked: failed parameter count - {0}", result);
            }

            return result;
        }

        /// <summary>
        /// featureLoaded &lt;name&gt;: 1 only when the feature is configured, not blocked, and
        /// loaded; 0 otherwise.
        /// </summary>
        int FeatureLoaded(string[] argv)
        {
            int result;

            if (argv.Length == 2)
            {
                DALTALIXFeature daltalixFeature = (DALTALIXFeature)TagList.Find(Helper.FeatureList, argv[1], 0);
                if (daltalixFeature != DALTALIXFeature.None)
                {
                    if (Service.Settings.IsFeatureConfigured(daltalixFeature) == true && Service.Settings.IsFeatureBlocked(daltalixFeature) == false && Service.Settings.IsFeatureLoaded(daltalixFeature) == true)
                    {
                        result = 1;
                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, "FeatureLoaded: feature {0}, is loaded, returning {1} ", argv[1], result);
                    }
                    else
                    {
                        result = 0;

                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, "FeatureLoaded: feature {0}, not loaded, returning {1} ", argv[1], result);
                    }
                }
                else
                {
                    result = (int)Error.InvalidParameter;

                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, "FeatureLoaded: failed to translate feature - {0}, returning {1} ", argv[1], result);
                }
            }
            else
            {
                result = (int)Error.InvalidParameter;

                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "FeatureLoaded: failed parameter count - {0} ", result);
            }

            return result;
        }

        /// <summary>
        /// Transitioning &lt;name&gt;: 1 while the feature is in a transition period, 0 otherwise.
        /// </summary>
        int FeatureTransition(string[] argv)
        {
            int result;

            if (argv.Length == 2)
            {
                DALTALIXFeature daltalixFeature = (DALTALIXFeature)TagList.Find(Helper.FeatureList, argv[1], 0);
                if (daltalixFeature != DALTALIXFeature.None)
                {
                    if (Service.Settings.InFeatureTransition(daltalixFeature) == true)
                    {
                        result = 1;
                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, eSensitivity.ES_Low, "FeatureTransition: feature {0}, is transitioning - returning {1} ", argv[1], result);
                    }
                    else
                    {
                        result = 0;
                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, eSensitivity.ES_Low, "FeatureTransition: feature {0}, is not transitioning, returning {1} ", argv[1], result);
                    }
                }
                else
                {
                    result = (int)Error.InvalidParameter;
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, eSensitivity.ES_Low, "FeatureTransition: failed to translate feature - {0}, returning {1} ", argv[1], result);
                }
            }
            else
            {
                result = (int)Error.InvalidParameter;

                Service.Log.Write(LogSeverity.Information, LogCat.Commands, eSensitivity.ES_Low, "FeatureTransition: failed parameter count - {0} ", result);
            }

            return result;
        }

        /// <summary>
        /// CompleteTransition &lt;token&gt; &lt;feature&gt; asks the service to end a feature's
        /// transition period. The token's handling depends on the build check below. The feature
        /// name is normalised through Helper.FeatureList before sending. A missing reply gives
        /// NotSupported; otherwise the reply's error code is returned. An unknown feature gives
        /// InvalidParameter and a rejected token gives SecurityFailure.
        /// </summary>
        int CompleteTransition(string[] argv)
        {
            int result = (int)Error.Success;  // SA commands
            bool okToRun = false;

            if (argv.Length == 3) // esg completeTransition <securityToken> <feature>
            {
                if (Build.IsObfuscated())
                {
                    if (argv.Length < 1)
                    {
                        okToRun = false;
                    }
                    else
                    {
                        if (VerifySecurityToken(argv[1]))
                        {
                            okToRun = true;
                        }
                    }
                }
                else
                {
                    // no token for non-obfuscated
                    okToRun = true;
                }

                //precondition
                if (okToRun)
                {
                    DALTALIXFeature daltalixFeature = (DALTALIXFeature)TagList.Find(Helper.FeatureList, argv[2], 0);
                    if (daltalixFeature != DALTALIXFeature.None)
                    {
                        // The feature is sent as the name FeatureList gives for its value,
                        // whatever spelling the user typed.
                        OpEvent opEvent = new OpEvent(OperationRequest, eSensitivity.ES_High, DALTALIXFeature.None, (long)OpEvent.Op.CompleteTransition, TagList.Find(Helper.FeatureList, (int)daltalixFeature));
                        WaitForResponseEvent response = new WaitForResponseEvent(LogCat.Commands, string.Format("Cmd: CompleteTransition: {0}", argv[2]), int.MaxValue, SpinWaitDefault);

                        response.PostEvent(this,  opEvent);

                        string responseMessage = response.ResponseMessage;
                        if (response.ResponseCount != 0)
                        {
                            result = ResponseXML.ResponseErrorCode(responseMessage);

                            Service.Log.Write(LogSeverity.Information, LogCat.Commands, "CompleteTransition: {0} - returning - {1}", argv[2], result);
                        }
                        else
                        {
                            result = (int)Error.NotSupported;

                            Service.Log.Write(LogSeverity.Information, LogCat.Commands, "CompleteTransition: {0} - Not Supported - {1}", argv[2], result);
                        }
                    }
                    else
                    {
                        result = (int)Error.InvalidParameter;

                        Service.Log.Write(LogSeverity.Information, LogCat.Commands, eSensitivity.ES_Low, "CompleteTransition: failed to translate feature - {0}, returning {1} ", argv[1], result);
                    }
                }
                else
                {
                    Service.Log.Write(LogSeverity.Information, LogCat.Commands, eSensitivity.ES_Low, "CompleteTransition: Failed authentication");
                    return (int)Error.SecurityFailure;
                }
            }
            else
            {
                result = (int)Error.InvalidParameter;

                Service.Log.Write(LogSeverity.Information, LogCat.Commands, eSensitivity.ES_Low, "CompleteTransition: failed parameter count - {0} ", result);
            }

            return result;
        }

        /// <summary>
        /// Stand-alone diagnostics accept only the bare command. The package is built in this
        /// process, and the result is Success whatever SimpleCreateDiagPackage reports; the stored
        /// path is only logged.
        /// </summary>
        int SADiagnosticsHandler(string[] argv)
        {
            int result;

            if (argv.Length == 1)
            {
                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "DiagnosticsHandler(SA)");
                string storedLocation = SimpleCreateDiagPackage(null, "DALTALIXDiagnostics");
                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "DiagnosticsHandler(SA): package stored to: {0}", storedLocation);
                result = (int)Error.Success;
            }
            else
            {
                result = (int)Error.InvalidParameter;

                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "DiagnosticsHandler(SA): parameter count, {0}", (int)Error.InvalidParameter);
            }

            return result;

        }

        /// <summary>
        /// Same as SADiagnosticsHandler, with FDEDiagnostics as the package base name.
        /// </summary>
        int SAFDEDiagnosticsHandler(string[] argv)
        {
            int result;
            if (argv.Length == 1)
            {
                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "FDEDiagnosticsHandler(SA)");
                string storedLocation = SimpleCreateDiagPackage(null, "FDEDiagnostics");
                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "FDEDiagnosticsHandler(SA): package stored to: {0}", storedLocation);

                result = (int)Error.Success;
            }
            else
            {
                result = (int)Error.InvalidParameter;
                Service.Log.Write(LogSeverity.Information, LogCat.Commands, "FDEDiagnosticsHandler(SA): parameter count, {0}", (int)Error.InvalidParameter);
            }

            return result;
        }

        /// <summary>
        /// Writes a progress line to both the log and the console.
        /// </summary>
        void ConsoleMessage(string diag)
        {
            Service.Log.Write(LogSeverity.Information, LogCat.Commands, "{0}", diag);
            Console.WriteLine("{0}", diag);
        }

        /// <summary>
        /// Collects diagnostics into a package on the current user's desktop and returns the stored
        /// location that SendToDestination reports. The work and store directories are wiped and
        /// recreated first; if that fails, a message is printed and collection continues. Each
        /// collector enabled in the registry-backed DiagSettings adds to one shared diagnostics
        /// event. The package is then built, delivered and cleaned up, and cleanup runs even when
        /// delivery fails.
        /// </summary>
        string SimpleCreateDiagPackage(IEventProducer producer, string baseName)
        {
            String storedLocation = String.Empty;
            String desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

            // Start the Package
            ConsoleMessage(String.Format("Starting"));
            DiagSettings settings = new DiagSettings();
            settings.ReadRegistry(producer);

            // Ensure 'work' directories exist
            // Remove them, just in case there is residual data from a previous runs
            try
            {
                if (Directory.Exists(DALTALIX.Diagnostics.DiagPackage.WorkDir))
                {
                    Directory.Delete(DALTALIX.Diagnostics.DiagPackage.WorkDir, true); // might not exist
                }
                Helper.MakeDirectory(DALTALIX.Diagnostics.DiagPackage.WorkDir);

                if (Directory.Exists(DALTALIX.Diagnostics.DiagPackage.StorePath))
                {
                    Directory.Delete(DALTALIX.Diagnostics.DiagPackage.StorePath, true); // might not exist
                }
                Helper.MakeDirectory(DALTALIX.Diagnostics.DiagPackage.StorePath);
            }
            catch
            {
                ConsoleMessage(String.Format("Diagnostics: Could not delete diag directory before starting."));
            }

            // Package names follow base_yyyyMMdd_HHmmss in local time, and the same string serves
            // as the domain id.
            string zdpFileName = baseName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string domainID = zdpFileName;

            // diagCollection is the one event every collector below writes into; the package is
            // built from it.
            XmlEvent diagCollection = ClientStatusHelper.CreateDiagnosticsEvent(zdpFileName, domainID);

            DALTALIX.Diagnostics.DiagPackage package = new DALTALIX.Diagnostics.DiagPackage(settings, zdpFileName, domainID);

            // Each category runs only if DiagSettings marks it active. Collectors run one after
            // another, each through work with null arguments.
            if (settings.Active(DALTALIX.Diagnostics.DiagCat.Secure))
            {
                ConsoleMessage(String.Format("Gathering Store information"));

                DiagnosticProcess diag = new DiagSecureStore(null, null, diagCollection);

                diag.work(null, null, null);
            }

            if (settings.Active(DALTALIX.Diagnostics.DiagCat.Local))
            {
                ConsoleMessage(String.Format("Gathering registry information"));
                DiagnosticProcess diag = new DiagRegEdit(settings, null, null, diagCollection);
                diag.work(null, null, null);

                ConsoleMessage(String.Format("Gathering file information"));
                diag = new DiagDirectory(settings, null, null, diagCollection);
                diag.work(null, null, null);

                ConsoleMessage(String.Format("Gathering driver query and signing information"));
                diag = new DiagDriverList(null, null, diagCollection);
                diag.work(null, null, null);

                ConsoleMessage(String.Format("Gathering MS filter manager information"));
                diag = new DiagFltMc(null, null, diagCollection);
                diag.work(null, null, null);
            }

            if (settings.Active(DALTALIX.Diagnostics.DiagCat.Net))
            {
                // The netstat collector runs without a console line, and the filter-count step is
                // logged but not printed.
                DiagnosticProcess diag = new DiagNetStat(null, null, diagCollection);
                diag.work(null, null, null);

                ConsoleMessage(String.Format("Gathering Network Adapter and Binding information"));
                diag = new DiagNetAdapters(settings, null, null, diagCollection);
                diag.work(null, null, null);

                Service.Log.Write(LogSeverity.Information, this as ILogSource, "Gathering Network filter count");
                diag = new DiagNetFilterCnt(settings, null, null, diagCollection);
                diag.work(null, null, null);
            }

            if (settings.Active(DALTALIX.Diagnostics.DiagCat.Event))
            {
                ConsoleMessage(String.Format("Gathering MS Event Logs"));
                DiagnosticProcess diag = new DiagEventLog(null, null, diagCollection);
                diag.work(null, null, null);
            }

            if (settings.Active(DALTALIX.Diagnostics.DiagCat.Msinfo32))
            {
                ConsoleMessage(String.Format("Gathering MS system information"));
                DiagnosticProcess diag = new DiagMSInfo(null, null, diagCollection);
                diag.work(null, null, null);
            }

            if (settings.Active(DALTALIX.Diagnostics.DiagCat.GPO))
            {
                ConsoleMessage(String.Format("Gathering MS Group Policy Object"));
                DiagnosticProcess diag = new DiagGPResult(null, null, diagCollection);
                diag.work(null, null, null);
            }

            if (settings.Active(DALTALIX.Diagnostics.DiagCat.ProcDump))
            {
                ConsoleMessage(String.Format("Gathering memory dumps"));
                // The memory-dump collector receives the same desktop path the package is sent to.
                DiagnosticProcess diag = new DiagMemDump(desktop, null, null, diagCollection);
                diag.work(null, null, null);
            }

            ConsoleMessage(String.Format("Packing Data"));
            package.Package();

            ConsoleMessage(String.Format("Sending package to desktop"));
            // The package goes to the desktop of the current user. When delivery fails the message
            // names encryption and delivery, and storedLocation is whatever the call left in it.
            if (package.SendToDestination(desktop, out storedLocation) == (int)Error.Success)
            {
                ConsoleMessage(String.Format("Package is available at: {0}", storedLocation));
            }
            else
            {
                ConsoleMessage(String.Format("Failed to encrypt package and deliver to desktop"));
            }

            ConsoleMessage(String.Format("Cleaning up"));
            package.Cleanup();

            ConsoleMessage(String.Format("Complete"));

            return storedLocation;
        }
    }
}
