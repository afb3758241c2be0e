/*
 * Holds one script error as gathered by ActiveScriptingHost.OnScriptError: the exception info,
 * source position and line text, the time, and whether it happened at run time rather than during
 * parsing.
 */
using System;
using System.Runtime.InteropServices.ComTypes;

namespace DALTALIX.Script
{
  public class ScriptError
  {
    /// <summary>Status of a script call that succeeded.</summary>
    public const int SCRIPTERR_SUCCESS = 0;

    public ScriptError()
    {
      RuntimeError = false;
      lineNumber = 0;
      line = String.Empty;
      charPosition = 0;
    }
    public bool RuntimeError { get; set; }
    public EXCEPINFO info { get; set; }
    public string line { get; set; }
    public UInt32 context { get; set; }
    public UInt32 lineNumber { get; set; }
    public int charPosition { get; set; }
    public DateTime errTime { get; set; }
  }
}
