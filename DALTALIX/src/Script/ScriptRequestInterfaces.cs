/*
 * The sinks behind the script objects Query and Action: each request goes to the agent as a
 * data event (mostly a ScriptOpEvent) and its reply comes back as XML; Action also shows
 * messages and runs programs.
 */
using System.Collections.Generic;
using DALTALIX.Event;

namespace DALTALIX.Script
{
    public interface IScriptQuery
    {
        /// <summary>
        /// Sends the request to the agent and returns its reply (XML).
        /// </summary>
        string ThrowEvent(DALTALIXDataEvent opEvent);
    }

    public interface IScriptAction
    {
        /// <summary>
        /// Sends the request to the agent and returns its reply (XML).
        /// </summary>
        string ThrowEvent(DALTALIXDataEvent opEvent);

        void DisplayMessage(string id, string title, string message, string icon, int timeout,
            string linkName, string linkCommand, List<string> linkParameters);

        void DisplayBalloon(string title, string message, string icon, int timeout);

        /// <summary>
        /// Returns the button the user chose.
        /// </summary>
        string Prompt(string title, string message, string icon, int timeout, string buttons,
            string linkName, string linkCommand, List<string> linkParameters, string timerMessage, int seconds);

        /// <summary>
        /// Runs a program in the context; timeout in milliseconds. Returns its exit code.
        /// </summary>
        int Execute(ScriptContext context, bool hide, string command, List<string> parameters, int timeout);
    }
}
