/*
 * Small extension methods used across the library: marking a caught exception as deliberately
 * ignored, tests for blank strings and empty collections, value, date and list comparisons, IPv6
 * mapping of addresses, and the naming and culture set-up that every worker thread does when it
 * starts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DALTALIX
{
	public static class BaseExtensions
	{
		/// <summary>
		/// Marks an exception that is caught and deliberately ignored.
		/// </summary>
		public static void DoNothing(this Exception e)
		{
		}

		public static void DoNothing(this object o)
		{
		}

		#region Strings and collections
		/// <summary>
		/// True for null, empty or white space only.
		/// </summary>
		public static bool IsBlank(this string s)
		{
			return string.IsNullOrEmpty(s) || s.Trim().Length == 0;
		}

		public static bool IsNotBlank(this string s)
		{
			return !IsBlank(s);
		}

		public static bool IsNullOrEmpty(this string s)
		{
			return string.IsNullOrEmpty(s);
		}

		public static bool IsNullOrEmpty<T>(this ICollection<T> list)
		{
			return list == null || list.Count == 0;
		}

		/// <summary>
		/// True when value equals one of the values given.
		/// </summary>
		public static bool In<T>(this T value, params T[] values)
		{
			if (values == null)
				return false;
			foreach (T v in values)
			{
				if (EqualityComparer<T>.Default.Equals(value, v))
					return true;
			}
			return false;
		}

		/// <summary>
		/// True when value is one of the values given.
		/// </summary>
		public static bool IsOneOf(this int value, params int[] values)
		{
			return values != null && Array.IndexOf(values, value) >= 0;
		}

		public static bool IsOneOf(this long value, params long[] values)
		{
			return values != null && Array.IndexOf(values, value) >= 0;
		}

		/// <summary>
		/// True when both hold equal items in the same order; two nulls are equal, a null and a
		/// list are not.
		/// </summary>
		public static bool CompareEqual<T>(this IList<T> a, IList<T> b)
		{
			if (object.ReferenceEquals(a, b))
				return true;
			if (a == null || b == null || a.Count != b.Count)
				return false;
			for (int i = 0; i < a.Count; i++)
			{
				if (!EqualityComparer<T>.Default.Equals(a[i], b[i]))
					return false;
			}
			return true;
		}
		#endregion

		#region Addresses
		/// <summary>
		/// The address as IPv6: an IPv4 address becomes ::ffff:a.b.c.d, an IPv6 one stays.
		/// </summary>
		public static IPAddress MapToIPv6(IPAddress address)
		{
			if (address.AddressFamily == AddressFamily.InterNetworkV6)
				return address;
			return address.MapToIPv6();
		}

		/// <summary>
		/// True for the 16 bytes of an IPv4 address mapped to IPv6 (::ffff:a.b.c.d).
		/// </summary>
		public static bool IsIPv4MappedToIPv6(this byte[] address)
		{
			if (address == null || address.Length != 16)
				return false;
			for (int i = 0; i < 10; i++)
			{
				if (address[i] != 0)
					return false;
			}
			return address[10] == 0xFF && address[11] == 0xFF;
		}

		/// <summary>
		/// True when the handle holds the value (-1 is INVALID_HANDLE_VALUE).
		/// </summary>
		public static bool IntPtrEqual(this IntPtr ptr, long compareValue)
		{
			return Primitives.Conversion.IntPtrEqual(ptr, compareValue);
		}
		#endregion

		#region Dates
		/// <summary>
		/// Compares to the second (milliseconds ignored): -1, 0 or 1.
		/// </summary>
		public static int DateCompare(this DateTime a, DateTime b)
		{
			return Helper.DateCompare(a, b);
		}
		#endregion

		#region Threads
		/// <summary>
		/// Names the thread once; a thread that already has a name keeps it.
		/// </summary>
		public static void SetName(this Thread thread, string name)
		{
			try
			{
				if (thread.Name == null)
					thread.Name = name;
			}
			catch (InvalidOperationException e)
			{
				e.DoNothing();
			}
		}

		/// <summary>
		/// Log lines carry dates in the thread's culture: a culture whose calendar is not
		/// Gregorian gets the Gregorian one, so that logged dates read (and parse) the same on
		/// every machine.
		/// </summary>
		public static void FixCultureDatePatternForLogging(this Thread thread)
		{
			try
			{
				CultureInfo culture = thread.CurrentCulture;
				if (!(culture.DateTimeFormat.Calendar is GregorianCalendar))
				{
					culture = (CultureInfo)culture.Clone();
					culture.DateTimeFormat.Calendar = new GregorianCalendar();
					thread.CurrentCulture = culture;
				}
			}
			catch (Exception e)
			{
				e.DoNothing();
			}
		}
		#endregion
	}
}
