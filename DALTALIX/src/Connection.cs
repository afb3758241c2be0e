/*
 * Holds the state of one client connection: its ID, token, type, response channel, Windows session
 * and process, readiness and the client object. The constructor stamps LastUsed with the current
 * local time, and Update refreshes it. SyncRoot is a separate lock object for each connection.
 */
using System;

namespace DALTALIX
{
  /// <summary>
  /// 表示一个连接
  /// </summary>
  public class Connection
  {
    public const int ADD = 1;
    public const int RESET = 2;
    public const int DELETE = 3;

    public Connection( string id, UInt32 token, ConnectionType type, string responseChannel )
    {
      Id = id;
      Token = token;
      Type = type;
      ResponseChannel = responseChannel;
      LastUsed = DateTime.Now;
      // WinSessionID starts at -1, RequestedHandled at other and Ready at false until callers set
      // them.
      WinSessionID = -1;
      RequestedHandled = ConnectionRequestsHandled.other;
      Ready = false;

      SyncRoot = new object();
    }

    public void Update()
    {
      LastUsed = DateTime.Now;
    }

    public object SyncRoot { get; set; }

    public String Id { get; private set; }
    public UInt32 Token { get; private set; }
    /// <summary>
    /// 连接类型
    /// </summary>
    public ConnectionType Type { get; private set; }
    /// <summary>
    /// 已经提交的请求类型
    /// </summary>
    public ConnectionRequestsHandled RequestedHandled { get; set; }
    /// <summary>
    /// 最近使用时间
    /// </summary>
    public DateTime LastUsed { get; private set; }
    public string ResponseChannel { get; private set; }
    public bool Ready { get; set; }
    public int WinSessionID { get; set; }
    public int WinPID { get; set; }
    public IPortalClient Client { get; set; }

    /// <summary>
    /// 关闭连接
    /// </summary>
    public void Close()
    {
      // Closes the client and drops the reference, so a second Close does nothing.
      if ( Client != null )
      {
        Client.Close();
        Client = null;
      }
    }

    /// <summary>
    /// [重写]
    /// </summary>
    public override string ToString()
    {
      // A missing client is printed as "null".
      return string.Format( "{0}, {1}: ID: {2}, Token: {3}, Channel: {4}, Client: {5}",
        Type, RequestedHandled, Id, Token, ResponseChannel, (object) Client ?? "null" );
    }
  }
}
