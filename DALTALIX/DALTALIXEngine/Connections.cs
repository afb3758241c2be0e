/*
 * The IPC connections of the service (Service.Connections). AuthService.TokenList calls Setup,
 * which hands out random tokens and keeps the hash the client must answer with: CommandAuth for a
 * management connection, PortalAuth for a portal one. Finalize binds a matching hash to the
 * client's Windows session and process; from then on Verify accepts the connection's calls.
 */
using System;
using System.Collections.Generic;
using DALTALIX.Engine.Management;
using DALTALIX.Log;

namespace DALTALIX.Engine
{
    /// <summary>
    /// Connections that asked for tokens, and those that proved them.
    /// </summary>
    public class Connections : IConnections, ILogSource
    {
        #region member variables
        private object m_monitor = new object();
        private Dictionary<string, Connection> m_pending = new Dictionary<string, Connection>();
        private Dictionary<string, Connection> m_connections = new Dictionary<string, Connection>();
        private Connection m_outbound;
        #endregion

        #region ILogSource Members
        public string ObjectName
        {
            get { return "Connections"; }
        }

        public LogCat LCat
        {
            get { return LogCat.Portal; }
        }

        public LogCat LCat2
        {
            get { return LogCat.Tracking; }
        }

        public eSensitivity Sensitivity
        {
            get { return eSensitivity.ES_Low; }
        }
        #endregion

        #region IConnections Members

        /// <summary>
        /// Makes 10 to 19 tokens and a new id; the connection waits for Finalize with the hash of
        /// its type.
        /// </summary>
        public void Setup(out Guid[] tokens, out string id, ConnectionType type, string responseChannel)
        {
            int count = new Random().Next(10, 20);
            tokens = new Guid[count];
            for (int i = 0; i < count; i++)
            {
                tokens[i] = Guid.NewGuid();
            }

            UInt32 hash = 0;
            if (type == ConnectionType.management)
            {
                new CommandAuth().Munge(tokens, ref hash);
            }
            else
            {
                new PortalAuth().Munge(tokens, ref hash);
            }

            id = Guid.NewGuid().ToString("N");
            lock (m_monitor)
            {
                m_pending[id] = new Connection(id, hash, type, responseChannel);
            }
            Service.Log.Write(LogSeverity.Debug, this, "Setup {0} connection {1}", type, id);
        }

        /// <summary>
        /// False, and the connection is dropped, when the id is unknown or the hash differs.
        /// </summary>
        public bool Finalize(string id, uint token, int winSessionID, int winPID, ConnectionRequestsHandled requestsHandled)
        {
            Connection conn;
            lock (m_monitor)
            {
                if (id == null || m_pending.TryGetValue(id, out conn) == false)
                {
                    Service.Log.Write(LogSeverity.Warning, this, "Finalize: unknown connection {0}", id);
                    return false;
                }
                m_pending.Remove(id);
                if (conn.Token != token)
                {
                    Service.Log.Write(LogSeverity.Warning, this, "Finalize: token mismatch for {0}", id);
                    return false;
                }

                conn.WinSessionID = winSessionID;
                conn.WinPID = winPID;
                conn.RequestedHandled = requestsHandled;
                conn.Update();
                m_connections[id] = conn;
            }

            Service.Log.Write(LogSeverity.Info, this, "Finalized {0}", conn);
            Service.PortalTrackConnnection(conn, Connection.ADD);
            return Service.PortalFinalize(conn);
        }

        public void TearDown(string id)
        {
            Connection conn = null;
            lock (m_monitor)
            {
                if (id == null)
                {
                    return;
                }
                m_pending.Remove(id);
                if (m_connections.TryGetValue(id, out conn))
                {
                    m_connections.Remove(id);
                    if (m_outbound == conn)
                    {
                        m_outbound = null;
                    }
                }
            }

            if (conn != null)
            {
                Service.Log.Write(LogSeverity.Info, this, "TearDown {0}", conn);
                Service.PortalTearDown(conn);
                Service.PortalTrackConnnection(conn, Connection.DELETE);
                conn.Close();
            }
        }

        public void TearDown(string id, uint token)
        {
            if (Verify(id, token) != null)
            {
                TearDown(id);
            }
        }

        public Connection Verify(string id, uint token)
        {
            Connection conn;
            lock (m_monitor)
            {
                if (id == null || m_connections.TryGetValue(id, out conn) == false || conn.Token != token)
                {
                    return null;
                }
            }
            conn.Update();
            return conn;
        }

        public IList<Connection> LookupByWinSession(int winSessionID, ConnectionRequestsHandled requestsHandled)
        {
            List<Connection> list = new List<Connection>();
            lock (m_monitor)
            {
                foreach (Connection conn in m_connections.Values)
                {
                    if (conn.WinSessionID == winSessionID && conn.RequestedHandled == requestsHandled)
                    {
                        list.Add(conn);
                    }
                }
            }
            return list;
        }

        public Connection OutboundConnection
        {
            get
            {
                lock (m_monitor)
                {
                    return m_outbound;
                }
            }
        }

        /// <summary>
        /// The portal connection of that session and process becomes the outbound one.
        /// </summary>
        public void SetOutboundConnection(int winSessionID, int winPID)
        {
            lock (m_monitor)
            {
                foreach (Connection conn in m_connections.Values)
                {
                    if (conn.Type == ConnectionType.portal && conn.WinSessionID == winSessionID && conn.WinPID == winPID)
                    {
                        m_outbound = conn;
                        return;
                    }
                }
            }
        }

        public void ClearOutboundConnection()
        {
            lock (m_monitor)
            {
                m_outbound = null;
            }
        }

        #endregion
    }
}
