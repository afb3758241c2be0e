/*
 * Holds shared names, API version numbers and tag tables that map the script enums to the text
 * used in XML. ScriptPolicy passes the language and context tables to the XmlHelper attribute
 * readers and writers, so these texts are what appear in policy XML.
 */
namespace DALTALIX.Script
{
  public static class CONST
  {
    public static string VARIABLE_CS_AREA = "Script Variable";

    /// <summary>
    /// XML_SYSTEM and XML_USER also name the per-context element that ScriptPolicy.AddXmlPolicy
    /// writes. They are static fields rather than constants, so their values can be changed at run
    /// time.
    /// </summary>
    public static string XML_SYSTEM = "System";
    public static string XML_USER = "User";
    public static string XML_LOCATION = "Location";

    public const int QUERY_API_MAJOR = 11;
    public const int QUERY_API_MINOR = 1;
    public const int QUERY_API_REVISION = 0;
    public const int QUERY_API_BUILD = 0;

    public const int ACTION_API_MAJOR = 11;
    public const int ACTION_API_MINOR = 1;
    public const int ACTION_API_REVISION = 0;
    public const int ACTION_API_BUILD = 0;

    public const int STORAGE_API_MAJOR = 11;
    public const int STORAGE_API_MINOR = 0;
    public const int STORAGE_API_REVISION = 0;
    public const int STORAGE_API_BUILD = 0;

    /// <summary>
    /// Only JavaScript and VBScript can run (see IsSupportLanguage). The VB.Net and C# entries
    /// still let those language values be written to and read from policy XML as text.
    /// </summary>
    public static TagList[] LanguageTags =
    {
      new TagList((int) ScriptLanguage.Unknown, "Unknown"),
      new TagList((int) ScriptLanguage.JavaScript, "JavaScript"),
      new TagList((int) ScriptLanguage.VBScript, "VBScript"),
      new TagList((int) ScriptLanguage.VBDotNet, "VB.Net"),
      new TagList((int) ScriptLanguage.CSharp, "C#")
    };

    public static TagList[] ContextTags =
    {
      new TagList((int) ScriptContext.System, XML_SYSTEM),
      new TagList((int) ScriptContext.User, XML_USER),
      new TagList((int) ScriptContext.Location, XML_LOCATION),
    };

    public static TagList[] ScriptStateTags =
    {
      new TagList((int) eScriptState.unknown, "unknown"),
      new TagList((int) eScriptState.notLoaded, "notloaded"),
      new TagList((int) eScriptState.idle, "idle"),
      new TagList((int) eScriptState.loaded, "loaded"),
      new TagList((int) eScriptState.terminated, "terminated"),
      new TagList((int) eScriptState.running, "running"),
      new TagList((int) eScriptState.error, "error"),
      new TagList((int) eScriptState.syntaxError, "syntaxError")
    };

    /// <summary>
    /// Both "wireless" and "wifi" map to eAdapterType.wireless, so reading either text yields the
    /// same value.
    /// </summary>
    public static TagList[] AdapterTypeTags =
    {
      new TagList((int) eAdapterType.none, "none"),
      new TagList((int) eAdapterType.modem, "modem"),
      new TagList((int) eAdapterType.dialup, "dialup"),
      new TagList((int) eAdapterType.wireless, "wireless"),
      new TagList((int) eAdapterType.wireless, "wifi"),
      new TagList((int) eAdapterType.wired, "wired"),
      new TagList((int) eAdapterType.unknown, "unknown"),
      new TagList((int) eAdapterType.any, "any"),
      new TagList((int) eAdapterType.@virtual, "virtual"),
    };

    /// <summary>
    /// Matches the two engines that ActiveScriptingHost can create. Every other language, including
    /// VB.Net and C#, returns false.
    /// </summary>
    public static bool IsSupportLanguage(ScriptLanguage lang)
    {
      switch (lang)
      {
        case ScriptLanguage.JavaScript:
        case ScriptLanguage.VBScript:
          return true;
      }
      return false;
    }
  }
}
