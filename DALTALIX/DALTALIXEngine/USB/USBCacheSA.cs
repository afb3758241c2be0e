/*
 * The USB cache of a process (Service.USBCache): the USB devices present, read again by
 * UpdateList from the USB device interface class through the library's device classes (HDC).
 * LocalCommandHandler creates it by name from this assembly; the engine uses it too.
 */
using System.Collections.Generic;
using DALTALIX.Event;
using DALTALIX.HDC.DevInterfaces;
using DALTALIX.HDC.Devices;
using DALTALIX.USB;

namespace DALTALIX.Engine.USB
{
    public class USBCacheSA : IUSBCache
    {
        #region member variables
        private object m_monitor = new object();
        private List<IUSBDevice> m_devices = new List<IUSBDevice>();
        #endregion

        #region IUSBCache Members

        public void Current(out List<IUSBDevice> devices)
        {
            lock (m_monitor)
            {
                devices = new List<IUSBDevice>(m_devices);
            }
        }

        /// <summary>
        /// One device per present USB device interface; the thread's Stop ends the work early.
        /// </summary>
        public void UpdateList(IEventProducer producer, DALTALIXThread thread, bool force)
        {
            DevInterfaceList interfaces = new DevInterfaceList();
            interfaces.Enumerate(CONST.InterfaceGuid);

            List<IUSBDevice> devices = new List<IUSBDevice>();
            foreach (DevInterface inf in interfaces)
            {
                if (thread != null && thread.Stop)
                {
                    return;
                }
                devices.Add(new USBDeviceSA(new Device(inf.DevInst), inf.DevicePath));
            }

            lock (m_monitor)
            {
                m_devices = devices;
            }
        }

        #endregion
    }
}
