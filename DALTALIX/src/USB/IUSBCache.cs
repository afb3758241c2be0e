/*
 * The USB devices present, as Service.USBCache holds them. The engine assembly implements it
 * (DALTALIX.Engine.USB.USBCacheSA); the command process loads it from there.
 */
using System.Collections.Generic;

namespace DALTALIX.USB
{
	public interface IUSBCache
	{
		void Current(out List<IUSBDevice> devices);
		/// <summary>
		/// Reads the devices again; thread is the thread doing it (its Stop ends the work early).
		/// </summary>
		void UpdateList(DALTALIX.Event.IEventProducer producer, DALTALIXThread thread, bool force);
	}
}
