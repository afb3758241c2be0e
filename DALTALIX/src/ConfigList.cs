/*
 * Holds configuration items keyed by owner and tag. Each item can carry three layers of values: a
 * base default recorded the first time a getter asks for it, a policy value read from XML or set
 * through the setters, and a registry override. The getters resolve a value in this order:
 * registry, then policy, then base, then the caller's default. Read must run first: it takes the
 * encrypted store, loads ConfigStore.xml into List, then overlays registry values from the crList
 * routines. Setters and Update raise the Store and Changed flags, and Write then saves the policy
 * values and posts a ConfigChange event, all under the SyncRoot lock.
 */
#region Using directives

using System;
using System.Collections.Generic;

using System.Diagnostics;
using System.Xml;

using DALTALIX.Collections;
using DALTALIX.Collections.Generic;
using DALTALIX.Event;
using DALTALIX.Log;
using DALTALIX.Store;

using Microsoft.Win32;

#endregion

namespace DALTALIX
{
	/// <summary>
	/// ConfigList class - optimized for retreival
	/// </summary>
	internal class ConfigList
	{

		/// <summary>
		/// ConfigOps
		/// </summary>
		public TagList[] ConfigOperationTags = new TagList[]
		{		
			new TagList((int)ConfigOperation.none, "none"),
			new TagList((int)ConfigOperation.delete, "delete"),
			new TagList((int)ConfigOperation.merge, "merge"),
			new TagList((int)ConfigOperation.loser, "loser"),
			new TagList((int)ConfigOperation.winner, "winner"),
			
		};
		/// <summary>
		/// Store used by LoadFile and Write, assigned only in Read. Write touches it only when
		/// Store and CanStore are both true.
		/// </summary>
		private EncStore m_store;
		/// <summary>
		/// constructor
		/// </summary>
		public ConfigList()
		{
			// Every flag starts false. This class never sets CanStore to true itself, so Write
			// leaves the store alone until the property is set from outside.
			SyncRoot = new object();
			Loaded = false;
			Store = false;
			Changed = false;
			CanStore = false;
			List = NewList();
		}

		/// <summary>
		/// Keys compare ignoring case under the invariant culture. GenKey also lower-cases owner
		/// and tag, so "Log;Level" and "log;level" name the same entry.
		/// </summary>
		public NoThrowDictionary<string, ConfigItem> NewList()
		{
			return new NoThrowDictionary<string, ConfigItem>(StringComparer.InvariantCultureIgnoreCase);
		}

		/// <summary>
		/// SyncRoot
		/// </summary>
		public Object SyncRoot
		{
			get { return m_syncRoot; }
			private set { m_syncRoot = value; }
		}
		/// <summary>
		/// The one lock guarding List and the flags. Public methods nest calls, as in ClearItem to
		/// RemoveRegItem to Write, and this works because C# lock is reentrant on the same thread.
		/// </summary>
		private Object m_syncRoot;

		/// <summary>
		/// set if we loaded the file correctly.
		/// </summary>
		public bool Loaded
		{
			get { return m_loaded; }
			set { m_loaded = value; }
		}
		/// <summary>
		/// Set by LoadFile after a successful read, and by Read when the store file does not exist
		/// yet.
		/// </summary>
		private bool m_loaded;

		/// <summary>
		/// managed by store and write - internal flag controling file write
		/// </summary>
		public bool Store { get; set; }

		/// <summary>
		/// set if the data has changed.
		/// </summary>
		public bool Changed
		{
			get { return m_changed; }
			set { m_changed = value; }
		}
		/// <summary>
		/// Write posts a ConfigChange event only while this is true, and resets it on every call.
		/// </summary>
		private bool m_changed;

		/// <summary>
		/// can we store?
		/// </summary>
		public bool CanStore
		{
			get { return m_canStore; }
			set { m_canStore = value; }
		}
		/// <summary>
		/// Together with Store, gates every file write or delete in Write.
		/// </summary>
		private bool m_canStore;

		/// <summary>
		/// Producer
		/// </summary>
		public IEventProducer Producer
		{
			get { return m_producer; }
			set { m_producer = value; }
		}
		/// <summary>
		/// Fallback event source in Write, used when the producer passed to the calling method is
		/// null.
		/// </summary>
		private IEventProducer m_producer;

		/// <summary>
		/// configs
		/// </summary>
		public NoThrowDictionary<string, ConfigItem> List
		{
			get { return m_list; }
			set { m_list = value; }
		}
		/// <summary>
		/// The getters treat a null from this indexer as "no item for that key" rather than
		/// expecting an exception.
		/// </summary>
		private NoThrowDictionary<string, ConfigItem> m_list;

		/// <summary>
		/// Builds the lookup key from the lower-cased owner, a semicolon and the lower-cased tag,
		/// e.g. owner "Log" and tag "Level" give "log;level". A null owner or tag throws here.
		/// </summary>
		private string GenKey(string owner, string tag)
		{
			return owner.ToLower() + ";" + tag.ToLower();
		}
		/// <summary>
		/// Config Bool
		/// </summary>
		/// <param name="owner"></param>
		/// <param name="tag"></param>
		/// <param name="defaultValue"></param>
		/// <returns></returns>
		public bool ConfigBool(string owner, string tag, bool defaultValue)
		{			
			// Reading has side effects: an unknown key gets an empty item added to List, so the
			// item later appears in AddXml output.
			bool retVal = false;

			lock (SyncRoot)
			{
				string key = GenKey(owner, tag);
				ConfigItem item = List[key];
				if (item == null)
				{ 
					item = new ConfigItem(owner, tag);
					List.Add(key, item);
				}
				// The first caller's default becomes the base layer, stored as "1" or "0". Later
				// calls with a different default don't replace it, because BaseItemSet is then
				// true.
				if(item.BaseItemSet == false)
				{
					List<string> defaultVal = new List<string>();
					defaultVal.Add(defaultValue == true ? "1" : "0");
					item.BaseItemList = defaultVal;
				}

				// The registry override beats the policy value, which beats the base. For example,
				// with no registry value and a policy value set, the policy value is returned
				// whatever default the caller passes.
				if (item.RegItemSet)
					retVal = item.RegBoolValue;
				else if (item.ItemSet)
					retVal = item.BoolValue;
				else if(item.BaseItemSet)
					retVal = item.BaseBoolValue;
				else
					retVal = defaultValue;
			}

			return retVal;
		}

