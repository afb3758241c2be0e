/*
 * Lists the network connections recorded in the local machine registry under the Network control
 * key and a fixed class-GUID subkey. Each subkey of that class key that has a Connection child
 * becomes one RegConnectionInfo. It holds the subkey name as Id, the full Connection key path, and
 * that key's PnpInstanceID, Name and MediaSubType values. Enumerate picks one of two walks by OS
 * edition and appends the results to the caller's list; Find and Contains then search that list by
 * Id.
 */
using System;
using System.Collections.Generic;
using DALTALIX.Primitives;
using Microsoft.Win32;

namespace DALTALIX.Diagnostics
{
	/// <summary>
	/// os registry for network connetions
	/// </summary>
	class RegConnectionInfo
	{
		public RegConnectionInfo()
		{

		}
		/// <summary>
		/// Gets or sets the PNP id.
		/// </summary>
		/// <value>The PNP id.</value>
		public string PnpId { get; set; }
		/// <summary>
		/// Gets or sets the id.
		/// </summary>
		/// <value>The id.</value>
		public string Id { get; set; }
		/// <summary>
		/// Gets or sets the name.
		/// </summary>
		/// <value>The name.</value>
		public string Name { get; set; }
		/// <summary>
		/// Gets or sets the type of the media sub.
		/// </summary>
		/// <value>The type of the media sub.</value>
		public int MediaSubType { get; set; }
		/// <summary>
		/// Gets or sets the key.
		/// </summary>
		/// <value>The key.</value>
		public string Key { get; set; }

		/// <summary>
		/// Enumerates the xp.
		/// </summary>
		/// <param name="list">The list.</param>
		static private void EnumerateXP(ref List<RegConnectionInfo> list)
		{
			//Firewall interesting values in diversity are Name representing GUID (same as Id in Glass) 
			//and Name representing connected adapter
			//PnpInstanceId representing DeviceId in Glass

			using (RegistryKey RK = Registry.LocalMachine.OpenSubKey("System\\CurrentControlSet\\Control\\Network"))
			{
				// OpenSubKey returns null when the key is missing, so a machine without the
				// Network key yields no entries.
				if (RK != null)
				{
					using (RegistryKey RKName = RK.OpenSubKey("{4D36E972-E325-11CE-BFC1-08002BE10318}"))
					{
						foreach (string subName in RKName.GetSubKeyNames())
						{
							using (RegistryKey RKSub = RKName.OpenSubKey(subName))
							{
								// Subkeys without a Connection child are skipped; a using block
								// over a null reference is allowed in C# and simply disposes
								// nothing.
								using (RegistryKey RKConnection = RKSub.OpenSubKey("Connection"))
								{
									if (RKConnection != null)
									{
										// Values are read through RegHelper using the full path in
										// RKConnection.Name, which starts with the
										// HKEY_LOCAL_MACHINE root, not through the open key
										// object; string.Empty and -1 are passed as the fallback
										// values.
										string pnpid = RegHelper.GetRegistryString(RKConnection.Name, "PnpInstanceID", string.Empty);

										if (pnpid != null)
										{
											RegConnectionInfo rci = new RegConnectionInfo();

											// Key keeps that full path, while Id is the bare
											// subkey name that Find and Contains match against.
											rci.Key = RKConnection.Name;
											rci.PnpId = pnpid;
											rci.Id = subName;
											rci.Name = RegHelper.GetRegistryString(RKConnection.Name, "Name", string.Empty);
											rci.MediaSubType = RegHelper.GetRegistryInt(RKConnection.Name, "MediaSubType", -1);

											list.Add(rci);
										}
									}
								}
							}
						}
					}
				}

			}

		}

		/// <summary>
		/// Enumerates the vista.
		/// </summary>
		/// <param name="list">The list.</param>
		static private void EnumerateVista(ref List<RegConnectionInfo> list)
		{
			//Firewall interesting values in diversity are Name representing GUID (same as Id in Glass) 
			//and Name representing connected adapter
			//PnpInstanceId representing DeviceId in Glass

			using (RegistryKey RK = Registry.LocalMachine.OpenSubKey("System\\CurrentControlSet\\Control\\Network"))
			{
				if (RK != null)
				{
					using (RegistryKey RKName = RK.OpenSubKey("{4D36E972-E325-11CE-BFC1-08002BE10318}"))
					{
						foreach (string subName in RKName.GetSubKeyNames())
						{
							// The only difference from EnumerateXP is this test on the subkey
							// name; the walk and the values read are the same.
							if (subName != null)
							{
								using (RegistryKey RKSub = RKName.OpenSubKey(subName))
								{
									using (RegistryKey RKConnection = RKSub.OpenSubKey("Connection"))
									{
										if (RKConnection != null)
										{
											string pnpid = RegHelper.GetRegistryString(RKConnection.Name, "PnpInstanceID", string.Empty);

											if (pnpid != null)
											{
												RegConnectionInfo rci = new RegConnectionInfo();

												rci.Key = RKConnection.Name;
												rci.PnpId = pnpid;
												rci.Id = subName;
												rci.Name = RegHelper.GetRegistryString(RKConnection.Name, "Name", string.Empty);
												rci.MediaSubType = RegHelper.GetRegistryInt(RKConnection.Name, "MediaSubType", -1);

												list.Add(rci);
											}
										}
									}
								}
							}
						}
					}
				}

			}

		}


		/// <summary>
		/// Enumerates the specified list.
		/// </summary>
		/// <param name="list">The list.</param>
		static public void Enumerate(ref List<RegConnectionInfo> list)
		{
			// A null list is replaced with a new one, which ref hands back to the caller; an
			// existing list is appended to, not cleared, so calling twice with the same list adds
			// each connection twice.
			if (list == null)
				list = new List<RegConnectionInfo>();

			// Editions that compare at or below WinXP take EnumerateXP; all later ones take
			// EnumerateVista.
			if (OS.Edition <= WinEditions.WinXP)
			{
				EnumerateXP(ref list);
			}
			else
			{
				EnumerateVista(ref list);
			}
		}

		/// <summary>
		/// Finds the specified list.
		/// </summary>
		/// <param name="list">The list.</param>
		/// <param name="Id">The id.</param>
		/// <returns></returns>
		static public RegConnectionInfo Find(List<RegConnectionInfo> list, string Id)
		{
			foreach (RegConnectionInfo regci in list)
			{
				// The third argument, true, makes the comparison ignore case, so an Id in lower
				// case still matches an upper-case subkey name; the first match in list order is
				// returned, and a null list throws when the foreach starts.
				if (String.Compare(regci.Id, Id, true) == 0)
				{
					return regci;
				}
			}

			// Reached when nothing matches, including for an empty list.
			return null;
		}

		/// <summary>
		/// Determines whether the specified list contains id.
		/// </summary>
		/// <param name="list">The list.</param>
		/// <param name="Id">The id.</param>
		/// <returns>
		///   <c>true</c> if the specified list contains id; otherwise, <c>false</c>.
		/// </returns>
		static public bool Contains(List<RegConnectionInfo> list, string Id)
		{
			// Same case-insensitive match as Find, reporting only whether an entry exists.
			foreach (RegConnectionInfo regci in list)
			{
				if (String.Compare(regci.Id, Id, true) == 0)
				{
					return true;
				}
			}

			return false;
		}
	}
}
