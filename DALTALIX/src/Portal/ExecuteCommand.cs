/*
 * Holds a command with its options, moves it to and from an Execute XML element, and runs it.
 * Execute sends web addresses to Helper.LaunchURL and expands a leading %VAR% from the
 * environment. Anything else goes, with Parameters, to Helper.ExecuteCommand. Any exception is
 * logged and turned into result 1.
 */
using System;
using System.Text;
using System.Xml;
using DALTALIX.Config;

namespace DALTALIX.Portal
{
    /// <summary>
    /// Execute command is a class that stores command to execute as well as arguments, as well as configuration info
    /// </summary>
    public class ExecuteCommand
    {

        private const string XML_EXECUTE = "Execute";
        private const string XML_ATTR_COMMAND = "command";
        private const string XML_ATTR_PARAMETERS = "parameters";
        private const string XML_ATTR_OUTPUT_FILE = "outputfile";
        private const string XML_ATTR_WORKING_DIR = "workingdir";
        private const string XML_ATTR_HIDE = "hide";
        private const string XML_ATTR_TIMEOUT = "timeout";
        private const string XML_ATTR_FORK = "fork";

        #region public
        public ExecuteCommand()
        {
            Init();
        }

        public string Command { get; set; }
        public string Parameters { get; set; }
        public string OutputFile { get; set; }
        public string WorkingDirectory { get; set; }
        public bool Hide { get; set; }
        public int Timeout { get; set; }
        public bool Fork { get; set; }
        #endregion

        #region internal
        /// <summary>
        /// Timeout int.MaxValue is the no-limit value. AddXml leaves the timeout attribute out in
        /// that case, and ReadXml's default of int.MaxValue restores it on reading.
        /// </summary>
        private void Init()
        {
            Command = null;
            Parameters = null;
            OutputFile = null;
            WorkingDirectory = null;
            Hide = false;
            Timeout = int.MaxValue; // infinate
            Fork = false;
        }
        #endregion

        #region xml
        /// <summary>
        /// The command attribute is always written, even when Command is null. The three optional
        /// strings are written only when non-empty, and both flags are always written.
        /// </summary>
        public void AddXml(XmlNode parentNode)
        {
            XmlNode node = XmlHelper.AddElement(XML_EXECUTE, null, parentNode);

            XmlHelper.AddAttribute<string>(XML_ATTR_COMMAND, Command, node);
            if (!string.IsNullOrEmpty(Parameters))
                XmlHelper.AddAttribute<string>(XML_ATTR_PARAMETERS, Parameters, node);
            if (!string.IsNullOrEmpty(OutputFile))
                XmlHelper.AddAttribute<string>(XML_ATTR_OUTPUT_FILE, OutputFile, node);
            if (!string.IsNullOrEmpty(WorkingDirectory))
                XmlHelper.AddAttribute<string>(XML_ATTR_WORKING_DIR, WorkingDirectory, node);
            XmlHelper.AddAttributeAsBool(XML_ATTR_HIDE, Hide, node);
            XmlHelper.AddAttributeAsBool(XML_ATTR_FORK, Fork, node);
            if (Timeout != int.MaxValue)
                XmlHelper.AddAttributeAsInt(XML_ATTR_TIMEOUT, Timeout, node);
        }

        /// <summary>
        /// The reader must be on the Execute element. Every absent attribute gets the same value
        /// that Init assigns, so an element carrying only a command reads back like a new object
        /// with that command.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            Command = XmlHelper.ReadAttributeAsString(reader, XML_ATTR_COMMAND, null);
            Parameters = XmlHelper.ReadAttributeAsString(reader, XML_ATTR_PARAMETERS, null);
            OutputFile = XmlHelper.ReadAttributeAsString(reader, XML_ATTR_OUTPUT_FILE, null);
            WorkingDirectory = XmlHelper.ReadAttributeAsString(reader, XML_ATTR_WORKING_DIR, null);
            Hide = XmlHelper.ReadAttributeAsBool(reader, XML_ATTR_HIDE, false);
            Fork = XmlHelper.ReadAttributeAsBool(reader, XML_ATTR_FORK, false);
            Timeout = XmlHelper.ReadAttributeAsInt(reader, XML_ATTR_TIMEOUT, int.MaxValue);
        }

	/// <summary>
	/// When the XML has no Execute element, every property keeps its current value.
	/// </summary>
	public void ReadXml(string xml)
	{
	    bool bFound;
            using (XmlReader reader = XmlHelper.FindElement(xml, XML_EXECUTE, out bFound))
            {
                if (bFound)
                {
                    ReadXml(reader);                   
                }
            }
	}
        #endregion

	/// <summary>
	/// executes the command
	/// </summary>
	/// <param name="cat">log category</param>
	/// <returns></returns>        
        public int Execute(DALTALIX.Log.LogCat cat)
	{
	    // Returns 0 after launching a URL, Helper.ExecuteCommand's result otherwise, and 1 when
	    // anything throws. A null Command throws inside StartsWith and so also gives 1.
	    int result = 0;
	    string cmd = Command;
	    try
            {
                // check for http or www prefix
                // if present, we execute this via a browser
                if ((cmd.StartsWith("Http:", StringComparison.InvariantCultureIgnoreCase)) ||
                     (cmd.StartsWith("Https:", StringComparison.InvariantCultureIgnoreCase)) ||
                     (cmd.StartsWith("www.", StringComparison.InvariantCultureIgnoreCase)))                     
                {
                    DALTALIX.Service.Log.Write(DALTALIX.Log.LogSeverity.Warning, cat, "Execute Command: {0} {1}", Command, Parameters);                                                        
                    Helper.LaunchURL(cmd);
                    return 0;
                }

		// check for % environment expansion prefix
		if (cmd.StartsWith("%") && cmd.Length > 1)
		{
		    // an odd number of % in a path could create a malformed path here
		    
		    int index = cmd.IndexOf('%',1);
		    // Example: for "%windir%\notepad.exe" the second % is at index 7, so variable is
		    // "windir" (Substring(1, 6)) and path is "\notepad.exe". With no closing %, IndexOf
		    // returns -1, Substring(1, -2) throws, and the catch returns 1.
		    string variable = cmd.Substring(1,index-1);		    
		    string path = cmd.Substring(index+1);
		    
                    StringBuilder sb = new StringBuilder();
                    // An undefined variable gives null, which Append adds as nothing, so the
                    // command becomes only the text after the second %.
                    sb.Append(Environment.GetEnvironmentVariable(variable));
		    sb.Append(path);
		    cmd = sb.ToString();
		}
		
                DALTALIX.Service.Log.Write(DALTALIX.Log.LogSeverity.Warning, cat, "Execute Command: {0} {1}", cmd, Parameters);                            
                result = Helper.ExecuteCommand(cat, cmd, Parameters);
            }
            catch (Exception e)
            {
                // The log line shows the command after any % expansion, together with the
                // exception.
                DALTALIX.Service.Log.Write(DALTALIX.Log.LogSeverity.Warning, cat, e, "Execute Command failed: {0} {1} - ", cmd, Parameters);                
                result = 1;
            }
	    return result;
        }
    }
}
