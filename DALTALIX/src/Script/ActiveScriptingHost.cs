/*
 * Runs one VBScript or JavaScript source through a Windows Active Scripting engine and acts as
 * that engine's site. The constructor creates the engine from its CLSID, attaches this object as
 * the site and registers each named item by name; the engine later calls GetItemInfo to fetch the
 * object behind each name. Execute starts the engine, parses and runs the code, then closes it.
 * While the code runs, the engine's enter, leave, error and terminate callbacks update State and
 * forward to the IScriptingInterface. Terminate sets Shutdown and interrupts the running script,
 * and Dispose detaches the site.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using EXCEPINFO = System.Runtime.InteropServices.ComTypes.EXCEPINFO;
using DALTALIX.Interfaces;
using DALTALIX.Log;
using DALTALIX.Native.Win32;

namespace DALTALIX.Script
{
  public class ActiveScriptingHost : IActiveScriptSite, IActiveScriptSiteWindow, IActiveScriptSiteInterruptPoll,
                                     ILogSource, IDisposable
  {
    /// <summary>
    /// Thread IDs for IActiveScript.InterruptScriptThread; TerminateScript uses
    /// SCRIPTTHREADID_BASE.
    /// </summary>
    public const UInt32 SCRIPTTHREADID_ALL = 0xffffffff;
    public const UInt32 SCRIPTTHREADID_BASE = 0xfffffffe;
    public const UInt32 SCRIPTTHREADID_CURRENT = 0xfffffffd;

    // Script STATEs
    public const UInt32 SCRIPTSTATE_UNINITIALIZED = 0;
    /// <summary>
    /// Values follow the Active Scripting SCRIPTSTATE enumeration, where INITIALIZED is 5 even
    /// though Execute sets it before STARTED.
    /// </summary>
    public const UInt32 SCRIPTSTATE_INITIALIZED = 5;
    public const UInt32 SCRIPTSTATE_STARTED = 1;
    public const UInt32 SCRIPTSTATE_CONNECTED = 2;
    public const UInt32 SCRIPTSTATE_DISCONNECTED = 3;
    public const UInt32 SCRIPTSTATE_CLOSED = 4;

    // Script INFOs
    public const UInt32 SCRIPTINFO_IUNKNOWN = 1;
    public const UInt32 SCRIPTINFO_ITYPEINFO = 2;
    public const UInt32 SCRIPTINFO_ALL_FLAGS = (SCRIPTINFO_IUNKNOWN | SCRIPTINFO_ITYPEINFO);

    // Script ITEMs
    public const uint SCRIPTITEM_ISVISIBLE = 0x000000002;
    public const uint SCRIPTITEM_ISSOURCE = 0x000000004;
    public const uint SCRIPTITEM_GLOBALMEMBERS = 0x000000008;
    public const uint SCRIPTITEM_ISPERSISTENT = 0x000000040;
    public const uint SCRIPTITEM_CODEONLY = 0x000000200;
    public const uint SCRIPTITEM_NOCODE = 0x000000400;
    public const uint SCRIPTITEM_ALL_FLAGS = (SCRIPTITEM_ISVISIBLE | SCRIPTITEM_ISSOURCE | SCRIPTITEM_ISPERSISTENT |
                                               SCRIPTITEM_GLOBALMEMBERS | SCRIPTITEM_CODEONLY | SCRIPTITEM_NOCODE);

    // CLSIDs
    public const string CLSID_VBScript = "{ 0xb54f3741, 0x5b07, 0x11cf, { 0xa4, 0xb0, 0x0, 0xaa, 0x0, 0x4a, 0x55, 0xe8 } }";
    public const string CLSID_JavaScript = "{ 0xf414c260, 0x6ac0, 0x11cf, { 0xb6, 0xd1, 0x00, 0xaa, 0x00, 0xbb, 0xbb, 0x58 } }";

    // Class not registered
    public const int REGDB_E_CLASSNOTREG = unchecked((int)0x80040154);

    private bool disposed;
    /// <summary>
    /// Starts as notLoaded and changes only through the State setter, which also notifies
    /// ScriptInf.
    /// </summary>
    private eScriptState m_scriptState = eScriptState.notLoaded;

    public ActiveScriptingHost(IScriptingInterface scriptInf, Object assocObject, string referenceID,
                                 ScriptLanguage language, Dictionary<string, Object> namedItems)
    {
      // referenceID must be non-empty, and language must be VBScript or JavaScript, the same set
      // that CONST.IsSupportLanguage accepts. namedItems may be empty but not null.
      if (string.IsNullOrEmpty(referenceID))
        throw new ArgumentException("referenceID");
      if (language != ScriptLanguage.VBScript && language != ScriptLanguage.JavaScript)
        throw new ArgumentNullException("language");
      if (namedItems == null)
        throw new ArgumentNullException("namedItems");

      Failed = false;
      ReferenceId = referenceID;
      Language = language;
      Guid guid;
      if (language == ScriptLanguage.VBScript)
        guid = new Guid(ActiveScriptingHost.CLSID_VBScript);
      else
        guid = new Guid(ActiveScriptingHost.CLSID_JavaScript);

      // Creates the registered COM script engine for the chosen language from its CLSID.
      Type type = Type.GetTypeFromCLSID(guid);
      // Outside Windows there is no COM and so no engine (creating one would abort the runtime):
      // fail as Windows does for an engine that is not registered.
      if (Environment.OSVersion.Platform != PlatformID.Win32NT)
        throw new COMException("Script engine not registered: " + language, REGDB_E_CLASSNOTREG);
      Object obj = Activator.CreateInstance(type);

      AssociatedObject = assocObject;
      ScriptInf = scriptInf;
      Engine = obj as IActiveScript;
      // Copies the caller's dictionary, so AddNamedItem adds to this host's own copy, which
      // GetItemInfo searches.
      NamedItems = new Dictionary<string, object>(namedItems);

      // Add a pointer to the IActiveScriptSite calbacks
      Engine.SetScriptSite(this);

      // Create "items" that are visible to all macro code and can be accessed with
      // a simple name without prexing it with an object name or root.
      foreach (KeyValuePair<string, Object> kaP in NamedItems)
      {
        // Each name is registered with the engine as visible only. The engine fetches the object
        // itself later through GetItemInfo.
        Engine.AddNamedItem(kaP.Key, SCRIPTITEM_ISVISIBLE);
      }

      // Set after the site and items are in place. ScriptInf is already assigned, so the change
      // from notLoaded to loaded is reported to it.
      State = eScriptState.loaded;
    }

    ~ActiveScriptingHost()
    {
      // Finalizer path: it only detaches the engine's site, the same work Dispose does.
      Dispose(false);
    }

    public void AddNamedItem(string name, Object obj)
    {
      // Dictionary.Add throws on a duplicate name before the engine is told about it, so the
      // engine and NamedItems stay in step.
      NamedItems.Add(name, obj);
      Engine.AddNamedItem(name, SCRIPTITEM_ISVISIBLE);
    }

    public bool Failed { get; set; }
    public Object AssociatedObject { get; private set; }
    public IScriptingInterface ScriptInf { get; private set; }
    public string ReferenceId { get; private set; }
    public ScriptLanguage Language { get; private set; }
    public IActiveScript Engine { get; private set; }
    public Dictionary<string, Object> NamedItems { get; private set; }
    public bool Parsing { get; private set; }
    public bool Running { get; set; }
    public bool Shutdown { get; set; }
    public eScriptState State
    {
      get
      {
        return m_scriptState;
      }

      private set
      {
        // Only real changes notify ScriptInf, so assigning the current state again raises no
        // event.
        if (value != m_scriptState)
        {
          m_scriptState = value;
          if (ScriptInf != null)
            ScriptInf.OnStateChange(AssociatedObject, m_scriptState);
        }
      }
    }


    #region IActiveScriptSite
    #region IActiveScriptSite.GetDocVersionString
    public int GetDocVersionString(out string v)
    {
      v = string.Empty;
      return NativeConst.E_NOTIMPL;
    }
    #endregion

    #region IActiveScriptSite.GetItemInfo
    public int GetItemInfo([In, MarshalAs(UnmanagedType.BStr)] string pstrName,
                                      [In, MarshalAs(UnmanagedType.U4)] UInt32 dwReturnMask,
                                      [MarshalAs(UnmanagedType.IUnknown)] out object item, IntPtr ppti)
    {
      item = null;
      // The object is returned only when the engine asks for IUnknown and the name is known.
      // Unknown names, or a request without the IUnknown bit, get E_NOTIMPL with item left null.
      if ((dwReturnMask & SCRIPTINFO_IUNKNOWN) == SCRIPTINFO_IUNKNOWN && NamedItems.ContainsKey(pstrName))
      {
        item = NamedItems[pstrName];
        return NativeConst.S_OK;
      }
      // Note we don't have to return T_YPEINFO, so leave it alone
      return NativeConst.E_NOTIMPL;
    }
    #endregion

    #region IActiveScriptSite.GetLCID
    public int GetLCID(out UInt32 id)
    {
      // The locale ID for US English is 0x0409, or 1033.
      id = 1033;
      return NativeConst.S_OK;
    }
    #endregion

    #region IActiveScriptSite.OnEnterScript
    public int OnEnterScript()
    {
      // This host object is NOT thread safe, as it doesn't maintain the state needing
      // to be thread safe.
      ActiveHostThread aht = AssociatedObject as ActiveHostThread;
      if (aht != null)
        Service.Log.Write(LogSeverity.Info, this, "OnEnter: {0}/{1} - {2}", aht.Name, aht.Version, ReferenceId);

      // Clearing Parsing here means any error reported after script code has entered is treated as
      // a runtime error in OnScriptError.
      Failed = false;
      Parsing = false;
      if (ScriptInf != null)
      {
        State = eScriptState.running;
        ScriptInf.OnStart(AssociatedObject);
      }
      return NativeConst.S_OK;
    }
    #endregion

    #region IActiveScriptSite.OnLeaveScript
    public int OnLeaveScript()
    {
      // This host object is NOT thread safe, as it doesn't maintain the state needing
      // to be thread safe.
      ActiveHostThread aht = AssociatedObject as ActiveHostThread;
      if (aht != null)
        Service.Log.Write(LogSeverity.Info, this, "OnLeave: {0}/{1} - {2}", aht.Name, aht.Version, ReferenceId);

      if (ScriptInf != null)
      {
        // Only a running state becomes idle. An error, syntaxError or terminated state set earlier
        // is kept, so the outcome stays visible after the script leaves.
        if (State == eScriptState.running)
          State = eScriptState.idle;
        ScriptInf.OnLeave(AssociatedObject);
      }

      return NativeConst.S_OK;
    }
    #endregion

    #region IActiveScriptSite.OnScriptError
    public int OnScriptError([In, MarshalAs(UnmanagedType.IUnknown)] object err)
    {
      // This host object is NOT thread safe, as it doesn't maintain the state needing
      // to be thread safe.
      ActiveHostThread aht = AssociatedObject as ActiveHostThread;
      if (aht != null)
        Service.Log.Write(LogSeverity.Info, this, "OnScriptError: {0}/{1} - {2}", aht.Name, aht.Version, ReferenceId);

      ScriptError rec = new ScriptError();

      Failed = true;
      IActiveScriptError ActiveError;
      string bstrSourceLineText = string.Empty;
      EXCEPINFO info = new EXCEPINFO();

      // Cast our error object to an IActive Script Error
      ActiveError = err as IActiveScriptError;

      // Initialize our structure for storing info on the error
      rec.errTime = DateTime.Now;
      // Parsing is true from the start of Execute until OnEnterScript clears it. So an error
      // raised before any script code enters is recorded as a syntax error.
      rec.RuntimeError = !this.Parsing;

      // If err is not an IActiveScriptError, ActiveError is null and the first call throws here.
      // That exception goes to ParseException, and the record is still reported with its default
      // fields.
      try
      {
        // Get the exception info
        ActiveError.GetExceptionInfo(ref info);
        rec.info = info;

        // Get and save the position of the script error
        uint context, lineNumber;
        int charPosition;
        ActiveError.GetSourcePosition(out context, out lineNumber, out charPosition);
        rec.context = context;
        rec.lineNumber = lineNumber;
        rec.charPosition = charPosition;

        // Get and save the line of code that generated the error
        ActiveError.GetSourceLineText(out bstrSourceLineText);
        rec.line = bstrSourceLineText;
      }
      catch (Exception ex)
      {
        if (ScriptInf != null)
          ScriptInf.ParseException(AssociatedObject, ex);
      }

      // Provide an error message if this is a runtime error instead of a syntax
      // error. A runtime error is not thrown while parsing the script, hence
      // the check here for IsParsing.
      if (ScriptInf != null)
      {
        // A runtime error sets error only from running, so a terminated state is kept. A
        // parse-time error always sets syntaxError.
        if (rec.RuntimeError)
        {
          if (State == eScriptState.running)
            State = eScriptState.error;
        }
        else
          State = eScriptState.syntaxError;
        // ScriptInf gets the record even when reading the details failed; in that case line is
        // empty and the position fields are zero.
        ScriptInf.Error(AssociatedObject, rec);
      }

      return NativeConst.S_OK;
    }
    #endregion

    #region IActiveScriptSite.OnScriptTerminate
    public int OnScriptTerminate(ref object result, ref EXCEPINFO info)
    {
      // This host object is NOT thread safe, as it doesn't maintain the state needing
      // to be thread safe.
      ActiveHostThread aht = AssociatedObject as ActiveHostThread;
      if (aht != null)
        Service.Log.Write(LogSeverity.Info, this, "OnTerminate: {0}/{1} - {2}", aht.Name, aht.Version, ReferenceId);

      // Only forwards to ScriptInf; State is not changed here.
      if (ScriptInf != null)
        ScriptInf.OnTerminate(AssociatedObject);
      return NativeConst.S_OK;
    }
    #endregion

    #region IActiveScriptSite.OnStateChange
    public int OnStateChange(UInt32 state)
    {
      // This host object is NOT thread safe, as it doesn't maintain the state needing
      // to be thread safe.
      ActiveHostThread aht = AssociatedObject as ActiveHostThread;
      if (aht != null)
        Service.Log.Write(LogSeverity.Info, this, "OnStateChange: {0}/{1} - {2}", aht.Name, aht.Version, ReferenceId);

      // Only the closed state is acted on. It clears Running, so TerminateScript, QueryContinue
      // and Terminate no longer treat the script as running.
      if (state == SCRIPTSTATE_CLOSED)
        Running = false;

      return NativeConst.S_OK;
    }
    #endregion
    #endregion


    #region Dispose pattern
    protected virtual void Dispose(bool disposing)
    {
      if (!disposed)
      {
        // Detaching the site drops the engine's reference to this host, so no further callbacks
        // arrive. The disposed flag makes repeat calls do nothing on both the Dispose and
        // finalizer paths.
        if (this.Engine != null)
          this.Engine.SetScriptSite(null); // Remove pointer to callbacks
        disposed = true;
      }
    }
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
    #endregion


    #region IActiveScriptSiteWindow Members
    int IActiveScriptSiteWindow.GetWindow(out IntPtr phwnd)
    {
      // Gives the engine the handle returned by core.GetActiveWindow as its window.
      phwnd = core.GetActiveWindow();
      return NativeConst.S_OK;
    }

    int IActiveScriptSiteWindow.EnableModeless(bool fEnable)
    {
      return NativeConst.S_OK;
    }
    #endregion

    #region IActiveScriptSiteInterruptPoll members
    public void TerminateScript()
    {
      // Does nothing unless Execute has set Running. The interrupt targets the base script thread,
      // with an EXCEPINFO whose strings are empty rather than null.
      if (Running)
      {
        EXCEPINFO eInfo = new EXCEPINFO();
        eInfo.scode = 1;
        eInfo.bstrDescription = String.Empty;
        eInfo.bstrHelpFile = String.Empty;
        eInfo.bstrSource = String.Empty;
        eInfo.dwHelpContext = 0;
        eInfo.pfnDeferredFillIn = IntPtr.Zero;
        eInfo.pvReserved = IntPtr.Zero;
        eInfo.wCode = 0;
        eInfo.wReserved = 0;
        Engine.InterruptScriptThread(SCRIPTTHREADID_BASE, eInfo, 0);

        ActiveHostThread aht = AssociatedObject as ActiveHostThread;
        if (aht != null)
          Service.Log.Write(LogSeverity.Info, this, "Terminate Script, requested shutdown: {0}/{1} - {2}", aht.Name, aht.Version, ReferenceId);

        // OnLeaveScript moves only a running state to idle, so terminated stays set after the
        // interrupted script leaves.
        State = eScriptState.terminated;
      }
    }

    public int QueryContinue()
    {
      ActiveHostThread aht = AssociatedObject as ActiveHostThread;
      if (aht != null)
      {
        Service.Log.Write(LogSeverity.Info, this, "QueryContinue: {0}/{1} - {2}", aht.Name, aht.Version, ReferenceId);
        // The engine polls this while code runs. Returning 1 (S_FALSE) stops the script, but only
        // when the associated object is an ActiveHostThread and both Running and Shutdown are set;
        // in every other case the script continues.
        if (Running && Shutdown)
        {
          Service.Log.Write(LogSeverity.Info, this, "QueryContinue, requested shutdown: {0}/{1} - {2}", aht.Name, aht.Version, ReferenceId);
          return 1; // Terminate the script
        }
      }
      return (int)NativeConst.S_OK; // Script thread continue
    }
    #endregion


    public int Execute(string theCode)
    {
      int status = (int)NativeConst.S_OK;
      // Set true so errors raised while the text is parsed are recorded as syntax errors until
      // OnEnterScript clears the flag.
      Parsing = true;

      if (string.IsNullOrEmpty(theCode))
        throw new ArgumentNullException("theCode");

      // A fresh parse wrapper is made over the engine, and InitNew must come before
      // ParseScriptText.
      ActiveScriptParseWrapper asp = new ActiveScriptParseWrapper(Engine);
      asp.InitNew();

      EXCEPINFO exceptionInfo;
      object result = null;

      try
      {
        // The engine goes to initialized, then started. Running is set before the parse so that
        // Terminate and QueryContinue can stop the script while ParseScriptText is executing it.
        Engine.SetScriptState(SCRIPTSTATE_INITIALIZED);
        Engine.SetScriptState(SCRIPTSTATE_STARTED);
        Running = true;
        asp.ParseScriptText(
          theCode,
          null,
          null,
          null,
          4324,
          1,
          ScriptText.IsVisible,
          ref result,
          out exceptionInfo);

        // Close the engine and clear the scriptlets
        Engine.Close();
      }
      catch (Exception ex)
      {
        // Exceptions from the state changes, the parse or Close are reported to ScriptInf and mark
        // the run failed. Errors the engine reports itself arrive through OnScriptError instead.
        if (ScriptInf != null)
          ScriptInf.ParseException(AssociatedObject, ex);
        Failed = true;
        // The engine is closed on this path as well, so it does not stay started.
        try { Engine.Close(); }
        catch (COMException) { }
      }

      // Cleared on both the normal and exception paths, so a later Terminate does nothing.
      Running = false;

      return status;
    }

    // Request to terminate script
    public void Terminate()
    {
      // Shutdown is set before TerminateScript, so QueryContinue also asks the engine to stop if
      // it polls. Nothing happens when no script is running.
      if (Running)
      {
        Shutdown = true;
        TerminateScript();

        ActiveHostThread aht = AssociatedObject as ActiveHostThread;
        if (aht != null)
          Service.Log.Write(LogSeverity.Info, this, "Requesting shutdown: {0}/{1} - {2}", aht.Name, aht.Version, ReferenceId);
      }
    }

    #region ILogSource
    public string ObjectName { get { return "ActiveScriptingHost"; } }
    public LogCat LCat { get { return LogCat.Script; } }
    public LogCat LCat2 { get { return LogCat.Unknown; } }
    public eSensitivity Sensitivity { get { return eSensitivity.Low; } }
    #endregion
  }
}
