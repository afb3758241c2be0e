/*
 * Keeps policy records in one list per integer tag, where only tags 0 through 28 are accepted and
 * any other tag throws ArgumentOutOfRangeException. Every add, find and remove goes through the
 * same range check before it touches a slot. Lookups by policy type name first turn the name into
 * a tag through TagList.Find, then use that tag like any other. Within a slot, entries keep the
 * order they were added, and duplicates are never rejected.
 */
using System.Collections.Generic;

namespace DALTALIX
{
    public class PolicyArray
    {
        /// <summary>
        /// Allocated with 30 slots, but only indexes 0 to 28 get a list, and every access is
        /// limited to that range.
        /// </summary>
        private List<PolicyName>[] m_parray;

        //------------------------------------------
        public PolicyArray()
        {
            m_parray = new List<PolicyName>[30];
            for (int i = 0; i < 29; i++)
            {
                m_parray[i] = new List<PolicyName>();
            }
        }
        //------------------------------------------
        public bool HasActivePolicy(int tag)
        {
            if (tag < 0 || tag >= 29)
            {
                throw new System.ArgumentOutOfRangeException("tag", tag, "Policy Array - Active Policy");
            }

            // A slot counts as active whenever it holds at least one entry.
            if (m_parray[tag].Count > 0)
            {
                return true;
            }
            return false;
        }
        //------------------------------------------
        public void Add(PolicyName pn)
        {
            // The entry's own PolicyTag picks the slot, so an out-of-range tag on the record
            // throws here.
            int tag = pn.PolicyTag;
            this.Add(tag, pn);
        }
        //------------------------------------------
        public void Add(List<PolicyName> pList)
        {
            // Entries go in one at a time, so if one entry throws, the entries before it stay
            // added.
            foreach (PolicyName pn in pList)
            {
                this.Add(pn);
            }
        }
        //------------------------------------------
        public void Add(int tag, PolicyName pn)
        {
            if (tag < 0 || tag >= 29)
            {
                throw new System.ArgumentOutOfRangeException("tag", tag, "Policy Array - Add");
            }
            // Nothing checks for an existing id and version, so the same policy can be stored
            // twice and Find then returns the earlier copy.
            m_parray[tag].Add(pn);
        }
        //------------------------------------------
        public void Add(int tag, List<PolicyName> pList)
        {
            foreach (PolicyName pn in pList)
            {
                this.Add(tag, pn);
            }
        }
        //------------------------------------------
        public PolicyName Find(PolicyName pn)
        {
            return this.Find(pn.PolicyTag, pn.Id, pn.Version);
        }
        //------------------------------------------
        public PolicyName Find(int tag, string id, string version)
        {
            if (tag < 0 || tag >= 29)
            {
                throw new System.ArgumentOutOfRangeException("tag", tag, "Policy Array - Find");
            }
            PolicyName result = null;
            foreach (PolicyName pn in m_parray[tag])
            {
                // Id and version are both compared ignoring case, so an entry with id "ab" matches
                // a search for "AB".
                if (string.Compare(id, pn.Id, true) == 0 && string.Compare(version, pn.Version, true) == 0)
                {
                    result = pn;
                    // Stops at the first match, so the earliest added entry wins.
                    break;
                }
            }
            return result;
        }
        //------------------------------------------
        public void Remove(PolicyName pn)
        {
            int tag = pn.PolicyTag;
            this.Remove(tag, pn.Id, pn.Version);
        }
        //------------------------------------------
        public void Remove(int tag, string id, string version)
        {
            if (tag < 0 || tag >= 29)
            {
                throw new System.ArgumentOutOfRangeException("tag", tag, "Policy Array - Remove");
            }
            // Only the first matching entry is removed; later duplicates stay in the slot.
            PolicyName pn = this.Find(tag, id, version);
            if (pn != null)
            {
                m_parray[tag].Remove(pn);
            }
        }
        //------------------------------------------
        public void Remove(string pType)
        {
            int tag = TagList.Find(PolicyConst.PolicyTypeTag, pType, 0);
            this.Remove(tag);
        }
        //------------------------------------------
        public void Remove(int tag)
        {
            if (tag < 0 || tag >= 29)
            {
                throw new System.ArgumentOutOfRangeException("tag", tag, "Policy Array - Remove by type");
            }
            // The slot gets a new list instead of being cleared, so a list obtained earlier
            // through the indexer still holds the old entries.
            m_parray[tag] = new List<PolicyName>();
        }
        //------------------------------------------
        public List<PolicyName> this[int tag]
        {
            get
            {
                if (tag < 0 || tag >= 29)
                {
                    throw new System.ArgumentOutOfRangeException("tag", tag, "Policy Array - get index");
                }
                return m_parray[tag];
            }
            set
            {
                if (tag < 0 || tag >= 29)
                {
                    throw new System.ArgumentOutOfRangeException("tag", tag, "Policy Array - set index");
                }
                // The given list itself becomes the slot, so later Add calls on this tag change
                // the caller's list.
                m_parray[tag] = value;
            }
        }
        //------------------------------------------
        public List<PolicyName> this[string pType]
        {
            get
            {
                // The type name must resolve to a tag from 0 to 28, or the getter throws.
                int tag = TagList.Find(PolicyConst.PolicyTypeTag, pType, 0);
                if (tag < 0 || tag >= 29)
                {
                    throw new System.ArgumentOutOfRangeException("tag", tag, "Policy Array - get index by string");
                }
                return m_parray[tag];
            }
            set
            {
                int tag = TagList.Find(PolicyConst.PolicyTypeTag, pType, 0);
                if (tag < 0 || tag >= 29)
                {
                    throw new System.ArgumentOutOfRangeException("tag", tag, "Policy Array - set index by string");
                }
                m_parray[tag] = value;
            }
        }
        //------------------------------------------
        public List<PolicyName> toList()
        {
            List<PolicyName> list = new List<PolicyName>();
            for (int i = 0; i < 29; i++)
            {
                // Each slot is inserted at the front, so higher tags come first: tag 0 holding [a]
                // and tag 1 holding [b] give [b, a], while order inside each slot is kept.
                list.InsertRange(0, m_parray[i]);
            }
            return list;
        }
        //------------------------------------------
        public static bool Same(PolicyArray pa1, PolicyArray pa2, PolicyName.SameDelegate same)
        {
            for (int i = 0; i < 29; i++)
            {
                // Slots are compared pairwise with the caller's delegate, and the comparison stops
                // at the first slot that differs.
                if (!PolicyName.Same(pa1[i], pa2[i], same)) return false;
            }
            return true;
        }
        //------------------------------------------
    }
}
