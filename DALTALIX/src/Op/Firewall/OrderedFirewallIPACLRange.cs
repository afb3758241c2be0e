/*
 * An IP range from ExIPRange that carries the FWAcl behind it, so range-set operations keep track
 * of each piece's firewall rule. Cloning with new bounds produces a separate ACL whose Value and
 * ValueEnd follow those bounds. Merge resolves two overlapping ranges by combining their ACLs
 * through FWAcl.OrderedBehavior.
 */
using System.Diagnostics.Contracts;
using DALTALIX.Set;
using DALTALIX.Utils;
using DALTALIX.Log;

namespace DALTALIX.Op.Firewall
{
    public class OrderedFirewallIPACLRange: ExIPRange 
    {
        /// <summary>
        /// Not allowed to create base XML/firewall objects 
        /// </summary>
        /// <param name="low"></param>
        /// <param name="hi"></param>
        protected OrderedFirewallIPACLRange(byte[] low, byte[] hi):
            base(low, hi)
        {}

        /// <summary>
        /// Create a new range with an associate network address.
        /// </summary>
        /// <param name="acl"></param>
        public OrderedFirewallIPACLRange(FWAcl acl):
            base(acl.Value, acl.ValueEnd)
        {
            // The base constructor has already parsed acl.Value and acl.ValueEnd by the time this
            // check runs, so a non-IP ACL is reported through Service.Assert only afterwards.
            Service.Assert(acl.AddrType == FWAddressType.ip, LogCat.Firewall,
                           "{0} is not an IP address, it's a {1}", acl.Value, acl.AddrType);

            Acl = acl;
        }


        /// <summary>
        /// Create a copy constructor
        /// </summary>
        /// <param name="source"></param>
        public OrderedFirewallIPACLRange(OrderedFirewallIPACLRange source):
            base(source)
        {
            // The ACL is cloned so copies never share one, and edits to one piece do not reach the
            // others.
            Acl = (FWAcl)source.Acl.Clone();
        }

        /// <summary>
        /// Create a cloned object with separate acl
        /// </summary>
        /// <param name="acl"></param>
        /// <param name="low"></param>
        /// <param name="high"></param>
        public OrderedFirewallIPACLRange(FWAcl acl, byte[] low, byte[] high) :
            base(low, high)
        {
            // Value and ValueEnd are rewritten from the new bounds, so the ACL text matches the
            // range it now covers.
            Acl = (FWAcl)acl.Clone();
            Acl.Value = LowAddress.ToString();
            Acl.ValueEnd = HighAddress.ToString();
        }

        public override object Clone()
        {
            return new OrderedFirewallIPACLRange(this);
        }

        /// <summary>
        /// Clone with new addresses identical otherwise
        /// </summary>
        /// <param name="low"></param>
        /// <param name="high"></param>
        /// <returns></returns>
        public override object Clone(byte[] low, byte[] high)
        {
            return new OrderedFirewallIPACLRange(Acl, low, high);
        }


        /// <summary>
        /// ExIPRange does this for any pair of ranges
        /// </summary>
        /// <param name="low"></param>
        /// <param name="high"></param>
        /// <param name="addition"></param>
        /// <returns></returns>
        public override object Merge(byte[] low, byte[] high, IStringRange addition)
        {
            // addition must be an OrderedFirewallIPACLRange; any other type makes this cast throw
            // InvalidCastException.
            OrderedFirewallIPACLRange addUpdate = (OrderedFirewallIPACLRange)addition;
            // The ACL from OrderedBehavior is cloned once more by the constructor and placed on
            // the given bounds.
            return new OrderedFirewallIPACLRange(FWAcl.OrderedBehavior(Acl, addUpdate.Acl), low, high);
        }

        /// <summary>
        /// Network Acl behavior and definition
        /// </summary>
        public FWAcl Acl { get; set; }

    }
}
