/*
 * Verdict of SessionInfo.GetSessionsInfo: whether a user is connected to the session.
 */
namespace DALTALIX.User
{
	public enum SessionInfoState
	{
		Connected,
		Disconnected,
	}
}