		/// <summary>
		/// ConfigValue
		/// </summary>
		/// <param name="owner"></param>
		/// <param name="tag"></param>
		/// <param name="defaultValue"></param>
		/// <returns></returns>
		public long ConfigValue(string owner, string tag, long defaultValue)
		{
			// Same lookup and layering as ConfigBool. The default is stored as its decimal text,
			// e.g. 30 becomes "30".
			long retVal = 0;
			lock (SyncRoot)
			{
				string key = GenKey(owner, tag);
				ConfigItem item = List[key];
				if (item == null)
				{ 
					item = new ConfigItem(owner, tag);
					List.Add(key, item);
				}
				if(item.BaseItemSet == false)
				{
					List<string> defaultVal = new List<string>();
					// Only the first default for a key sticks, so two callers asking for the same
					// owner and tag with different defaults both get the first one once it is
					// recorded.
					defaultVal.Add(defaultValue.ToString());
					item.BaseItemList = defaultVal;
				}

				if (item.RegItemSet)
					retVal = item.RegValue;
				else if (item.ItemSet)
					retVal = item.Value;
				else if(item.BaseItemSet)
					retVal = item.BaseValue;
				else
					retVal = defaultValue;
			}

			return retVal;
		}

		/// <summary>
		/// Config Item
		/// </summary>
		/// <param name="owner"></param>
		/// <param name="tag"></param>
		/// <param name="defaultValue"></param>
		/// <returns></returns>
		public string Item(string owner, string tag, string defaultValue)
		{			
			// Same layering for a single string. A null default is stored as a one-element list
			// holding null.
			string retVal = string.Empty;

			lock (SyncRoot)
			{
				string key = GenKey(owner, tag);
				ConfigItem item = List[key];
				if (item == null)
				{ 
					item = new ConfigItem(owner, tag);
					List.Add(key, item);
				}
				if(item.BaseItemSet == false)
				{
					List<string> defaultVal = new List<string>();
					defaultVal.Add(defaultValue);
					item.BaseItemList = defaultVal;
				}

				if (item.RegItemSet)		
					retVal = item.RegItem;
				else if (item.ItemSet)
					retVal = item.Item;
				else if(item.BaseItemSet)
					retVal = item.BaseItem;
				else
					retVal = defaultValue;
			}

			return retVal;
		}

		/// <summary>
		/// Config Item Array
		/// </summary>
		/// <param name="owner"></param>
		/// <param name="tag"></param>
		/// <param name="defaultValue"></param>
		/// <returns></returns>
		public string[] ItemArray(string owner, string tag, string[] defaultValue)
		{			
			// A null default gives an empty base list. Every result except a returned caller
			// default is a fresh array from ToArray, so callers can change it without altering the
			// item.
			string[] retVal = null;

			lock (SyncRoot)
			{
				string key = GenKey(owner, tag);
				ConfigItem item = List[key];
				if (item == null)
				{ 
					item = new ConfigItem(owner, tag);
					List.Add(key, item);
				}

				if(item.BaseItemSet == false)
				{
					List<string> defaultVal = new List<string>();
					if(defaultValue != null)
					{
						foreach(string s in defaultValue)
						{
							defaultVal.Add(s);
						}
					}
					item.BaseItemList = defaultVal;
				}

				if (item.RegItemSet)		
					retVal = item.RegItemList.ToArray();
				else if (item.ItemSet)
					retVal = item.ItemList.ToArray();
				else if(item.BaseItemSet)
					retVal = item.BaseItemList.ToArray();
				else
					retVal = defaultValue;
			}

			return retVal;
		}

