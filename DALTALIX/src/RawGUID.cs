/*
 * A GUID laid out as its four fields, the way the Windows GUID structure holds it, so that the 16
 * bytes of Guid.ToByteArray can be read field by field. AuthBase.RawDataToObject is the reading
 * (Primitives.Conversion does it).
 */
using System;
using System.Runtime.InteropServices;

namespace DALTALIX
{
	[StructLayout(LayoutKind.Sequential)]
	public struct RawGUID
	{
		public uint Data1;
		public ushort Data2;
		public ushort Data3;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
		public byte[] Data4;
	}

	public static class AuthBase
	{
		/// <summary>
		/// Copies raw bytes into a structure of the given (sequential) type.
		/// </summary>
		public static object RawDataToObject(byte[] rawData, Type overlayType)
		{
			return Primitives.Conversion.RawDataToObject(rawData, overlayType);
		}
	}
}
