/*
 * Messages over an established portal connection (PortalMessage serves it).
 */
using System;

namespace DALTALIX
{
    public interface IPortalMessage
    {
        void Message(string Id, UInt32 token, eSensitivity sLevel, string request);
        Boolean Ack(string Id, UInt32 token);
        void Shutdown(string Id, UInt32 token);
    }
}
