/*
 * Writes .NET Remoting tracking events to the service log, so that marshaling, unmarshaling and
 * disconnection of remoted objects can be followed. A marshal event logs a dump of the ObjRef,
 * including every channel URI found in its channel data. The other two events each log one line
 * under the Tracking category. The ILogSource members identify this handler as the source of its
 * own entries.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Services;
using DALTALIX;

namespace TrackingHandler
{
    public class TrackingHandler : ITrackingHandler, ILogSource
    {
	static DALTALIX.Log.ILogger Log { get { return Service.Log; } }

	#region ILogSource Members
	public DALTALIX.Log.LogCat LCat
	{
	    get
	    {
		return DALTALIX.Log.LogCat.Policy;
	    }
	}

	public DALTALIX.Log.LogCat LCat2
	{
	    get
	    {
		return DALTALIX.Log.LogCat.All;
	    }
	}

	public eSensitivity Sensitivity
	{
	    get
	    {
                    return eSensitivity.Unknown;
	    }
	}

	public string ObjectName
	{
	    get
	    {
                return "TrackingHandler";
	    }
	}

	#endregion

        /// <summary>
        /// The remoting infrastructure calls this for each marshaled object. Each part of the
        /// ObjRef is checked for null before it is logged, because any of them may be absent, and
        /// absent parts are simply left out of the dump.
        /// </summary>
        public void MarshaledObject(Object obj, ObjRef objref)
        {
            Log.Write(DALTALIX.Log.LogSeverity.Info, this, "An instance of {0} was marshaled. The instance HashCode is: {1}", obj, obj.GetHashCode());
            Log.Write(DALTALIX.Log.LogSeverity.Info, this, "ObjRef dump:");
            if (objref.ChannelInfo != null)
            {
                Log.Write(DALTALIX.Log.LogSeverity.Info, this, "  -- ChannelInfo: " );
                DumpChannelInfo(objref.ChannelInfo);
            }
            if (objref.EnvoyInfo != null)
            {
                Log.Write(DALTALIX.Log.LogSeverity.Info, this, "  -- EnvoyInfo: {0}", objref.EnvoyInfo);
            }
            if (objref.TypeInfo != null)
            {
                Log.Write(DALTALIX.Log.LogSeverity.Info, this, "  -- TypeInfo: {0}", objref.TypeInfo);
                Log.Write(DALTALIX.Log.LogSeverity.Info, this, "      -- {0}", objref.TypeInfo.TypeName);
            }
            if (objref.URI != null)
            {
                Log.Write(DALTALIX.Log.LogSeverity.Info, this, "  -- URI: {0}", objref.URI);
            }
        }

        /// <summary>
        /// Only ChannelDataStore entries carry channel URIs, so any other kind of channel data
        /// object is skipped without a log line.
        /// </summary>
        private void DumpChannelInfo(IChannelInfo info)
        {
            foreach (object o in info.ChannelData)
            {
                if (o is ChannelDataStore)
                {
                    ChannelDataStore store = (ChannelDataStore)o;
                    foreach (string uri in store.ChannelUris)
                    {
                        Log.Write(DALTALIX.Log.LogSeverity.Info, this, "      -- ChannelUris:{0}", uri);
                    }
                }
            }
        }

        /// <summary>
        /// This logs under an explicit Tracking category rather than with this handler as the
        /// source, unlike MarshaledObject. The ObjRef argument is not read.
        /// </summary>
        public void UnmarshaledObject(Object obj, ObjRef or)
        {
            Log.Write(DALTALIX.Log.LogSeverity.Info, DALTALIX.Log.LogCat.Tracking, "Tracking: An instance of {0} was unmarshaled. The instance HashCode is: {1}", obj, obj.GetHashCode());
        }

        public void DisconnectedObject(Object obj)
        {
            Log.Write(DALTALIX.Log.LogSeverity.Info, DALTALIX.Log.LogCat.Tracking, "Tracking: An instance of {0} was disconnected. The instance HashCode is: {1}", obj, obj.GetHashCode());
        }
    }

}
