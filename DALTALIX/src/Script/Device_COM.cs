/*
 * Wraps a Device in a COM-visible, read-only object for scripts. Each property reads the wrapped
 * device when it is accessed. The class GUID comes back as braced "B" text, and the numeric device
 * status is turned into its name through the device's status tag table.
 */
using System.Runtime.InteropServices;
using DALTALIX.HDC.Devices;

namespace DALTALIX.Script
{
  [ComVisible(true)]
  public class Device_COM
  {
    private Device m_device;

    internal Device_COM(Device device)
    {
      m_device = device;
    }

    public string FriendlyName { get { return m_device.FriendlyName; } }
    public string Description { get { return m_device.Description; } }
    public string ClassGuid { get { return m_device.ClassGuid.ToString("B"); } }
    public string PnPId { get { return m_device.PNPID; } }
    public string ParentPnPId { get { return m_device.ParentPNPID; } }
    public bool InstanceFound { get { return m_device.InstFound; } }
    public int Capabilities { get { return m_device.Capabilities; } }
    public string Status { get { return TagList.Find(Device.DeviceStatusTags, (int)m_device.DeviceStatus); } }
    public int StatusError { get { return m_device.DeviceStatusError; } }
  }
}
