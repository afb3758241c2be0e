/*
 * Holds one USB interface's identifying bytes (configuration, interface number, class, subclass
 * and protocol) with value equality, so instances can be compared, hashed and looked up. Comparer
 * exposes the same Equals and GetHashCode as an IEqualityComparer for dictionaries and sets.
 * InList searches a list by interface number and class only.
 */
using System;
using System.Collections.Generic;

using DALTALIX.HDC;
using DALTALIX.HDC.Devices;
using DALTALIX.Collections.Generic;

namespace DALTALIX.USB
{
    /// <summary>
    /// Every field is a byte, so the copy constructor produces a fully independent copy.
    /// </summary>
    [Serializable]
    public class USBInterface : ICloneable
    {
        public USBInterface()
        {
            Configuration = 0;
            usbInterface = 0;
            DeviceClass = 0;
            DeviceSubClass = 0;
            DeviceProtocol = 0;
        }

        public USBInterface(USBInterface source)
        {
            this.Configuration = source.Configuration;
            this.usbInterface = source.usbInterface;
            this.DeviceClass = source.DeviceClass;
            this.DeviceSubClass = source.DeviceSubClass;
            this.DeviceProtocol = source.DeviceProtocol;
        }

        public object Clone()
        {
            return new USBInterface(this);
        }

        #region Properties
        public byte Configuration
        {
            get;
            set;
        }

        public byte usbInterface  //interface is reserved word
        {
            get;
            set;
        }

        public byte DeviceClass
        {
            get;
            set;
        }

        public byte DeviceSubClass
        {
            get;
            set;
        }

        public byte DeviceProtocol
        {
            get;
            set;
        }
        #endregion

        #region Methods
        /******************************************************
        * Method: ToString
        *
        * Description: Gets the object as a string
        *
        * Parameters :
        *
        * Returns: string - the object as a string
        *
        *******************************************************/
        public override string ToString()
        {
            return string.Format("USBInterface: {0}, Class: {1}, SubClass: {2}, Protocol: {3}, Configuration: {4}",
                usbInterface, DeviceClass, DeviceSubClass, DeviceProtocol, Configuration);
        }

        /******************************************************
         * Method: Equals
         *
         * Description: Compares the USBInterface with the specified object
         *
         * Parameters:  o - USBInterface to match against
         *
         * Returns: boolean - if the USBinterface is equal to the specified object
         *
         *******************************************************/
        public override bool Equals(object obj)
        {
            // obj must be a non-null USBInterface, because the cast throws for any other type. All
            // five bytes, Configuration included, must match.
            USBInterface x = (USBInterface)obj;

            return ((this.DeviceClass == x.DeviceClass) &&
            (this.DeviceProtocol == x.DeviceProtocol) &&
            (this.DeviceSubClass == x.DeviceSubClass) &&
            (this.usbInterface == x.usbInterface) &&
            (this.Configuration == x.Configuration));
        }

        /******************************************************
        * Method: GetHashCode
        *
        * Description: - calculates a value to append to a hash (hash needed for dictionary types)
        *  
        * Parameters :
        *
        * Returns: int - the calculated hash value
        *
        *******************************************************/

        public override int GetHashCode()
        {
            // Uses interface, class, subclass and protocol but not Configuration. Equal objects
            // share all those bytes, so they always get the same hash, and interfaces that differ
            // only in Configuration may share a hash.
            return ((((byte)usbInterface) << 24) +
                (((byte)DeviceClass) << 16) +
                (((byte)DeviceSubClass) << 8) +
                ((byte)DeviceProtocol)
                );
        }

        /// <summary>
        /// A predicate that accepts every interface regardless of its fields.
        /// </summary>
        public static bool AlwaysTrue(USBInterface s)
        {
            return true;
        }

        /// <summary>
        /// Linear search that matches only usbInterface and DeviceClass; subclass, protocol and
        /// configuration are ignored. Example: an entry with interface 0 and class 8 matches
        /// InList(list, 0, 8) whatever its subclass. An empty list returns false.
        /// </summary>
        public static bool InList(List<USBInterface> list, int infNum, int deviceClass)
        {
            foreach (USBInterface s in list)
            {
                if ((s.usbInterface == infNum) && (s.DeviceClass == deviceClass))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Delegates to the type's own Equals and GetHashCode, so a dictionary keyed by
        /// USBInterface uses value equality. x must not be null.
        /// </summary>
        public class Comparer : IEqualityComparer<USBInterface>
        {
            public bool Equals(USBInterface x, USBInterface y)
            {
                return x.Equals(y);
            }

            public int GetHashCode(USBInterface obj)
            {
                return obj.GetHashCode();
            }
        }
        #endregion
    }        
}
