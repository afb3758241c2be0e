/*
 * Keeps one process-wide map from a tag and client context pair to a data object, with every
 * change made under a single lock. Add stores, replaces or removes an entry, Find reads it back,
 * Clear drops entries by exact tag or by tag pattern, and List returns a snapshot of all items.
 */
using System.Collections.Generic;
using System.Security.Permissions;
using DALTALIX.Collections.Generic;
using DALTALIX.DataMarshal;
using DALTALIX.Log;
using DALTALIX.Msg;
using DALTALIX.DriverIO.Firewall;
using DALTALIX.Op.Firewall.PacketInspection;
using DALTALIX.Ops;
using DALTALIX.XPlatform;
using DALTALIX.Security.Cryptography;
using DALTALIX.Rights;

namespace DALTALIX.Op {
	/// <summary>
	/// The global RuleMap class.
	/// </summary>
	public static class RuleMap {
		private static NoThrowDictionary<string, RuleMapItem> g_map = new NoThrowDictionary<string, RuleMapItem>();
		private static object g_lock = new object();

		public static void Add(int tag, int clientContext, object data) {
			string key = RuleMapItem.Key(tag, clientContext);
			lock (g_lock) {
				// Passing null data deletes the entry instead of storing null.
				if (data == null) {
					g_map.Remove(key);
					return;
				}
				RuleMapItem item = g_map[key];
				if (item != null) {
					item.Data = data;
					return;
				}
				item = new RuleMapItem();
				item.Tag = tag;
				item.ClientContext = clientContext;
				item.Data = data;
				g_map.Add(key, item);
			}
		} 

		public static object Find(int tag, int clientContext) {
			string key = RuleMapItem.Key(tag, clientContext);
			lock (g_lock) {
				RuleMapItem item = g_map[key];
				if (item == null) {
					return null;
				}
				return item.Data;
			}
		}

		public static void Clear(int tag) {
			List<RuleMapItem> list = new List<RuleMapItem>();
			lock (g_lock) {
				// A tag whose low byte is 0xff acts as a pattern: the low byte is cleared and
				// every item whose tag has all remaining bits set is removed, e.g. 0x1FF removes
				// tags 0x100 and 0x1A5 but not 0x200.
				if ((tag & 0xff) != 0xff) {
					foreach (KeyValuePair<string, RuleMapItem> pair in g_map) {
						if (pair.Value.Tag == tag) {
							list.Add(pair.Value);
						}
					}
				} else {
					int subTag = tag & ~0xff;
					foreach (KeyValuePair<string, RuleMapItem> pair in g_map) {
						if ((pair.Value.Tag & subTag) == subTag) {
							list.Add(pair.Value);
						}
					}
				}

				// Matches are removed only after the scan, so the map is not changed while it is
				// being enumerated.
				foreach (RuleMapItem item in list) {
					string key = RuleMapItem.Key(item.Tag, item.ClientContext);
					g_map.Remove(key);
				}
			}
		}

		public static List<RuleMapItem> List() {
			List<RuleMapItem> list = new List<RuleMapItem>();
			lock (g_lock) {
				foreach (KeyValuePair<string, RuleMapItem> pair in g_map) {
					list.Add(pair.Value);
				}
			}
			return list;
		}
	}
}