		/// <summary>
		/// Clear Item
		/// </summary>
		/// <param name="owner"></param>
		/// <param name="tag"></param>
		/// <param name="clearReg">true if remove registry setting as well</param>
		/// <returns></returns>
		public int ClearItem(IEventProducer producer, string owner, string tag, bool clearReg)
		{			
			lock (SyncRoot)
			{
				string key = GenKey(owner, tag);
				// Store and Changed are raised only if an item existed, so clearing an unknown key
				// writes nothing unless clearReg leads to a registry change. The whole item goes,
				// all three layers, and the return value is Write's error code.
				if (List[key] != null)
				{
					Store = true;
					Changed = true;
				}
				List.Remove(key);
				
				if(clearReg)
					RemoveRegItem(producer, owner, tag);

				return Write(producer);
			}
		}
		/// <summary>
		/// clear all the registry information for everything owned by owner
		/// </summary>
		/// <param name="owner"></param>
		public void ClearRegOwner(IEventProducer producer, string owner )
		{
			// Works by deleting the owner's whole subkey under its base key, then dropping the
			// registry layer from every cached item of that owner, matched ignoring case.
			lock (SyncRoot)
			{
				foreach(ConfigRoutines cr in crList)
				{
						// handle registry
					if (String.Compare(owner, cr.Owner, true) == 0 &&  cr.RegistryRoot != null)
					{
						try
						{
							// Only the first routine whose owner matches is tried. The loop stops
							// after it whether deletion succeeds or throws, and errors are
							// swallowed.
							using (RegistryKey root = cr.RegistryRoot.OpenSubKey(cr.RegistryBase, true))
							{
								if (root != null)
									root.DeleteSubKeyTree(cr.RegistrySubKey);
							}							
							break;
						}
						catch(Exception e)
						{
							e.ToString();
							// tried, but some error - continue on.
							break;
						}
					}	
				}

				// With the registry layer dropped, lookups fall back to the policy value or the
				// base. Write's error code is discarded here.
				List<ConfigItem> items = FindConfigByOwner(owner);
				foreach (ConfigItem ci in items)
				{
					ci.RegItemSet = false;
					Changed = true;
				}
				Write(producer);
			}
		}
		/// <summary>
		/// remove registry item
		/// </summary>
		/// <param name="owner"></param>
		/// <param name="tag"></param>
		/// <returns></returns>
		public int RemoveRegItem(IEventProducer producer, string owner, string tag)
		{			
			lock (SyncRoot)
			{
				string key = GenKey(owner, tag);
				ConfigItem item = List[key];
				// Only the registry layer is dropped; policy and base values stay on the item.
				if (item != null)
				{
					item.RegItemSet = false;
					Changed = true;
				}
	
				// Owner matching here uses String.Compare without ignoring case, so the owner must
				// be spelled exactly as in crList. GenKey, by contrast, ignores case.
				foreach(ConfigRoutines cr in crList)
				{
					if (cr.RegistryRoot != null && (String.Compare(owner, cr.Owner) == 0))
						RegHelper.RemoveRegistryValue(cr.RegistryRoot, cr.RegistryKey, tag); 
				}
				return Write(producer);
			}
		}
		/// <summary>
		/// SetRegStr
		/// </summary>
		/// <param name="owner"></param>
		/// <param name="tag"></param>
		/// <param name="val"></param>
		/// <returns></returns>
		public int SetRegItem(IEventProducer producer, string owner, string tag, object val)
		{			
			// Overload for a string, string[] or List<string> value. It writes under the first
			// routine whose owner matches exactly, then leaves the loop.
			lock (SyncRoot)
			{
				foreach(ConfigRoutines cr in crList)
				{
					// handle registry
					if (cr.RegistryRoot != null && String.Compare(owner, cr.Owner) == 0)
					{
						// The old value is removed first, so changing kind, e.g. from string to
						// multi-string, leaves no value of the previous kind behind.
						RegHelper.RemoveRegistryValue(cr.RegistryRoot, cr.RegistryKey, tag); 
				
						// The as-casts select exactly one branch. A value of any other type writes
						// nothing to the registry, though Changed is still raised.
						string sVal = val as string;
						string[] sValA = val as string[];
						List<string> sValL = val as List<string>;
						if(sVal != null)
							RegHelper.SetRegistryString(RegHelper.GetRegKeyPath(cr.RegistryRoot, cr.RegistryKey), tag, sVal);
						else if (sValA != null)
							RegHelper.SetRegistryMultiString(RegHelper.GetRegKeyPath(cr.RegistryRoot, cr.RegistryKey), tag, sValA);
						else if (sValL != null)
							RegHelper.SetRegistryMultiString(RegHelper.GetRegKeyPath(cr.RegistryRoot, cr.RegistryKey), tag, sValL.ToArray());
				
						string key = GenKey(owner, tag);
						ConfigItem item = List[key];
						if (item == null)
						{
							item = new ConfigItem(owner, tag);
							List.Add(key, item);
						}
						if(sVal != null)
							item.RegItem = sVal;
						else if (sValA != null)
						{
							List<string> sValAl = new List<string>();
							foreach(string s in sValA)
								sValAl.Add(s);
							item.RegItemList = sValAl;
						}
						else if (sValL != null)
							item.RegItemList = new List<string>(sValL);
						Changed = true;
						break;
					}
				}
				return Write(producer);
			}
		}
		/// <summary>
		/// SetRegInt
		/// </summary>
		/// <param name="owner"></param>
		/// <param name="tag"></param>
		/// <param name="val"></param>
		/// <returns></returns>
		public int SetRegItem(IEventProducer producer, string owner, string tag, int val)
		{			
			// Integer overload. It removes any earlier value, writes a registry integer and stores
			// the number in the item's RegValue.
			lock (SyncRoot)
			{		
				foreach(ConfigRoutines cr in crList)
				{
					// handle registry
					if (cr.RegistryRoot != null) 
					{
						if(String.Compare(owner, cr.Owner) != 0)
							continue;
						{
							RegHelper.RemoveRegistryValue(cr.RegistryRoot, cr.RegistryKey, tag);
							RegHelper.SetRegistryInt(RegHelper.GetRegKeyPath(cr.RegistryRoot, cr.RegistryKey), tag, val); 
							Changed = true;
						}

						string key = GenKey(owner, tag);
						ConfigItem item = List[key];
						if (item == null)
						{
							item = new ConfigItem(owner, tag);
							List.Add(key, item);
						}
						item.RegValue = val;
						Changed = true;
						break;
					}
				}
				return Write(producer);
			}
		}
		/// <summary>
		/// SetRegBool
		/// </summary>
		/// <param name="owner"></param>
		/// <param name="tag"></param>
		/// <param name="val"></param>
		/// <returns></returns>
		public int SetRegItem(IEventProducer producer, string owner, string tag, bool val)
		{			
			// Boolean overload: writes through SetRegistryBool, caches the value in RegBoolValue
			// and stops at the first owner match.
			lock (SyncRoot)
			{
				foreach(ConfigRoutines cr in crList)
				{
					// handle registry
					if (cr.RegistryRoot != null && String.Compare(owner, cr.Owner) == 0)
					{
						RegHelper.RemoveRegistryValue(cr.RegistryRoot, cr.RegistryKey, tag); 
						RegHelper.SetRegistryBool(RegHelper.GetRegKeyPath(cr.RegistryRoot, cr.RegistryKey), tag, val);
				
						string key = GenKey(owner, tag);
						ConfigItem item = List[key];
						if (item == null)
						{
							item = new ConfigItem(owner, tag);
							List.Add(key, item);
						}
						item.RegBoolValue = val;
						Changed = true;

						break;
					}
				}
				return Write(producer);
			}
		}
		/// <summary>
		/// SetRegLong
		/// </summary>
		/// <param name="owner"></param>
		/// <param name="tag"></param>
		/// <param name="val"></param>
		/// <returns></returns>
		public int SetRegItem(IEventProducer producer, string owner, string tag, long val)
		{			
			// Long overload: writes through SetRegistryLong. The cache keeps the number in
			// RegValue, the same field the int overload uses.
			lock (SyncRoot)
			{
				foreach(ConfigRoutines cr in crList)
				{
					// handle registry
					if (cr.RegistryRoot != null && String.Compare(owner, cr.Owner) == 0)
					{
						RegHelper.RemoveRegistryValue(cr.RegistryRoot, cr.RegistryKey, tag); 
						RegHelper.SetRegistryLong(RegHelper.GetRegKeyPath(cr.RegistryRoot, cr.RegistryKey), tag, val);
				
						string key = GenKey(owner, tag);
						ConfigItem item = List[key];
						if (item == null)
						{
							item = new ConfigItem(owner, tag);
							List.Add(key, item);
						}
						item.RegValue = val;
						Changed = true;

						break;
					}
				}
				return Write(producer);
			}
		}

