/*
 * Exposes a DeviceClassRule to scripts as a read-only COM object. Every property reads the wrapped
 * rule when it is accessed, and the class and interface GUIDs are returned in braced "B" text
 * form.
 */
using System.Runtime.InteropServices;

namespace DALTALIX.Script
{
  [ComVisible(true)]
  public class DisableDeviceClassRule_COM
  {
    private DeviceClassRule m_rule;

    internal DisableDeviceClassRule_COM(DeviceClassRule rule)
    {
      m_rule = rule;
    }

    public string ClassName { get { return m_rule.osDeviceClassName; } }
    public string ClassGuid { get { return m_rule.osDeviceClass.ToString("B"); } }
    public string InterfaceGuid { get { return m_rule.osDeviceInterface.ToString("B"); } }
    public string StartsWith { get { return m_rule.StartsWith; } }
    public string RuleId { get { return m_rule.RuleId; } }
    public string RuleName { get { return m_rule.RuleName; } }
  }
}
