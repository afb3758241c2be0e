/*
 * Keeps one process-wide list of PnpObject entries and answers lookups by PnP ID. Instance creates
 * the list on first read and can be replaced by assignment. FindPnpObject and isDaltalixDisabled walk
 * the list in order.
 */
using System.Collections.Generic;

using DALTALIX.HDC;
using DALTALIX.Log;
using DALTALIX.Store;

namespace DALTALIX.USB
{
    public class USBManagedDeviceList : List<PnpObject> 
    {
        private static USBManagedDeviceList _instance = null;

        public static USBManagedDeviceList Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new USBManagedDeviceList();
                }
                return _instance;
            }
            set
            {
                _instance = value;
            }
        }
        /******************************************************
   * Method: FindPnpObject
   *
   * Description: Finds a PnpObject from the SdManageList that matches the passed in PnP ID
   *
   *******************************************************/
        public PnpObject FindPnpObject(string pnpID)
        {
            PnpObject m = null; ;            
            // Returns the first entry whose osDeviceID equals pnpID under case-sensitive ordinal
            // comparison, or null when none matches.
            foreach (PnpObject n in this)
            {
                if (n.osDeviceID == pnpID)
                {
                    m = n;
                    break;
                }
            }
            return m;
        }

        public bool isDaltalixDisabled(string pnpID)
        {
            bool bRet = false; 
            // An unknown ID counts as not disabled.
            PnpObject mdo  = FindPnpObject(pnpID);
            if (mdo != null)
            {
                bRet = mdo.DisabledByDALTALIX;
            }
            return bRet;
        }
    }
}
