/*
 * Describes one command-line option: its argument text, the handler to run, flags for when it
 * applies, whether it may run outside the processor's lock, whether help lists it, and its
 * description and help text. Only the constructors set the properties, so an item does not change
 * once built. FlagList pairs each CmdFlags value with a display name.
 */
using System;
using DALTALIX.Utility;

namespace DALTALIX
{
    /// <summary>
    /// Command Line Item.   Contains the program handle and requirement flags.
    /// </summary>
    public class CmdLineItem
    {
        /// <summary>
        /// Display names of the command flag values
        /// </summary>
        public static readonly TagList[] FlagList = new TagList[] {
            new TagList((UInt32)CmdFlags.Any, "Any"),
            new TagList((UInt32)CmdFlags.Service, "Service"),
            new TagList((UInt32)CmdFlags.StandAlone, "StandAlone"),
				new TagList((UInt32)CmdFlags.StandAloneFirst, "StandAloneFirst"),
				new TagList((UInt32)CmdFlags.StandAloneOnly, "StandAloneOnly"),
            new TagList((UInt32)CmdFlags.CommandOnly, "Command Only"),
            new TagList((UInt32)CmdFlags.Gui, "Gui"),
            new TagList((UInt32)CmdFlags.Help, "Help")};

        /// <summary>
        /// Construct the list item.
        /// </summary>
        /// <param name="command">The command line argument that will trigger the item.</param>
        /// <param name="flags">Flags for certain properties the command can have.</param>
        /// <param name="handler">Handler method that will process the command line event</param>
        /// <param name="outsideLock">Allow mutli threaded processing of the command line event outside of the lock.</param>
        public CmdLineItem(string command, CmdFlags flags, CommandDelegate handler, bool outsideLock, bool always, string desc, string help)
        {
            // always sets DisplayAlways, desc sets Description and help sets Help; nothing is
            // validated, so null strings are stored as given.
            Command = command;
            Handler = handler;
            Flags = flags;
            OutsideLock = outsideLock;
            DisplayAlways = always;
            Description = desc;
            Help = help;
        }

        public CmdLineItem(CmdLineItem source)
        {
            Command = source.Command;
            // The copy shares the same handler delegate; only the reference is copied.
            Handler = source.Handler;
            Flags = source.Flags;
            OutsideLock = source.OutsideLock;
            DisplayAlways = source.DisplayAlways;
            Description = source.Description;
            Help = source.Help;
        }

        /// <summary>
        /// Command Line Argument that will trigger the item
        /// </summary>
        public string Command { get; private set; }

        /// <summary>
        /// Handler method that will process the command line event
        /// </summary>
        public CommandDelegate Handler { get; private set; }

        /// <summary>
        /// Tells the command line processor if the handler method
        /// can be run outside of the mutex lock, allowing for multi-threaded
        /// command line processing.   This would indicate that the method
        /// its self handles its own locking, global objects.
        /// </summary>
        public bool OutsideLock { get; private set; }

        /// <summary>
        /// Flags for specific behaviors of the command line handler.
        /// </summary>
        public CmdFlags Flags { get; private set; }

        /// <summary>
        /// Determines if the command line method will always be displayed, or hidden
        /// because it is a debug, or advanced feature.
        /// </summary>
        public bool DisplayAlways { get; private set; }

        /// <summary>
        /// User Friendly description of the method.
        /// </summary>
        public string Description { get; private set; }

        /// <summary>
        /// User Friendly description of how to use the command.
        /// </summary>
        public string Help { get; private set; }

        /// <summary>
        /// Standardized to string for databinding
        /// </summary>
        /// <returns>String</returns>
        public override string ToString()
        {
            // String.Format prints a null Description or Help as empty, and a single flag value
            // prints as its enum name. Example: flags Service, command "/x", description "Run" and
            // help "" give "Service /x Run " with a trailing space.
            return String.Format("{0} {1} {2} {3}", Flags, Command, Description, Help);
        }
    }
}
