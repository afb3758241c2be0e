/*
 * Gives scripts read-only COM access to a PnPRule's device ID, rule ID and rule name, read from
 * the wrapped rule on each access.
 */
using System.Runtime.InteropServices;

namespace DALTALIX.Script
{
  [ComVisible(true)]
  public class DisableDeviceRule_COM
  {
    private DALTALIX.Op.PnPRule m_rule;

    internal DisableDeviceRule_COM(DALTALIX.Op.PnPRule rule)
    {
      m_rule = rule;
    }

    public string PnPId { get { return m_rule.osDeviceID; } }
    public string RuleId { get { return m_rule.RuleId; } }
    public string RuleName { get { return m_rule.RuleName; } }
  }
}