		/// <summary>
		/// Sets the policy value in the given list, which may be a temporary one. Store and Changed
		/// are raised only when the item is new or the value differs, e.g. setting 5 over 5 leaves
		/// both flags alone, so Write then skips the store.
		/// </summary>
		private void SetValueInternal(NoThrowDictionary<string, ConfigItem> configList, string owner, string tag, long val)
		{
			string key = GenKey(owner, tag);
			ConfigItem item = configList[key];

			if (item == null)
			{				
				ConfigItem ci = new ConfigItem(owner, tag);
				ci.Value = val;
				configList.Add(key, ci);
				// Called from ReadXml with a temporary list, this still raises this object's
				// flags. Read clears them again before it returns.
				Store = true;
				Changed = true;
			}
			else if (item.Value != val)
			{
				item.Value = val;
				Store = true;
				Changed = true;
			}
		}
		/// <summary>
		/// set a value in the list 
		/// </summary>
		/// <param name="owner"></param>
		/// <param name="tag"></param>
		/// <param name="ver"></param>
		/// <returns></returns>
		public int SetValue(IEventProducer producer, string owner, string tag, long ver)
		{
			// The initial 1 is always replaced by Write's result inside the lock.
			int err = 1;// found was false
			lock (SyncRoot)
			{
				SetValueInternal(List, owner, tag, ver);				
				err = Write(producer);
			}
			return err;
		}
		private void SetValueInternal(NoThrowDictionary<string, ConfigItem> configList, string owner, string tag, string item)
		{
			string key = GenKey(owner, tag);
			ConfigItem theItem = configList[key];

			// String overload. The != comparison below is ordinal and case-sensitive, so setting
			// "On" over "on" counts as a change and triggers a store write.
			if (theItem == null)
			{				
				ConfigItem ci = new ConfigItem(owner, tag);
				ci.Item = item;
				configList.Add(key, ci);
				Store = true;
				Changed = true;
			}
			else if (theItem.Item != item)
			{
				theItem.Item = item;
				Store = true;
				Changed = true;
			}
		}
		/// <summary>
		/// set a value in the list 
		/// </summary>
		/// <param name="owner"></param>
		/// <param name="tag"></param>
		/// <param name="item"></param>
		/// <returns></returns>
		public int SetItem(IEventProducer producer, string owner, string tag, string item)
		{
			int err = 1;// found was false
			lock (SyncRoot)
			{
				SetValueInternal(List, owner, tag, item);				
				err = Write(producer);
			}
			return err;
		}

		/// <summary>
		/// Returns the first routine whose owner matches ignoring case, or null.
		/// </summary>
		private ConfigRoutines FindOwner(string owner)
		{
			foreach (ConfigRoutines cr in crList)
			{
				if (String.Compare(cr.Owner, owner, true) == 0)
					return cr;
			}
			return null;
		}

		/// <summary>
		/// Linear scan of every cached item, matching owners ignoring case. The result is a new
		/// list, separate from List's value collection.
		/// </summary>
		private List<ConfigItem> FindConfigByOwner(string owner)
		{
			List<ConfigItem> items = new List<ConfigItem>();
			foreach (ConfigItem ci in List.Values)
			{
				if (String.Compare(ci.Owner, owner, true) == 0)
					items.Add(ci);
			}
			return items;
		}

		/// <summary>
		/// Rewrites one registry value from a list. More than one entry becomes a multi-string. A
		/// single entry becomes a number if it parses: "42" goes to the int overload, "5000000000"
		/// exceeds int range and goes to the long overload, and "abc" makes Convert throw and falls
		/// back to the string-list overload. An empty list only removes the value.
		/// </summary>
		private void UpdateRegList(IEventProducer producer, string owner, string tag, List<string> items)
		{
			RemoveRegItem(producer, owner, tag);
			if (items.Count > 1)
			{
				SetRegItem(producer, owner, tag, (object)items);
			}
			else if (items.Count == 1)
			{
				bool numberSet = false;
				try
				{
					long val = Convert.ToInt64(items[0]);
					if (val <= int.MaxValue && val >= int.MinValue)
						SetRegItem(producer, owner, tag, (int)val);
					else
						SetRegItem(producer, owner, tag, val);
					numberSet = true;
				}
				catch
				{
				}
				if (!numberSet)
					SetRegItem(producer, owner, tag, (object)items);
			}
		}

		/// <summary>
		/// apply a configuration xml to the current settings
		/// </summary>
		/// <param name="producer"></param>
		/// <param name="xml"></param>
		public void Update(IEventProducer producer, string xml)
		{
			// Applies a policy XML in two passes: first the owner-level operations from
			// ownerOpList, then each parsed item against the cached List.
			lock (SyncRoot)
			{
				try
				{
					NoThrowDictionary<string, ConfigItem> newList;
					List<Translation> ownerOpList;
					List<string> itemLosers = new List<string>();
					List<string> regLosers = new List<string>();
					ReadXml(xml, out newList, out ownerOpList);

					// Tag1 holds the owner's policy-value operation and Tag2 its registry
					// operation, as ReadOwnerList builds them. delete and winner wipe that owner's
					// existing layer before the new items arrive. loser records the owner only if
					// it already holds a value of that layer, and the second pass then skips the
					// owner for that layer.
					foreach (Translation ownerOp in ownerOpList)
					{
						switch ((ConfigOperation)ownerOp.Tag1)
						{
							case ConfigOperation.delete:
							case ConfigOperation.winner:
								foreach (ConfigItem ci in FindConfigByOwner(ownerOp.Description))
									ci.ItemSet = false;
								break;

							case ConfigOperation.loser:
								foreach (ConfigItem ci in FindConfigByOwner(ownerOp.Description))
								{
									if (ci.ItemSet)
									{
										itemLosers.Add(ownerOp.Description);
										break;
									}
								}
								break;
						}

						// For the registry layer, delete and winner remove the owner's whole
						// subkey through ClearRegOwner, which also writes the store.
						switch ((ConfigOperation)ownerOp.Tag2)
						{
							case ConfigOperation.delete:
							case ConfigOperation.winner:
								ClearRegOwner(producer, ownerOp.Description);
								break;

							case ConfigOperation.loser:
								foreach (ConfigItem ci in FindConfigByOwner(ownerOp.Description))
								{
									if (ci.RegItemSet)
									{
										regLosers.Add(ownerOp.Description);
										break;
									}
								}
								break;
						}
					}

					foreach (ConfigItem newItem in newList.Values)
					{
						string key = GenKey(newItem.Owner, newItem.Tag);
						ConfigItem item = List[key];

						if (!itemLosers.Contains(newItem.Owner))
						{
							ConfigOperation op = newItem.Op;
							// merge or loser on an item not yet cached turns into winner, so the
							// new value is added. For an existing item, loser matches no case
							// below and the old value stays.
							if ((op == ConfigOperation.loser || op == ConfigOperation.merge) && item == null)
								op = ConfigOperation.winner;

							switch (op)
							{
								case ConfigOperation.delete:
									if (item != null)
										item.ItemSet = false;
									break;

								// Appends only the values not already present, keeping order, e.g.
								// existing [a,b] merged with [b,c] gives [a,b,c].
								case ConfigOperation.merge:
									if (newItem.ItemSet)
									{
										foreach (string s in newItem.ItemList)
										{
											if (!item.ItemList.Contains(s))
												item.ItemList.Add(s);
										}
									}
									break;

								case ConfigOperation.winner:
									if (item == null)
									{
										item = new ConfigItem(newItem.Owner, newItem.Tag);
										List.Add(key, item);
									}
									// winner replaces the policy list with the parsed list object
									// itself.
									item.ItemList = newItem.ItemList;
									break;
							}
						}

						if (!regLosers.Contains(newItem.Owner))
						{
							ConfigOperation regOp = newItem.RegOp;
							if ((regOp == ConfigOperation.loser || regOp == ConfigOperation.merge) && item == null)
								regOp = ConfigOperation.winner;

							switch (regOp)
							{
								case ConfigOperation.delete:
									RemoveRegItem(producer, newItem.Owner, newItem.Tag);
									if (item != null)
										item.RegItemSet = false;
									break;

								case ConfigOperation.merge:
									List<string> merged = new List<string>();
									// The merged registry list starts from the current registry
									// layer and adds new policy entries not yet present.
									// UpdateRegList then rewrites both the registry value and the
									// cached layer.
									merged.AddRange(item.RegItemList);
									foreach (string s in newItem.ItemList)
									{
										if (!merged.Contains(s))
											merged.Add(s);
									}
									UpdateRegList(producer, newItem.Owner, newItem.Tag, merged);
									break;

								case ConfigOperation.winner:
									UpdateRegList(producer, newItem.Owner, newItem.Tag, newItem.ItemList);
									break;
							}
						}
					}
					Store = true;
					Changed = true;
					Write(producer);
				}
				catch (Exception e)
				{
					// Any failure ends the update at that point. Changes already applied,
					// including registry writes, stay in place.
					Service.Log.Write(LogSeverity.Exception, LogCat.Store, e, "Failed reading xml for Config in Update");
				}
			}
		}

