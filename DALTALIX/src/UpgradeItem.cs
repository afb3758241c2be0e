/*
 * Pairs an IUpgrade with an IComponentBase; both properties are freely settable.
 */
namespace DALTALIX
{
  public class UpgradeItem
  {
    public  IUpgrade        upgrade { get; set; }
    public  IComponentBase  component { get; set; }
  }
}
