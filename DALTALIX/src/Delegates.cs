/*
 * The callback delegate types for portal connections and registry values (kept apart from the
 * enums of Enums.cs, which name no class).
 */
using System;

namespace DALTALIX
{
    /// <summary>
    /// Every portal callback takes the Connection first, so one handler can serve many connections.
    /// </summary>
    public delegate void PortalTearDown(Connection conn);
    public delegate void PortalTrackConnection(Connection conn, int change);
    public delegate bool PortalFinalizeDelegate(Connection conn);
    public delegate void PortalResponseDelegate(Connection conn, PortalTransportMsg pt);
    public delegate void PortalReceiveDelegate(Connection conn, eSensitivity sLevel, string msg);
    /// <summary>
    /// The send delegate returns an int and takes two callbacks of the same (Connection,
    /// PortalTransportMsg) shape, p and ack, together with removeOnFailure and an eSensitivity
    /// level that the receive delegate also carries.
    /// </summary>
    public delegate int PortalSendDelegate(bool removeOnFailure, Connection conn, eSensitivity sLevel, string msg, PortalResponseDelegate p, PortalResponseDelegate ack);
    public delegate void RequestDelegate(Connection conn, PortalTransportMsg ptm);

    public delegate int UserProcessRequiredDelegate();

    /// <summary>
    /// These two delegates are internal, so only code in this assembly can use them. Both take a
    /// RegistryValue: one returns a string for it, and the other returns a bool and is also given
    /// an event producer and a report flag.
    /// </summary>
    internal delegate string ValueDelegate(RegistryValue val);
    internal delegate bool VerifyDelegate(DALTALIX.Event.IEventProducer producer, RegistryValue val, bool report);
}
