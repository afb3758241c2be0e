/*
 * Immutable snapshot of which kinds of network connection are present; two values compare equal
 * when all four flags match, and HasConnection is true when any flag is set.
 */
namespace DALTALIX
{
  public class NetworkStatus
  {
    public NetworkStatus( bool hasWired, bool hasWireless, bool hasModem, bool hasVirtual )
    {
      this.HasWired = hasWired;
      this.HasWireless = hasWireless;
      this.HasModem = hasModem;
      this.HasVirtual = hasVirtual;
    }

    public bool HasConnection
    {
      get
      {
        return HasWired || HasWireless || HasModem || HasVirtual;
      }
    }

    public bool HasWired { get; private set; }
    public bool HasWireless { get; private set; }
    public bool HasModem { get; private set; }
    public bool HasVirtual { get; private set; }

    public override bool Equals(object obj)
    {
      // The same reference is equal, a null or non-NetworkStatus object is not, and otherwise all
      // four flags must agree.
      if (this == obj)
      {
        return true;
      }

      var target = obj as NetworkStatus;

      if (target == null)
      {
        return false;
      }

      if (this.HasWired != target.HasWired ||
        this.HasWireless != target.HasWireless ||
        this.HasModem != target.HasModem ||
        this.HasVirtual != target.HasVirtual)
      {
        return false;
      }
      return true;
    }

    public override int GetHashCode()
    {
      return (HasWired ? 1 : 0) | (HasWireless ? 2 : 0) | (HasModem ? 4 : 0) | (HasVirtual ? 8 : 0);
    }

    public override string ToString()
    {
      // Produces the type name followed by each flag, for example "DALTALIX.NetworkStatus, HasWired =
      // True, HasWireless = False, HasModem = False, HasVirtual = False".
      return this.GetType().ToString() + ", HasWired = " + this.HasWired.ToString() + ", HasWireless = " + this.HasWireless.ToString() +
        ", HasModem = " + this.HasModem.ToString() + ", HasVirtual = " + this.HasVirtual.ToString();
    }
  }
}
