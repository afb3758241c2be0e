/*
 * Selects the 32-bit or 64-bit IActiveScriptParse interface of a script engine when it is
 * constructed, and forwards InitNew, AddScriptlet and ParseScriptText to whichever one was cast.
 * The two variants differ in the width of the source-context cookie, so the 32-bit path narrows
 * the long cookie to int. ActiveScriptingHost.Execute creates one wrapper per run over its engine
 * and calls InitNew on it before parsing.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using EXCEPINFO = System.Runtime.InteropServices.ComTypes.EXCEPINFO;
using DALTALIX.Log;

namespace DALTALIX.Script
{
  /// <summary>
  /// Wraps a manual COM interop interface.
  /// The pre-compiled Primary Interop Assembly (PIA)
  /// does not work because of one "[in]" parameter in
  /// the AddScriptlet method.
  /// That is correct for C#, but not for VB.
  /// </summary>
  public class ActiveScriptParseWrapper : ILogSource
  {
    private readonly IActiveScriptParse32 asp32;
    private readonly IActiveScriptParse64 asp64;

    public ActiveScriptParseWrapper(Object comObject)
    {
      // IntPtr.Size is 4 in a 32-bit process, so exactly one of the two fields is ever set. The
      // COM cast throws InvalidCastException if the engine does not provide that interface.
      if (IntPtr.Size == 4)
        asp32 = (IActiveScriptParse32)comObject;
      else
        asp64 = (IActiveScriptParse64)comObject;
    }

    // Innherited from IActiveScriptParse
    public int InitNew()
    {
      if (asp32 != null)
        return asp32.InitNew();
      return asp64.InitNew();
    }

    public int AddScriptlet(string defaultName, string code, string itemName, string subItemName, string eventName,
        string delimiter, long sourceContextCookie, uint startingLineNumber, ScriptText flags,
        out string name, ref EXCEPINFO exceptionInfo)
    {
      // The unchecked int cast keeps only the low 32 bits, so a cookie above Int32.MaxValue wraps
      // on the 32-bit path.
      if (asp32 != null)
        return asp32.AddScriptlet(defaultName, code, itemName, subItemName, eventName,
          delimiter, (int)sourceContextCookie, startingLineNumber, flags,
          out name, ref exceptionInfo);
      return asp64.AddScriptlet(defaultName, code, itemName, subItemName, eventName,
        delimiter, sourceContextCookie, startingLineNumber, flags,
        out name, ref exceptionInfo);
    }

    public int ParseScriptText(string code, string itemName,
        [MarshalAs(UnmanagedType.IUnknown)] object context, string delimiter, long sourceContextCookie,
        uint startingLineNumber, ScriptText flags, [MarshalAs(UnmanagedType.Struct)]
        ref object result, out EXCEPINFO exceptionInfo)
    {
      // Assigned first so the out parameter is set even when the catch block returns.
      exceptionInfo = new EXCEPINFO();

      try
      {
        // On the 32-bit path IntPtr.Zero is passed in place of result, so result keeps whatever
        // value the caller supplied.
        if (asp32 != null)
          return asp32.ParseScriptText(code, itemName, context, delimiter, (int)sourceContextCookie, startingLineNumber,
            flags, IntPtr.Zero, out exceptionInfo);

        return asp64.ParseScriptText(code, itemName, context, delimiter, sourceContextCookie, startingLineNumber, flags,
          ref result, out exceptionInfo);
      }
      catch (COMException ex)
      {
        // A COMException from the engine is logged at Info and converted to its HRESULT, so
        // callers get a failure code instead of an exception.
        Service.Log.Write(LogSeverity.Info, this, ex, "Parse Script Text - ");
        return ex.ErrorCode;
      }
    }

    #region ILogSource
    public string ObjectName { get { return "ActiveScriptParseWrapper"; } }
    public LogCat LCat { get { return LogCat.Script; } }
    public LogCat LCat2 { get { return LogCat.Unknown; } }
    public eSensitivity Sensitivity { get { return eSensitivity.Low; } }
    #endregion
  }
}
