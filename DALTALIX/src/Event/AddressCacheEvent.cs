/*
 * A StringEvent whose data is a name, plus a list of TagInt entries. The constructor that takes
 * tags copies each one into a new TagInt, so the event keeps its own list and entries, apart from
 * the caller's. ToString appends the tag names after the base text.
 */
using System.Linq;
using System.Collections.Generic;
using System.Security.Cryptography;

using DALTALIX.Collections.Generic;

namespace DALTALIX.Event
{
    public class AddressCacheEvent : StringEvent
    {
        public AddressCacheEvent(long eType, eSensitivity sLevel) : base(eType, sLevel) 
        {
            data = string.Empty;
            Tags = new List<TagInt>();
        }

        public AddressCacheEvent(long eType, eSensitivity sLevel, DALTALIXFeature feature) : base(eType, sLevel, feature)
        {
            data = string.Empty;
            Tags = new List<TagInt>();
        }

        public AddressCacheEvent(long eType, eSensitivity sLevel, DALTALIXFeature feature, string name, List<TagInt> tags) : base(eType, sLevel, feature, name)
        {
            Tags = new List<TagInt>();

            foreach (TagInt tag in tags)
            {
                Tags.Add(new TagInt(tag.Tag, tag.Value));
            }
        }

        public override string EventTypeName{ get { return "AddressCacheEvent"; } }

        public List<TagInt> Tags { get; set; }

        protected override string ToString(eSensitivity level)
        {
            // Only each entry's Tag is shown, joined with ", "; the values are left out.
            return ShowLevel(level) ?
                string.Format("{0}{1}", base.ToString(level),
                              string.Join(", ", Tags.Select(t => t.Tag.ToString()).ToArray())) :
                base.ToString(level);
        }
    }
}