		/// <summary>
		/// One owner's registry location: a root hive, a base path and a subkey, a predicate
		/// deciding whether the values are read, and a level that LoadRegistrySettings compares
		/// with the level passed to Read.
		/// </summary>
		private class  ConfigRoutines
		{
			public ConfigRoutines(string owner, IncludeRegistryDelegate ir, RegistryKey root, string regBase, string subKey, int regLevel)
			{
				Owner = owner;
				IncludeRegistry = ir;
				RegistryRoot = root;
				RegistryBase = regBase;
				RegistrySubKey = subKey;
				// The combined path is computed once here. Changing RegistryBase or RegistrySubKey
				// later does not update RegistryKey.
				RegistryKey = RegHelper.GetRegKeyPath(RegistryBase, RegistrySubKey);
				RegLevel = regLevel;
			}
			public string Owner
			{ 
				get { return m_owner; }
				set { m_owner = value; }
			}
			private string m_owner;

			public IncludeRegistryDelegate IncludeRegistry
			{ 
				get { return m_include; }
				set { m_include = value; }
			}
			private IncludeRegistryDelegate m_include;

			public RegistryKey RegistryRoot
			{ 
				get { return m_registryRoot; }
				set { m_registryRoot = value; }
			}
			private RegistryKey m_registryRoot;

			public string RegistryBase
			{ 
				get { return m_registryBase; }
				set { m_registryBase = value; }
			}
			private string m_registryBase;

			public string RegistrySubKey
			{ 
				get { return m_registrySubKey; }
				set { m_registrySubKey = value; }
			}
			private string m_registrySubKey;

			public string RegistryKey
			{ 
				get { return m_registryKey; }
				private set { m_registryKey = value; }
			}
			private string m_registryKey;

			public int RegLevel
			{ 
				get { return m_regLevel; }
				set { m_regLevel = value; }
			}
			private int m_regLevel;
		}
		/// <summary>
		/// Static fields initialise in textual order, and DebugRegPath is declared before crList,
		/// so the Feature and FDE entries receive a built path rather than null. The ZESM entry has
		/// no root, so its items never come from or go to the registry.
		/// </summary>
		private delegate bool IncludeRegistryDelegate();

		/// <summary>
		/// reg path for debugging
		/// </summary>
		private static string DebugRegPath = RegHelper.GetRegKeyPath("SOFTWARE\\Novell-DALTALIX", "Debug");

		/// <summary>
		/// Routine list
		/// </summary>
		static List<ConfigRoutines> crList = new List<ConfigRoutines>()
		{
			new ConfigRoutines("Feature",		new IncludeRegistryDelegate(DebugIncludeRegistry), Registry.LocalMachine, DebugRegPath, "Features", 0),
			new ConfigRoutines("FDE",			new IncludeRegistryDelegate(DebugIncludeRegistry), Registry.LocalMachine, DebugRegPath, "FDE", 0),
			new ConfigRoutines("Debug",			new IncludeRegistryDelegate(DebugIncludeRegistry), Registry.LocalMachine, "SOFTWARE\\Novell-DALTALIX", "Debug", 2  ),
			
			new ConfigRoutines("Support",		new IncludeRegistryDelegate(AlwaysIncludeRegistry), Registry.LocalMachine, "SOFTWARE\\Novell-DALTALIX", "Support", 2  ),
			new ConfigRoutines("Log",			new IncludeRegistryDelegate(AlwaysIncludeRegistry), Registry.LocalMachine, "SOFTWARE\\Novell-DALTALIX", "Log", 2  ),
			new ConfigRoutines("Diagnostics",	new IncludeRegistryDelegate(AlwaysIncludeRegistry), Registry.LocalMachine, "SOFTWARE\\Novell-DALTALIX", "Diag", 1  ),
			new ConfigRoutines("Test",			new IncludeRegistryDelegate(AlwaysIncludeRegistry), Registry.LocalMachine, "SOFTWARE\\Novell-DALTALIX", "Test", 1  ),
			new ConfigRoutines("Reports",		new IncludeRegistryDelegate(AlwaysIncludeRegistry), Registry.LocalMachine, "SOFTWARE\\Novell-DALTALIX", "Reports", 1  ),
			new ConfigRoutines("Parameters",	new IncludeRegistryDelegate(AlwaysIncludeRegistry), Registry.LocalMachine, "SOFTWARE\\Novell-DALTALIX", "Parameters", 2  ),
			new ConfigRoutines("ZESM",			new IncludeRegistryDelegate(NeverIncludeRegistry), null, string.Empty, string.Empty, 2  ),
			new ConfigRoutines("Service",		new IncludeRegistryDelegate(AlwaysIncludeRegistry), Registry.LocalMachine, "SOFTWARE", "Novell-DALTALIX", 2  ),
			new ConfigRoutines("ZID",			new IncludeRegistryDelegate(AlwaysIncludeRegistry), Registry.LocalMachine, "SOFTWARE\\Novell-DALTALIX", "ZID", 2  ),
		};



