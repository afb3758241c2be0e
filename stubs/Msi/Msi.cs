/*
 * STAND-IN for the Windows Installer wrapper (msi.dll through Youseful.Installer.WI), which does
 * not exist off Windows. It is not Windows Installer: it only answers the two queries that the
 * cleanup tool makes, from the registry records that Windows Installer keeps for per-machine
 * products (HKLM\SOFTWARE\Classes\Installer\Products\<packed product code>, whose SourceList
 * holds PackageName). Under Mono that is the emulated registry under MONO_REGISTRY_PATH.
 * Like msi.dll it writes its answers into the caller's string buffers, ending them with '\0'.
 */
using System;
using Microsoft.Win32;

namespace Youseful.Installer.WI
{
    /// <summary>
    /// Property names of MsiGetProductInfo.
    /// </summary>
    public class Msicodes
    {
        public const string INSTALLPROPERTY_PACKAGENAME = "PackageName";
    }

    /// <summary>
    /// The msi.dll product queries, answered from the registry.
    /// </summary>
    public class Msidll
    {
        public const int ERROR_SUCCESS = 0;
        public const int ERROR_MORE_DATA = 234;
        public const int ERROR_NO_MORE_ITEMS = 259;
        public const int ERROR_UNKNOWN_PRODUCT = 1605;
        public const int ERROR_UNKNOWN_PROPERTY = 1608;

        private const string ProductsKey = "SOFTWARE\\Classes\\Installer\\Products";

        /// <summary>
        /// Writes the braced code of the index-th product (38 chars and '\0') into lpProductBuf.
        /// </summary>
        public static int MsiEnumProducts(int index, string lpProductBuf)
        {
            using (RegistryKey products = Registry.LocalMachine.OpenSubKey(ProductsKey))
            {
                string[] names = products == null ? new string[0] : products.GetSubKeyNames();
                Array.Sort(names, StringComparer.OrdinalIgnoreCase);
                if (index < 0 || index >= names.Length)
                {
                    return ERROR_NO_MORE_ITEMS;
                }
                string packed = names[index].ToUpperInvariant();
                string code = "{" + Unpack(packed, 0, 8) + "-" + Unpack(packed, 8, 4) + "-" + Unpack(packed, 12, 4) + "-"
                    + Swap(packed, 16, 4) + "-" + Swap(packed, 20, 12) + "}";
                Write(code, lpProductBuf, lpProductBuf.Length);
                return ERROR_SUCCESS;
            }
        }

        /// <summary>
        /// Writes the product's property into lpValueBuf; pcchValueBuf is the buffer size in and
        /// the value's length out.
        /// </summary>
        public static int MsiGetProductInfo(string szProduct, string szProperty, string lpValueBuf, ref int pcchValueBuf)
        {
            if (szProperty != Msicodes.INSTALLPROPERTY_PACKAGENAME)
            {
                return ERROR_UNKNOWN_PROPERTY;
            }
            // The native call reads the code up to its terminating '\0'.
            string code = szProduct.Split('\0')[0].Trim('{', '}').Replace("-", "");
            if (code.Length != 32)
            {
                return ERROR_UNKNOWN_PRODUCT;
            }
            string packed = Unpack(code, 0, 8) + Unpack(code, 8, 4) + Unpack(code, 12, 4) + Swap(code, 16, 16);
            using (RegistryKey source = Registry.LocalMachine.OpenSubKey(ProductsKey + "\\" + packed + "\\SourceList"))
            {
                string value = source == null ? null : source.GetValue(szProperty) as string;
                if (value == null)
                {
                    return ERROR_UNKNOWN_PRODUCT;
                }
                int size = Math.Min(pcchValueBuf, lpValueBuf.Length);
                pcchValueBuf = value.Length;
                if (value.Length >= size)
                {
                    return ERROR_MORE_DATA;
                }
                Write(value, lpValueBuf, size);
                return ERROR_SUCCESS;
            }
        }

        /// <summary>
        /// Reverses text[start, start+length): the packed form of the first three GUID groups.
        /// </summary>
        private static string Unpack(string text, int start, int length)
        {
            char[] part = text.Substring(start, length).ToCharArray();
            Array.Reverse(part);
            return new string(part);
        }

        /// <summary>
        /// Swaps the two hex digits of each byte: the packed form of the last two GUID groups.
        /// </summary>
        private static string Swap(string text, int start, int length)
        {
            char[] part = text.Substring(start, length).ToCharArray();
            for (int i = 0; i + 1 < part.Length; i += 2)
            {
                char c = part[i];
                part[i] = part[i + 1];
                part[i + 1] = c;
            }
            return new string(part);
        }

        /// <summary>
        /// Copies value and a terminating '\0' into the caller's string, as the marshalled native
        /// buffer does.
        /// </summary>
        private static unsafe void Write(string value, string buffer, int size)
        {
            fixed (char* p = buffer)
            {
                int n = Math.Min(value.Length, size - 1);
                for (int i = 0; i < n; i++)
                {
                    p[i] = value[i];
                }
                p[n] = '\0';
            }
        }
    }
}
