/*
 * The sessions the service knows, as Service.SessionMgr holds them.
 */
namespace DALTALIX
{
	public interface ISessionManager
	{
		/// <summary>
		/// The id of the session with this tag and kind, or null.
		/// </summary>
		string FindSessionId(string tag, string kind);
		WindowsSessionInfo FindWindowsSession(int winSessionID);
		ZENworksSession FindZENSession(int winSessionID);
	}
}