		/// <summary>
		/// Predicate for routines whose registry values are read on every build.
		/// </summary>
		private static bool AlwaysIncludeRegistry()
		{
			return true;
		}

		/// <summary>
		/// Predicate shared by the Feature, FDE and Debug routines. Its result comes from the Build
		/// class, so whether those owners load registry values depends on the build.
		/// </summary>
		static bool DebugIncludeRegistry()
		{

			return !Build.IsObfuscated(); // include if not obfuscated
		}

		/// <summary>
		/// Predicate for the ZESM routine. Along with its null root, it keeps that owner's items
		/// out of the registry loads.
		/// </summary>
		static bool NeverIncludeRegistry()
		{
			return false;
		}


		/// <summary>
		/// refresh a specific item from the registry
		/// </summary>
		/// <param name="owner"></param>
		/// <param name="tag"></param>
		public void RegistryRefresh(IEventProducer producer, string owner, string tag)
		{
			lock (SyncRoot)
			{
				foreach (ConfigRoutines cr in crList)
				{
					// Every routine whose owner matches, ignoring case, and whose predicate allows
					// it is re-read. The loop does not stop at the first match.
					if(String.Compare(owner,cr.Owner, true) == 0 && cr.IncludeRegistry())
					{
						List<string> itemList = new List<string>();
						try
						{
							using (RegistryKey key = cr.RegistryRoot.OpenSubKey(cr.RegistryKey))
							{
								if (key != null)
								{
									string[] valueNames = key.GetValueNames();
									foreach (string aValueName in valueNames)
									{
										// Value names are matched ignoring case, then the value is
										// fetched by the tag as passed in. Windows registry value
										// names are case-insensitive, so both name the same value.
										if (String.Compare(aValueName, tag, true) == 0)
										{
											RegistryValueKind valueType = key.GetValueKind(tag);
											switch (valueType)
											{
												// Binary and unknown kinds add nothing. DWord and
												// QWord values become decimal text, e.g. DWord 0x10
												// becomes "16". Environment variables in expandable
												// strings are kept unexpanded.
												case RegistryValueKind.Binary:											
												case RegistryValueKind.None:
												case RegistryValueKind.Unknown:
													break;

												case RegistryValueKind.String:
													string s = (string)key.GetValue(tag, string.Empty, RegistryValueOptions.DoNotExpandEnvironmentNames);													
													if (!string.IsNullOrEmpty(s))
														itemList.Add(s);
													break;

												case RegistryValueKind.ExpandString:
													string e = (string)key.GetValue(tag, string.Empty, RegistryValueOptions.DoNotExpandEnvironmentNames);													
													if (!string.IsNullOrEmpty(e))
														itemList.Add(e);
													break;

												case RegistryValueKind.DWord:
													object o = key.GetValue(tag, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
													if (o != null)
													{
														int i = (int)o;
														itemList.Add(i.ToString());
													}
													break;

												case RegistryValueKind.QWord:
													object q = key.GetValue(tag, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
													if (q != null)
													{
														long l = (long)q;
														itemList.Add(l.ToString());
													}
													break;

												case RegistryValueKind.MultiString:
													string[] m = (string[])key.GetValue(tag, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
													if (null != m)
													{
														foreach (string x in m)
															itemList.Add(x);
													}
													break;
											}
										}
									}
								}
							}				
						}
						catch(Exception)
						{
						}
						// Any error while reading is swallowed. Whatever was gathered, possibly an
						// empty list, replaces the registry layer.
						string gKey = GenKey(cr.Owner, tag);
						ConfigItem it = List[gKey];
						// An existing item is updated and written to the store. A new item is only
						// added to the cache, with no Write.
						if (it != null)
						{
							it.RegItemList = itemList;
							Write(producer);
						}
						else
						{
							it = new ConfigItem(cr.Owner, tag);
							it.RegItemList = itemList;

							List[gKey] = it;
						}
					}
				}
			}
		}
		/// <summary>
		/// load registry configuration settings
		/// </summary>
		private void LoadRegistrySettings(int regLevel)
		{
			// Reads every routine that has a root, a predicate returning true, and a RegLevel of
			// at least regLevel. Level 0 loads all of them, 1 skips none of the level-1 and
			// level-2 entries, and 2 loads only those marked 2 such as Log or Parameters.
			foreach (ConfigRoutines cr in crList)
			{
				if (cr.RegistryRoot != null && cr.IncludeRegistry() == true && cr.RegLevel >= regLevel)
				{
					// Read calls this after its own try block, so errors opening or reading a key
					// propagate to Read's caller.
					using (RegistryKey key = cr.RegistryRoot.OpenSubKey(cr.RegistryKey))
					{
						if (key != null)
						{
							string[] valueNames = key.GetValueNames();
							foreach (string aValueName in valueNames)
							{
								List<string> itemList = new List<string>();

								RegistryValueKind valueType = key.GetValueKind(aValueName);
								switch (valueType)
								{
									case RegistryValueKind.String:
										string s = (string)key.GetValue(aValueName, string.Empty, RegistryValueOptions.DoNotExpandEnvironmentNames);
										if (!string.IsNullOrEmpty(s))
											itemList.Add(s);
										break;

									case RegistryValueKind.ExpandString:
										string e = (string)key.GetValue(aValueName, string.Empty, RegistryValueOptions.DoNotExpandEnvironmentNames);
										if (!string.IsNullOrEmpty(e))
											itemList.Add(e);
										break;

									case RegistryValueKind.DWord:
										object o = (Object)key.GetValue(aValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
										if (o != null)
										{
											int i = (int)o;
											itemList.Add(i.ToString());
										}
										break;

									case RegistryValueKind.QWord:
										{
											object q = (Object)key.GetValue(aValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
											if (q != null)
											{
												long i = (long)q;
												itemList.Add(i.ToString());
											}
											break;
										}
									case RegistryValueKind.MultiString:
										{
											string[] m = (string[])key.GetValue(aValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
											if (m != null)
											{
												foreach (string x in m)
													itemList.Add(x);
											}
											break;
										}
									case RegistryValueKind.Binary: // can add support, but need really to convert
									case RegistryValueKind.None:
									case RegistryValueKind.Unknown:
										break;
								}

								// Empty strings and empty multi-strings add nothing, so they leave
								// any existing item untouched instead of clearing its registry
								// layer.
								if (itemList.Count > 0)
								{
									string gKey = GenKey(cr.Owner, aValueName);
									ConfigItem it = List[gKey];
									if (it == null)
									{
										it = new ConfigItem(cr.Owner, aValueName);
										List.Add(gKey, it);
									}
									it.RegItemList = itemList;
								}
							}
						}
					}
				}
			}
		}


		/// <summary>
		/// ReadXml
		/// </summary>
		public void ReadXml(string xml, out NoThrowDictionary<string, ConfigItem> configList, out List<Translation> ownerOpList)
		{
			// Parses into fresh outputs and leaves List alone. Update merges the result into List,
			// while LoadFile replaces List with it.
			configList = NewList();
			ownerOpList = new List<Translation>();
			bool found;
			using (XmlReader reader = XmlHelper.FindElement(xml, "ConfigList", out found))
			{
				if (found)
				{
					// The Version attribute, defaulting to 1, is kept as an internal item under
					// owner ZESM and tag ConfigStore.xml. AddXml skips that tag when it writes.
					long ver = XmlHelper.ReadAttributeAsLong(reader, "Version", 1L);
					SetValueInternal(configList, "ZESM", "ConfigStore.xml", ver);

					// Only ConfigOwner children are handled. Other elements are read as subtrees
					// and skipped. Without a ConfigList element, both outputs stay empty.
					while (reader.Read())
					{
						switch (reader.NodeType)
						{
							case XmlNodeType.Element:
								using (XmlReader subReader = reader.ReadSubtree())
								{
									subReader.Read();
									switch (subReader.Name)
									{
										case "ConfigOwner":
											ReadOwnerList(configList, ownerOpList, subReader);
											break;
									}
								}
								break;
						}
					}
				}
			}
		}
		private void ReadOwnerList(NoThrowDictionary<string, ConfigItem> configList, List<Translation> ownerOpList, XmlReader reader)
		{

			using (XmlReader subReade = reader.ReadSubtree())
			{
				subReade.Read();

				string owner = XmlHelper.ReadAttributeAsString(subReade, "Owner", string.Empty);
				// Owner-level Op and RegOp both default to merge. They go into ownerOpList as a
				// Translation of op, regOp and owner, which Update reads back as Tag1, Tag2 and
				// Description.
				ConfigOperation op = (ConfigOperation)XmlHelper.ReadAttributeAsTag(subReade, ConfigOperationTags, "Op", (int)ConfigOperation.merge);
				ConfigOperation regOp = (ConfigOperation)XmlHelper.ReadAttributeAsTag(subReade, ConfigOperationTags, "RegOp", (int)ConfigOperation.merge);
				ownerOpList.Add(new Translation((int)op, (int)regOp, owner));

				while (subReade.Read())
				{
					switch (subReade.NodeType)
					{
						case XmlNodeType.Element:							
							using (XmlReader subRead = reader.ReadSubtree())
							{
								subRead.Read();
								if (subRead.Name == "ConfigItem")
								{
									string tag = XmlHelper.ReadAttributeAsString(subRead, "Tag", null);
									op = (ConfigOperation)XmlHelper.ReadAttributeAsTag(subReade, ConfigOperationTags, "Op", (int)ConfigOperation.loser);
									regOp = (ConfigOperation)XmlHelper.ReadAttributeAsTag(subReade, ConfigOperationTags, "RegOp", (int)ConfigOperation.none);
									List<string> items = new List<string>();
									StringListHelper.ReadXml(subRead, items);
									// A ConfigItem without a Tag makes GenKey throw, which ends
									// the parse. Update and LoadFile both catch and log the
									// exception.
									string key = GenKey(owner, tag);
									ConfigItem ci = configList[key];
									if (ci == null)
									{
										ci = new ConfigItem(owner, tag);
										configList.Add(key, ci);
									}
									// A repeated owner and tag overwrites the earlier entry's op
									// and value list.
									ci.Op = op;
									ci.RegOp = regOp;
									ci.ItemList = items;
								}
							}
							break;
					}
				}
			}
		}

		private int Write(IEventProducer producer)
		{
			int err = 0;
			// Returns 0 without touching the store unless Store and CanStore are both set. The
			// document is built with fullDoc false, so only policy values are saved. If no item
			// has one, the store file is deleted instead of written.
			if (Store && CanStore)
			{
				bool found = false;
				XmlDocument doc;
				XmlDoc(false, out doc, out found);
				if (found)
				{
					// write out the file
					err = m_store.WriteEncryptedFile("ConfigStore.xml", XmlHelper.FormatOutput(doc));	
					if (err != 0)
						Service.Log.Write(LogSeverity.Error, LogCat.Store, "Wrote Config Store, err: 0x{0:x}", err);
					else
						Service.Log.Write(LogSeverity.Detail, LogCat.Store, "Wrote Config Store, err: 0x{0:x}", err);
				}
				else
				{
					err = m_store.DeleteEncyrptedFile("ConfigStore.xml");
					if (err != 0)
						Service.Log.Write(LogSeverity.Error, LogCat.Store, "Delete Config Store, err: 0x{0:x}", err);
					else
						Service.Log.Write(LogSeverity.Detail, LogCat.Store, "Delete Config Store, err: 0x{0:x}", err);
				}
				// The event goes to the caller's producer if given, otherwise to the Producer
				// property. If Changed is false, no event is posted.
				if (Changed && producer != null)
				{					
					Service.Event.PostEvent(producer, new DALTALIXDataEvent((long)DALTALIXEvent.ConfigChange, eSensitivity.Low, DALTALIXFeature.All));
				}
				else if(Changed && Producer != null)
				{
					Service.Event.PostEvent(Producer, new DALTALIXDataEvent((long)DALTALIXEvent.ConfigChange, eSensitivity.Low, DALTALIXFeature.All));
				}
			}
			// Both flags are cleared on every call, even when nothing was written or the write
			// failed. A failed write is therefore repeated only when a later setter raises the
			// flags again.
			Store = false;
			Changed = false;
			return err;
		}

		/// <summary>
		/// load a specific config store
		/// </summary>
		/// <param name="fileName"></param>
		/// <returns></returns>
		private int LoadFile(string fileName)
		{
			// A read error returns the store's code and leaves List and Loaded unchanged.
			int err;
			string xml;
			err = m_store.ReadEncryptedFile(fileName, out xml);
			
			if (err != 0)
				Service.Log.Write(LogSeverity.Error, LogCat.Store, "error reading: {0}\\{1} - {2}", m_store.StorePath, fileName, err);

			if (err == 0)
			{
				List<Translation> opList;
				// ReadXml assigns its out parameters straight to these variables. If the parse
				// throws partway, the entries read so far still become List. Owner operations are
				// discarded on load; only items are kept.
				NoThrowDictionary<string, ConfigItem> newConfigList = new NoThrowDictionary<string,ConfigItem>();
				try
				{					
					ReadXml(xml, out newConfigList, out opList);
					Service.Log.Write(LogSeverity.Status, LogCat.Store, eSensitivity.Medium, "Successful read of Config Store for {0} from store {1}", fileName, xml);
				}
				catch (Exception e)
				{
					Service.Log.Write(LogSeverity.Exception, LogCat.Store, eSensitivity.Medium, e, "failed read of Config Store for {0} from store {1}", fileName, xml);
				}
				List = newConfigList;
				Loaded = true;
			}
			return err;
		}

		/// <summary>
		/// Read the deafult and specific configurations using the logged in policy
		/// </summary>
		/// <param name="store"></param>
		/// <returns></returns>
		public int Read(EncStore store, string description, int regLevel)
		{
			int err;
			try
			{
				lock (SyncRoot)
				{
					// Must complete before any write path runs, since LoadFile and Write both work
					// on m_store.
					m_store = (EncStore)store.Clone();
					
					// On success, the flags that ReadXml raised through SetValueInternal are
					// cleared, so loading alone does not trigger a write.
					err = LoadFile("ConfigStore.xml");
					if (err == 0)
					{
						Changed = false;
						Store = false;
					}
					else if (err == (int)DALTALIXStatus.NoObjectFound)
					{
						// A missing store file counts as success: err becomes 0 and Loaded is set,
						// keeping the current List.
						Service.Log.Write(LogSeverity.Status, LogCat.Store, "failed read of Config Store from store, creating new document, error {0}, {1}", err, description);						
						// no error
						err = 0;
						Loaded = true;
					}
					else
						Service.Log.Write(LogSeverity.Error, LogCat.Store, "failed read of Config Store from store, error {0}, {1}", err, description);
				}
			}
			catch (Exception e)
			{
				Service.Log.Write(LogSeverity.Exception, LogCat.Store, e, "failed read of Config Store from store - exception");
				// 6 marks an exception in the block above. Only in that case are registry
				// overrides skipped, so a store read error with any other code still loads them.
				err = 6;// Generic error
			}

			if (err != 6)
			{
				// The flags are cleared before the registry load, which fills only the registry
				// layer and raises no flags.
				Store = false;
				Changed = false;
				// load registry overides
				LoadRegistrySettings(regLevel);
			}

			return err;
		}

		private void AddXml(XmlNode parentNode, bool fullDoc, out bool valueFound)
		{
			valueFound = false;
			lock (SyncRoot)
			{
				// start with version
				XmlHelper.AddAttributeAsLong("Version", 1, parentNode);
				    

				// sort the list by owner, tag
				List<string> aList = new List<string>();
				// Keys are sorted so that all items of one owner are adjacent and share a single
				// ConfigOwner element, e.g. "log;level" and "log;path" land under one Log element.
				aList.AddRange(List.Keys);
				aList.Sort();
			

				string prevOwner = string.Empty;
				XmlNode nOwner = null;
				foreach (string key in aList)
				{
					ConfigItem item = List[key];
					// skip internal config item
					if (String.Compare(item.Tag, "ConfigStore.xml", true) == 0)					
						continue;

					// get lists
					if (nOwner == null || (String.Compare(item.Owner, prevOwner, true) != 0))
					{
						nOwner = XmlHelper.AddElement("ConfigOwner", null, parentNode);
						XmlHelper.AddAttribute("Owner", item.Owner, nOwner);
						prevOwner = item.Owner;
					}
					List<string> bList;
					List<string> rList;
					// With fullDoc false, base and registry lists are swapped for empty ones, so
					// the stored file holds only policy values.
					if (fullDoc)
					{
						bList = item.BaseItemList;
						rList = item.RegItemList;
					}
					else
					{
						bList = new List<string>();
						rList = new List<string>();
					}
					List<string> sList = item.ItemList;

					if (sList.Count > 0)
						valueFound = true;

					// The resolved result comes from ItemArray. That call sets an empty base list
					// on any item that has no base yet, so building the document can change cached
					// items.
					string[] aaList = ItemArray(item.Owner, item.Tag, null);

					// The row count is the longest of the four lists. For example, base [a], value
					// [b,c], empty registry and result [b,c] give two Item rows, the second
					// carrying only Value and Result.
					int maxCount = sList.Count;
					if (maxCount < rList.Count)
						maxCount = rList.Count;
					if (maxCount < bList.Count)
						maxCount = bList.Count;

					if (aaList != null && maxCount < aaList.Length)
						maxCount = aaList.Length;


					if (maxCount > 0)
					{
						// only store off records if there was an item set.
						if (fullDoc || sList.Count > 0)
						{
							// With fullDoc false, only items holding policy values get an element.
							// valueFound reports whether any did, which Write uses to choose
							// between writing and deleting the file.
							XmlNode nItem = XmlHelper.AddElement("ConfigItem", null, nOwner);
							XmlHelper.AddAttribute("Owner", item.Owner, nItem);
							XmlHelper.AddAttribute("Tag", item.Tag, nItem);
							for (int i = 0; i < maxCount; i++)
							{
								XmlNode nSingle = XmlHelper.AddElement("Item", null, nItem);
								if (bList.Count > i)
									XmlHelper.AddAttribute("Base", bList[i], nSingle);
								if (sList.Count > i)
									XmlHelper.AddAttribute("Value", sList[i], nSingle);
								if (rList.Count > i)
									XmlHelper.AddAttribute("Registry", rList[i], nSingle);
								if (aaList != null && aaList.Length > i)
									XmlHelper.AddAttribute("Result", aaList[i], nSingle);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Builds the ESMPolicyGroup, ESMCommand and ConfigList nesting, with a schema-instance
		/// type attribute on ESMCommand. fullDoc true adds base, registry and resolved values to
		/// each row; false gives the stored form.
		/// </summary>
		public void XmlDoc(bool fullDoc, out XmlDocument doc, out bool valueFound)
		{
			XmlNode nRoot;

			XmlHelper.CreateDocument("ESMPolicyGroup", out doc, out nRoot);
			XmlNode nCmd = XmlHelper.AddElement("ESMCommand", null, nRoot);
			XmlHelper.AddAttribute("http://www.w3.org/2001/XMLSchema-instance", "type", "TCConfig", nCmd);

			XmlNode nList = XmlHelper.AddElement("ConfigList", null, nCmd);
			AddXml(nList, fullDoc, out valueFound);
		}

	}

}
