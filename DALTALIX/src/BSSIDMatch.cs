/*
 * Pairs a Wi-Fi BSSID record with a weight; the second constructor takes both values from an
 * existing instance.
 */
namespace DALTALIX
{
  //this is not policy specific
  public class BSSIDMatch
  {
    public BSSIDMatch( int assignedWeight, WiFi.BSSIDInfo bssidInfo )
    {
      weight = assignedWeight;
      info = bssidInfo;
    }

    public BSSIDMatch( BSSIDMatch source )
    {
      weight = source.weight;
      info = source.info;
    }

    public int weight { get; set; }
    public WiFi.BSSIDInfo info { get; set; }
  }//the BSIDMatch class
}
