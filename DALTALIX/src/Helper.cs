/*
 * Small routines the whole library shares: comparing ids and dates the way the stores keep them,
 * MAC and IP address conversion and subnet tests, file and folder chores (paths, UTF-8 text,
 * access rights), and starting a program or a web address. The routines that log or that need the
 * driver and volume classes sit in the other Helper.*.cs files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Text;
using System.Xml;

namespace DALTALIX
{
	public static partial class Helper
	{
		#region Ids and dates
		/// <summary>
		/// Ids (policy, session, zone ids) match without regard to case; null and empty are the
		/// same id.
		/// </summary>
		public static bool IdEqual(string id1, string id2)
		{
			return string.Compare(id1 ?? string.Empty, id2 ?? string.Empty, StringComparison.OrdinalIgnoreCase) == 0;
		}

		public static bool ZoneIdEqual(string zoneId1, string zoneId2)
		{
			return IdEqual(zoneId1, zoneId2);
		}

		/// <summary>
		/// Compares two moments to the second, as the stores write dates (XmlHelper.XML_DATE_FORMAT):
		/// -1, 0 or 1. Local and universal times of the same moment are equal.
		/// </summary>
		public static int DateCompare(DateTime date1, DateTime date2)
		{
			long t1 = ToSeconds(date1);
			long t2 = ToSeconds(date2);
			return t1 < t2 ? -1 : (t1 > t2 ? 1 : 0);
		}

		public static bool DateEqual(DateTime date1, DateTime date2)
		{
			return DateCompare(date1, date2) == 0;
		}

		/// <summary>
		/// later - earlier, both taken as universal times.
		/// </summary>
		public static TimeSpan TimeDiff(DateTime later, DateTime earlier)
		{
			return Universal(later) - Universal(earlier);
		}

		static DateTime Universal(DateTime date)
		{
			// MinValue and MaxValue stay as they are, so they do not move out of range.
			if (date == DateTime.MinValue || date == DateTime.MaxValue || date.Kind == DateTimeKind.Utc)
				return date;
			return date.ToUniversalTime();
		}

		static long ToSeconds(DateTime date)
		{
			return Universal(date).Ticks / TimeSpan.TicksPerSecond;
		}

		public static bool IsValidGuid(string guid)
		{
			Guid g;
			return !string.IsNullOrEmpty(guid) && Guid.TryParse(guid, out g);
		}

		/// <summary>
		/// A transaction id is the server's transaction part followed by the session it runs in
		/// ("42Zone-999"): the session is the tail that starts with one of the session names.
		/// An id without a session name is all transaction part, with an empty session. 0 on
		/// success, InvalidParameter for an empty id.
		/// </summary>
		public static int SplitTransactionID(string transactionId, out string session, out string transPart)
		{
			session = string.Empty;
			transPart = string.Empty;
			if (string.IsNullOrEmpty(transactionId))
				return Error.InvalidParameter;

			int start = -1;
			foreach (string name in g_sessionNames)
			{
				int pos = transactionId.IndexOf(name, StringComparison.OrdinalIgnoreCase);
				if (pos >= 0 && (start < 0 || pos < start))
					start = pos;
			}
			if (start < 0)
			{
				transPart = transactionId;
			}
			else
			{
				transPart = transactionId.Substring(0, start);
				session = transactionId.Substring(start);
			}
			return Error.Success;
		}

		static readonly string[] g_sessionNames = new string[] { "Zone-", "Device-", "ZSettings-", "Admin-", "Location-", "FDE-", "Device", "999" };
		#endregion

		#region Addresses
		/// <summary>
		/// Upper-case hex bytes joined by '-' ("00-1A-2B-3C-4D-5E"); null or None gives "".
		/// </summary>
		public static string PhysicalAddressToString(PhysicalAddress mac)
		{
			if (mac == null)
				return string.Empty;
			byte[] bytes = mac.GetAddressBytes();
			if (bytes.Length == 0)
				return string.Empty;
			return BitConverter.ToString(bytes);
		}

		/// <summary>
		/// Reads a MAC address written with '-', ':' or '.' between the bytes, or none; text that
		/// is not one gives PhysicalAddress.None.
		/// </summary>
		public static PhysicalAddress ConvertMacAddress(string mac)
		{
			if (string.IsNullOrEmpty(mac))
				return PhysicalAddress.None;
			try
			{
				string hex = mac.Trim().Replace("-", "").Replace(":", "").Replace(".", "").Replace(" ", "").ToUpperInvariant();
				if (hex.Length == 0 || hex.Length % 2 != 0)
					return PhysicalAddress.None;
				return PhysicalAddress.Parse(hex);
			}
			catch (FormatException e)
			{
				e.DoNothing();
				return PhysicalAddress.None;
			}
		}

		/// <summary>
		/// Orders two MAC addresses byte by byte (a shorter address first); null sorts first.
		/// </summary>
		public static int PhysicalAddressCompare(PhysicalAddress mac1, PhysicalAddress mac2)
		{
			byte[] a = mac1 == null ? new byte[0] : mac1.GetAddressBytes();
			byte[] b = mac2 == null ? new byte[0] : mac2.GetAddressBytes();
			if (a.Length != b.Length)
				return a.Length < b.Length ? -1 : 1;
			for (int i = 0; i < a.Length; i++)
			{
				if (a[i] != b[i])
					return a[i] < b[i] ? -1 : 1;
			}
			return 0;
		}

		public static bool IsIPAddress(string address)
		{
			IPAddress ip;
			return !string.IsNullOrEmpty(address) && IPAddress.TryParse(address.Trim(), out ip);
		}

		/// <summary>
		/// The address in the text, or IPAddress.None when it holds none.
		/// </summary>
		public static IPAddress ConvertIPAddress(string address)
		{
			IPAddress ip;
			if (!string.IsNullOrEmpty(address) && IPAddress.TryParse(address.Trim(), out ip))
				return ip;
			return IPAddress.None;
		}

		/// <summary>
		/// True when the address lies in the subnet, which is written as one address, a range
		/// "low-high", "address/prefix-length" or "address/mask".
		/// </summary>
		public static bool IsInSubnet(IPAddress address, string subnet)
		{
			if (address == null || string.IsNullOrEmpty(subnet))
				return false;
			subnet = subnet.Trim();
			try
			{
				int slash = subnet.IndexOf('/');
				if (slash > 0)
				{
					IPAddress network = IPAddress.Parse(subnet.Substring(0, slash).Trim());
					string maskText = subnet.Substring(slash + 1).Trim();
					byte[] net = network.GetAddressBytes();
					byte[] addr = address.GetAddressBytes();
					if (net.Length != addr.Length)
						return false;
					byte[] mask;
					int prefix;
					if (int.TryParse(maskText, out prefix))
					{
						mask = new byte[net.Length];
						for (int i = 0; i < mask.Length; i++)
						{
							int bits = Math.Max(0, Math.Min(8, prefix - i * 8));
							mask[i] = (byte)(0xFF << (8 - bits));
						}
					}
					else
					{
						mask = IPAddress.Parse(maskText).GetAddressBytes();
						if (mask.Length != net.Length)
							return false;
					}
					for (int i = 0; i < net.Length; i++)
					{
						if ((net[i] & mask[i]) != (addr[i] & mask[i]))
							return false;
					}
					return true;
				}

				int dash = subnet.IndexOf('-');
				if (dash > 0)
				{
					byte[] low = IPAddress.Parse(subnet.Substring(0, dash).Trim()).GetAddressBytes();
					byte[] high = IPAddress.Parse(subnet.Substring(dash + 1).Trim()).GetAddressBytes();
					byte[] addr = address.GetAddressBytes();
					if (low.Length != addr.Length || high.Length != addr.Length)
						return false;
					return CompareBytes(addr, low) >= 0 && CompareBytes(addr, high) <= 0;
				}

				return IPAddress.Parse(subnet).Equals(address);
			}
			catch (FormatException e)
			{
				e.DoNothing();
				return false;
			}
		}

		static int CompareBytes(byte[] a, byte[] b)
		{
			for (int i = 0; i < a.Length; i++)
			{
				if (a[i] != b[i])
					return a[i] < b[i] ? -1 : 1;
			}
			return 0;
		}

		/// <summary>
		/// Adds the names a rule value stands for to names: an address, a range or a subnet is
		/// kept as written; a host name is looked up and each of its addresses is added, with
		/// dnsIsSource set. A name that does not resolve adds nothing.
		/// </summary>
		public static void ExpandDNSNames(int tag, string value, List<string> names, out bool dnsIsSource)
		{
			dnsIsSource = false;
			if (string.IsNullOrEmpty(value))
				return;
			string text = value.Trim();
			string first = text.Split(new char[] { '/', '-' })[0].Trim();
			if (IsIPAddress(first) || first.Length == 0)
			{
				names.Add(value);
				return;
			}
			try
			{
				foreach (IPAddress ip in Dns.GetHostAddresses(text))
				{
					names.Add(ip.ToString());
				}
				dnsIsSource = true;
			}
			catch (SocketException e)
			{
				e.DoNothing();
			}
			catch (ArgumentException e)
			{
				e.DoNothing();
			}
		}
		#endregion

		#region Files and folders
		/// <summary>
		/// The path of fileName in directory.
		/// </summary>
		public static string MakeFilePath(string fileName, string directory)
		{
			if (string.IsNullOrEmpty(directory))
				return fileName;
			return Path.Combine(directory, fileName);
		}

		/// <summary>
		/// The path of fileName in directory, creating the directory first when asked.
		/// </summary>
		public static string MakeFilePath(string fileName, string directory, bool createDirectory)
		{
			if (createDirectory)
				MakeDirectory(directory);
			return MakeFilePath(fileName, directory);
		}

		/// <summary>
		/// Creates the folder (and those above it) when it is not there.
		/// </summary>
		public static void MakeDirectory(string path)
		{
			if (!string.IsNullOrEmpty(path) && !Directory.Exists(path))
				Directory.CreateDirectory(path);
		}

		/// <summary>
		/// Removes the folder and all it holds; a missing folder is no error.
		/// </summary>
		public static void DeleteDir(string path)
		{
			if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
				Directory.Delete(path, true);
		}

		public static void WriteUTF8File(string path, string text)
		{
			File.WriteAllText(path, text ?? string.Empty, Encoding.UTF8);
		}

		public static void WriteUTF8File(string path, XmlDocument doc)
		{
			using (XmlTextWriter writer = new XmlTextWriter(path, Encoding.UTF8))
			{
				writer.Formatting = Formatting.Indented;
				doc.Save(writer);
			}
		}

		public static void WriteFile(string path, byte[] buffer)
		{
			File.WriteAllBytes(path, buffer ?? new byte[0]);
		}

		/// <summary>
		/// The whole text of the file (its encoding taken from its byte order mark).
		/// </summary>
		public static string ReadStringFromFile(string path)
		{
			return File.ReadAllText(path);
		}

		/// <summary>
		/// True when some line of the file holds the text (case ignored); false for a file that
		/// cannot be read.
		/// </summary>
		public static bool IsStringInFile(string path, string text)
		{
			try
			{
				foreach (string line in File.ReadLines(path))
				{
					if (line.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
						return true;
				}
			}
			catch (IOException e)
			{
				e.DoNothing();
			}
			catch (UnauthorizedAccessException e)
			{
				e.DoNothing();
			}
			return false;
		}

		/// <summary>
		/// True when both files exist and hold the same bytes.
		/// </summary>
		public static bool FilesContentsAreEqual(FileInfo file1, FileInfo file2)
		{
			file1.Refresh();
			file2.Refresh();
			if (!file1.Exists || !file2.Exists || file1.Length != file2.Length)
				return false;
			using (FileStream s1 = file1.OpenRead())
			using (FileStream s2 = file2.OpenRead())
			{
				byte[] b1 = new byte[65536];
				byte[] b2 = new byte[65536];
				int n1;
				while ((n1 = s1.Read(b1, 0, b1.Length)) > 0)
				{
					int n2 = 0;
					while (n2 < n1)
					{
						int n = s2.Read(b2, n2, n1 - n2);
						if (n <= 0)
							return false;
						n2 += n;
					}
					for (int i = 0; i < n1; i++)
					{
						if (b1[i] != b2[i])
							return false;
					}
				}
			}
			return true;
		}

		public static bool FilesContentsAreEqual(string file1, string file2)
		{
			return FilesContentsAreEqual(new FileInfo(file1), new FileInfo(file2));
		}

		/// <summary>
		/// Overwrites a buffer that held a secret.
		/// </summary>
		public static void ZeroBuffer(byte[] buffer)
		{
			if (buffer != null)
				Array.Clear(buffer, 0, buffer.Length);
		}

		/// <summary>
		/// Grants (or denies) the account the rights on the file or folder. Where the file system
		/// keeps no access lists (Mono), nothing is done.
		/// </summary>
		public static void AddFileSecurity(string path, string account, FileSystemRights rights, AccessControlType controlType)
		{
			try
			{
				if (Directory.Exists(path))
				{
					DirectorySecurity security = Directory.GetAccessControl(path);
					security.AddAccessRule(new FileSystemAccessRule(account, rights,
						InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, controlType));
					Directory.SetAccessControl(path, security);
				}
				else
				{
					FileSecurity security = File.GetAccessControl(path);
					security.AddAccessRule(new FileSystemAccessRule(account, rights, controlType));
					File.SetAccessControl(path, security);
				}
			}
			catch (PlatformNotSupportedException e)
			{
				e.DoNothing();
			}
			catch (NotImplementedException e)
			{
				e.DoNothing();
			}
		}
		#endregion

		#region Encoding
		public static string base64Encode(byte[] buffer)
		{
			return buffer == null ? string.Empty : Convert.ToBase64String(buffer);
		}

		/// <summary>
		/// False (and an empty buffer) for text that is not base-64.
		/// </summary>
		public static bool base64Decode(string text, out byte[] buffer)
		{
			try
			{
				buffer = Convert.FromBase64String(text ?? string.Empty);
				return true;
			}
			catch (FormatException e)
			{
				e.DoNothing();
				buffer = new byte[0];
				return false;
			}
		}
		#endregion

		#region ZENworks
		/// <summary>
		/// The install folder of the ZENworks agent (ZENWORKS_HOME), or null where it is not
		/// installed.
		/// </summary>
		public static string ZENworksInstallPath
		{
			get
			{
				string path = Environment.GetEnvironmentVariable("ZENWORKS_HOME");
				return string.IsNullOrEmpty(path) ? null : path;
			}
		}

		/// <summary>
		/// The log level the ZENworks agent is set to (1 fatal ... 4 normal), or 0 where there is
		/// none.
		/// </summary>
		public static int ZENworksLogLevel
		{
			get
			{
				try
				{
					using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Novell\ZCM"))
					{
						if (key != null)
						{
							object value = key.GetValue("LogLevel");
							int level;
							if (value != null && int.TryParse(value.ToString(), out level))
								return level;
						}
					}
				}
				catch (Exception e)
				{
					e.DoNothing();
				}
				return 0;
			}
		}
		#endregion

		#region Launching
		/// <summary>
		/// Opens the web address with the program the system has for it.
		/// </summary>
		public static void LaunchURL(string url)
		{
			using (Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }))
			{
			}
		}

		/// <summary>
		/// Runs the program and waits for it at most timeout milliseconds (0 does not wait, a
		/// negative one waits for ever): its exit code, 0 when not waited for, or -1 when it did
		/// not end in time.
		/// </summary>
		public static int Shell(bool hide, string command, string arguments, string workingDirectory, int timeout)
		{
			ProcessStartInfo info = new ProcessStartInfo(command, arguments ?? string.Empty);
			info.UseShellExecute = false;
			info.CreateNoWindow = hide;
			info.WindowStyle = hide ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal;
			if (!string.IsNullOrEmpty(workingDirectory))
				info.WorkingDirectory = workingDirectory;
			using (Process process = Process.Start(info))
			{
				if (timeout == 0)
					return 0;
				if (!process.WaitForExit(timeout < 0 ? -1 : timeout))
					return -1;
				return process.ExitCode;
			}
		}
		#endregion
	}
}
