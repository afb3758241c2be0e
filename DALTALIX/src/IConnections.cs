/*
 * The IPC connections of the service as Service.Connections holds them: the handshake steps that
 * AuthService passes on (Setup, Finalize, TearDown), the check of each later call (Verify), and
 * the one outbound connection the service sends its portal messages through.
 */
using System;
using System.Collections.Generic;

namespace DALTALIX
{
	/// <summary>
	/// Which endpoint a client connected to.
	/// </summary>
	public enum ConnectionType
	{
		portal = 0,
		management = 1
	}

	/// <summary>
	/// What a connected process handles.
	/// </summary>
	public enum ConnectionRequestsHandled
	{
		other = 0,
		userProcess = 1,
		CommandExecutedByComputerUser = 2
	}

	/// <summary>
	/// Results of sending to a connection, beside the result the other side returns.
	/// </summary>
	public enum ConnectionCommands
	{
		IPCSuccess = 0,
		IPCFailed = -1,
		PIDNotActive = -2,
		ZMEConnectionBreak = -3
	}

	public interface IConnections
	{
		void Setup(out Guid[] tokens, out string id, ConnectionType type, string responseChannel);
		bool Finalize(string id, uint token, int winSessionID, int winPID, ConnectionRequestsHandled requestsHandled);
		void TearDown(string id);
		void TearDown(string id, uint token);
		/// <summary>
		/// The connection with this id and token, or null.
		/// </summary>
		Connection Verify(string id, uint token);
		IList<Connection> LookupByWinSession(int winSessionID, ConnectionRequestsHandled requestsHandled);
		Connection OutboundConnection { get; }
		void SetOutboundConnection(int winSessionID, int winPID);
		void ClearOutboundConnection();
	}
}
