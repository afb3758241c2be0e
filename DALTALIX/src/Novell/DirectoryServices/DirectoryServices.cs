/*
 * Parses distinguished-name strings into a DistinguishedName that holds an RdnSequence of
 * RelativeDistinguishedName objects, each an AvaSequence of AttributeValueAssertion type/value
 * pairs, and writes them back out as text. An IDelimSet supplies the separator, quote and escape
 * characters, so the same parser and builders handle comma-separated names (LDAPDelims) and
 * dot-separated names (NDAPDelims). ParseDistinguishedName is a pointer-based state machine that
 * checks syntax with helper scanners and hands each raw type/value slice to the
 * AttributeValueAssertion constructor, which unescapes it into an internal form. ToString at each
 * level re-escapes values for the chosen delimiter set, joining AVAs with '+' and RDNs with the
 * set's RDN separator.
 */
namespace Novell.DirectoryServices
{
    #region Utility

    using System;

    /// <summary>
    /// utility functions used by the parser
    /// </summary>
    internal class Util
    {
        /// <summary>
        /// Only ASCII '0' to '9' count; the parser relies on this to detect numeric OIDs and to
        /// scan OID components.
        /// </summary>
        public static bool IsDigit(char c)
        {
            return c >= '0' && c <= '9';
        }

        /// <summary>
        /// Accepts ASCII hex digits in either case; used to validate hex pairs after an escape and
        /// in '#' hex values.
        /// </summary>
        public static bool IsHex(char c)
        {
            return (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F') || (c >= '0' && c <= '9');
        }

        public static bool IsNull(char c)
        {
            return c == '\0';
        }
    }

    /// <summary>
    /// Reference implementation of the DelimSet interface
    /// </summary>
    public class IDelimSet
    {
        // Distinguished Names
        public virtual char DN_RDN_SEP => ',';

        /// <summary>
        /// Only this character, not tab or newline, is skipped inside the value scanners and may
        /// follow an escape; IsSpaceChar also accepts tab, CR and LF.
        /// </summary>
        public virtual char DN_SPACE => ' ';

        public virtual char DN_EQUALS => '=';

        /// <summary>
        /// '+' joins AVAs within one RDN; the parser treats it as a value terminator but keeps the
        /// current RDN open.
        /// </summary>
        public virtual char DN_AVA_SEP => '+';

        /// <summary>
        /// A '#' right after an OID type's '=' introduces a hex-encoded value; anywhere else in a
        /// value it must be escaped.
        /// </summary>
        public virtual char DN_OCTOTHORPE => '#';

        public virtual char DN_QUOTE => '"';

        public virtual char DN_ESCAPE => '\\';

        /// <summary>
        /// ';' is accepted as an alternative RDN separator when parsing but is never written on
        /// output, where DN_RDN_SEP is used.
        /// </summary>
        public virtual char DN_SEMI => ';';

        /// <summary>
        /// Separates numeric OID components in ParseNumericOid; NDAPDelims swaps it with
        /// DN_RDN_SEP.
        /// </summary>
        public virtual char DN_DOT => '.';

        /// <summary>
        /// The parser compares against this to detect the terminating NUL that a pinned .NET string
        /// has after its last character.
        /// </summary>
        public virtual char DN_NULL => '\0';

        /// <summary>
        /// Trimmed from attribute types and values in AttributeValueAssertion; IsSpaceChar checks
        /// the same four characters but reads the blank through DN_SPACE.
        /// </summary>
        public virtual string DN_SPACE_CHARS => " \t\r\n";

        /// <summary>
        /// returns true if c is a whitespace character
        /// </summary>
        public virtual bool IsSpaceChar(char c)
        {
            // Used by the parser to skip blanks around types, '=' and separators; tab, CR and LF
            // are fixed literals, so overriding DN_SPACE changes only the blank.
            return ((c == this.DN_SPACE) || (c == '\t') || (c =='\n') || (c == '\r'));
        }

        /// <summary>
        /// returns true if c is an RDN separator character
        /// </summary>
        public virtual bool IsSepChar(char c)
        {
            // Any of these ends an unquoted or hex value; END_AVA then uses DN_AVA_SEP to decide
            // whether the RDN continues.
            return ((c == this.DN_AVA_SEP) || (c == this.DN_RDN_SEP) || (c == this.DN_SEMI));
        }

        /// <summary>
        /// returns true if RDN separator char
        /// </summary>
        public virtual bool IsRdnSepChar(char c)
        {
           // Unlike IsSepChar this excludes DN_AVA_SEP, so it matches only boundaries between
           // RDNs.
           return ((c == this.DN_RDN_SEP) || (c == this.DN_SEMI));
        }

        /// <summary>
        /// returns true if c odd special char that must be escaped
        /// </summary>
        public virtual bool IsSpecialChar(char c)
        {
            // These cannot appear bare in an unquoted value; with NDAPDelims '.' is special and
            // ',' is not, because DN_RDN_SEP changes.
            return ((c == this.DN_OCTOTHORPE) || (c == this.DN_AVA_SEP) ||
                (c == this.DN_RDN_SEP) || (c == this.DN_SEMI) || (c == '<') ||
                (c == this.DN_EQUALS) || (c == '>'));
        }

        /// <summary>
        /// returns true if c is a character that may follow an escape character
        /// </summary>
        public virtual bool CharMayEscape(char c)
        {
            // Set accepted after DN_ESCAPE in an unquoted value: the specials plus blank, double
            // quote, CR, the escape itself and NUL. Any other escaped character must begin a hex
            // pair or the parse fails.
            return (this.IsSpecialChar(c) || c == this.DN_SPACE || c == '"' || c == '\r' || c == this.DN_ESCAPE || c == 0);
        }

        /// <summary>
        /// returns true if the character must be escaped on output
        /// </summary>
        public virtual bool CharNeedsEscape(char c)
        {
            // Serves both directions: ParseValueString rejects these when unescaped,
            // ParseValueQuotedString accepts only these after an escape, and
            // AttributeValue(IDelimSet) prefixes them with DN_ESCAPE. The blank is absent, so an
            // escaped blank is accepted unquoted but rejected inside quotes.
            return (this.IsSpecialChar(c) || c == '"' || c == this.DN_ESCAPE || c == 0);
        }
    }

    /// <summary>
    /// LDAP delim set
    /// </summary>
    public sealed class LDAPDelims : IDelimSet
    {
        /// <summary>
        /// singleton instance holder
        /// </summary>
        public static LDAPDelims Instance => DALTALIX.Singleton<LDAPDelims>.Instance;

        /// <summary>
        /// private singleton constructor
        /// </summary>
        private LDAPDelims()
        {
        }
    }

    /// <summary>
    /// NDAP (dot-separated) delim set
    /// </summary>
    public sealed class NDAPDelims : IDelimSet
    {
        /// <summary>
        /// With '.' as the RDN separator, 'cn=a.o=b' parses to two RDNs and Build joins them with
        /// '.'; '.' also becomes special, so values must escape it.
        /// </summary>
        public override char DN_RDN_SEP => '.';

        /// <summary>
        /// Under this set numeric OID components are separated by commas, e.g. '2,5,4,3', while the
        /// 'oid.' prefix test still uses a literal '.'.
        /// </summary>
        public override char DN_DOT => ',';

        /// <summary>
        /// singleton instance holder
        /// </summary>
        public static NDAPDelims Instance => DALTALIX.Singleton<NDAPDelims>.Instance;
        
        /// <summary>
        /// private singleton constructor
        /// </summary>
        private NDAPDelims()
        {
        }
    }

    /// <summary>
    /// Sequence of AttributeValueAssertions that define a Relative Distinguished
    /// Name
    /// </summary>
    public class AvaSequence : System.Collections.Generic.List<AttributeValueAssertion>
    {
        public AvaSequence()
            : base()
        {
        }

        public AvaSequence(int capacity)
            : base(capacity)
        {
        }

        /// <summary>
        /// A null value yields an empty sequence rather than one holding a null entry.
        /// </summary>
        public AvaSequence(AttributeValueAssertion value)
        {
            if (value != null)
                this.Add(value);
        }
    }

    /// <summary>
    /// List of <see cref="RelativeDistinguishedName"/> obects that comprise a
    /// Distinguished Name
    /// </summary>
    public class RdnSequence : System.Collections.Generic.List<RelativeDistinguishedName>
    {
        public RdnSequence()
            : base()
        {
        }

        public RdnSequence(int capacity)
            : base(capacity)
        {
        }

        /// <summary>
        /// A null value yields an empty sequence rather than one holding a null entry.
        /// </summary>
        public RdnSequence(RelativeDistinguishedName value)
        {
            if (value != null)
                this.Add(value);
        }
    }

    /// <summary>
    /// A simple list of DN objects
    /// </summary>
    public class DistinguishedNameCollection : System.Collections.Generic.List<DistinguishedName>
    {
        public DistinguishedNameCollection()
            : base()
        {
        }

        public DistinguishedNameCollection(int capacity)
            : base(capacity)
        {
        }

        /// <summary>
        /// A null value yields an empty collection rather than one holding a null entry.
        /// </summary>
        public DistinguishedNameCollection(DistinguishedName value)
        {
            if (value != null)
                this.Add(value);
        }
    }

    #endregion

    #region AttributeValueAssertion

    /// <summary>
    /// An Attribute Value Assertion
    /// </summary>
    public class AttributeValueAssertion
    {
        /// <summary>
        /// In the stored value a backslash either starts a two-hex-digit escape or is doubled to
        /// stand for one literal backslash; AttributeValue(IDelimSet) depends on this form.
        /// </summary>
        public const char ENCODE_CHAR = '\\';

        /// <summary>
        /// Type text trimmed of DN_SPACE_CHARS; its characters are checked by the parser, not here.
        /// </summary>
        private string _attrType;
        /// <summary>
        /// Unescaped value, except that hex escapes and backslashes stay encoded as described for
        /// ENCODE_CHAR.
        /// </summary>
        private string _attrValue;

        /// <summary>
        /// Bounds-checked variant for managed strings: false when fewer than two characters remain
        /// from next.
        /// </summary>
        private static bool IsHexPair(string p, int next)
        {
            return (next + 1 < p.Length) && Util.IsHex(p[next]) && Util.IsHex(p[next + 1]);
        }

        /// <summary>
        /// Called by the parser with the raw slices between the type start and '=' and after '=';
        /// quoted values arrive already stripped of their quotes.
        /// </summary>
        internal AttributeValueAssertion(
            IDelimSet delims,
            string attrType,
            string attrValue)
        {
            _attrType = attrType;
            // Leading whitespace is removed before unescaping; an escaped leading blank begins
            // with DN_ESCAPE and so survives.
            attrValue = attrValue.TrimStart(delims.DN_SPACE_CHARS.ToCharArray());

            System.Text.StringBuilder b = new System.Text.StringBuilder();
            // Length of the output through the last escaped character; trailing whitespace is
            // trimmed only after this point. E.g. the input a, backslash, blank stores 'a ' with
            // keep 2, while 'a  ' stores 'a'.
            int keep = 0;

            for (int i = 0; i < attrValue.Length; i++)
            {
                char c = attrValue[i];
                if (c == delims.DN_ESCAPE)
                {
                    // Step past the escape to the character it protects.
                    i++;

                    // A hex pair is kept encoded as backslash plus both digits and the loop skips
                    // the second digit, so an escaped 2C stays encoded rather than becoming ','.
                    if (AttributeValueAssertion.IsHexPair(attrValue, i))
                    {
                        b.Append(ENCODE_CHAR);
                        b.Append(attrValue[i]);
                        b.Append(attrValue[i + 1]);
                        i++;
                    }
                    else if (attrValue[i] == ENCODE_CHAR)
                    {
                        // An escaped backslash is stored doubled so it cannot be mistaken for the
                        // start of a hex escape.
                        b.Append(ENCODE_CHAR);
                        b.Append(ENCODE_CHAR);
                    }
                    else
                    {
                        // Any other escaped character, such as a comma or blank, is stored as
                        // itself.
                        b.Append(attrValue[i]);
                    }

                    keep = b.Length;
                    continue;
                }

                b.Append(c);
            }

            // Keeps the prefix up to keep intact and trims only whitespace after the last escape.
            _attrValue = b.ToString(0, keep) + b.ToString(keep, b.Length - keep).TrimEnd(delims.DN_SPACE_CHARS.ToCharArray());

            // The parser's type slice can include blanks between the name and '=', which are
            // removed here.
            _attrType = _attrType.Trim(delims.DN_SPACE_CHARS.ToCharArray());
        }

        /// <summary>
        /// Gets the attribute type
        /// </summary>
        public string AttributeType => _attrType;

        /// <summary>
        /// Returns the internal form, in which hex escapes and doubled backslashes remain encoded.
        /// </summary>
        public string AttributeValue()
        {
            return _attrValue;
        }

        /// <summary>
        /// Re-escapes the stored value for the given delimiter set. With LDAPDelims a stored 'a,b'
        /// becomes 'a\,b', a stored hex escape is copied unchanged, and a stored doubled backslash
        /// is written as an escaped backslash through the CharNeedsEscape path.
        /// </summary>
        public string AttributeValue(IDelimSet delims)
        {
            System.Text.StringBuilder b = new System.Text.StringBuilder();

            int i = 0;
            while (i < _attrValue.Length)
            {
                char c = _attrValue[i];
                // A '#' at the start marks a hex value, as kept by the parser's hex branch, and is
                // written without an escape; later '#' characters are escaped.
                if (i == 0 && c == delims.DN_OCTOTHORPE)
                {
                    b.Append(c);
                    i++;
                    continue;
                }

                // A backslash followed by anything other than a second backslash begins a hex
                // pair, so both digits are copied after DN_ESCAPE without further checks; a
                // doubled backslash falls through with c holding one backslash.
                if (c == ENCODE_CHAR)
                {
                    i++;
                    c = _attrValue[i];
                    if (c != ENCODE_CHAR)
                    {
                        b.Append(delims.DN_ESCAPE);
                        b.Append(c);
                        i++;
                        b.Append(_attrValue[i]);
                        i++;
                        continue;
                    }
                }

                // Escaping follows the target set, so a value parsed as LDAP and written as NDAP
                // escapes '.' instead of ','.
                if (delims.CharNeedsEscape(c))
                {
                    b.Append(delims.DN_ESCAPE);
                }

                b.Append(c);
                i++;
            }

            return b.ToString();
        }
        
        /// <summary>
        /// Uses LDAP delimiters whatever set the value was parsed with, since the AVA does not keep
        /// one.
        /// </summary>
        public override string ToString()
        {
            return this.ToString(LDAPDelims.Instance);
        }

        /// <summary>
        /// Writes type, DN_EQUALS and the re-escaped value with no spaces, e.g. 'cn=a\,b'.
        /// </summary>
        public string ToString(IDelimSet delimSet)
        {
            return string.Format("{0}{1}{2}", this.AttributeType, delimSet.DN_EQUALS, this.AttributeValue(delimSet));
        }
    }
    #endregion

    #region RelativeDistinguishedName

    /// <summary>
    /// A set of AttributeValueAssertions that form a relative distinguished name
    /// </summary>
    public class RelativeDistinguishedName
    {
        /// <summary>
        /// Created by the constructor separately from any sequence passed in; the AvaSequence
        /// property exposes this list itself, so callers can modify it.
        /// </summary>
        private AvaSequence _avas;

        /// <summary>
        /// Initializes a new, empty instance of the <see cref="RelativeDistinguishedName"/> class.
        /// </summary>
        internal RelativeDistinguishedName()
            : this((AvaSequence)null)
        {
        }

        internal RelativeDistinguishedName(
            IDelimSet delims,
            string attrType,
            string attrValue)
            : this(new AttributeValueAssertion(delims, attrType, attrValue))
        {
        }

        internal RelativeDistinguishedName(AttributeValueAssertion ava)
            : this(new AvaSequence(ava))
        {
        }

        /// <summary>
        /// Copies the entries because the parser stores this RDN and then clears its working
        /// AvaSequence; keeping that list itself would leave the RDN empty. A null argument gives
        /// an empty RDN.
        /// </summary>
        internal RelativeDistinguishedName(AvaSequence avas)
        {
            _avas = new AvaSequence();

            if (avas != null)
                _avas.AddRange(avas);
        }

        public AvaSequence AvaSequence => _avas;

        public override string ToString()
        {
            return this.ToString(LDAPDelims.Instance);
        }

        /// <summary>
        /// Joins AVAs with DN_AVA_SEP, e.g. 'cn=a+uid=b'; an empty RDN yields an empty string.
        /// </summary>
        public string ToString(IDelimSet delims)
        {
            System.Text.StringBuilder b = new System.Text.StringBuilder();

            for (int i = 0; i < this._avas.Count; ++i)
            {
                b.Append(_avas[i].ToString(delims));

                if (i < _avas.Count - 1)
                    b.Append(delims.DN_AVA_SEP);
            }

            return b.ToString();
        }
    }
    #endregion

    #region DistinguishedName

    /// <summary>
    /// An X.500 distinguished name
    /// </summary>
    public class DistinguishedName
    {
        /// <summary>
        /// States of the ParseDistinguishedName machine, visited as BEGIN_AVA, a type state,
        /// AVA_EQUALS, a value state, END_AVA, then back to BEGIN_AVA.
        /// </summary>
        public const int BEGIN_AVA = 1;
        public const int ATTR_TYPE_STRING = 2;
        public const int ATTR_TYPE_OID = 3;
        public const int AVA_EQUALS = 4;
        public const int ATTR_VALUE_STRING = 5;
        public const int ATTR_VALUE_QSTRING = 6;
        public const int ATTR_VALUE_HEX = 7;
        public const int END_AVA = 8;

        /// <summary>
        /// Result of the last Parse; the private suffix constructors set it to true.
        /// </summary>
        private bool _valid;
        private RdnSequence _rdns;
        /// <summary>
        /// Delimiter set used for parsing and by Value, ToString() and Parent; ToString(IDelimSet)
        /// can write with another set.
        /// </summary>
        private IDelimSet _delims;

        /// <summary>
        /// Parses the empty string, which succeeds with no RDNs, so Valid is true.
        /// </summary>
        public DistinguishedName()
            : this(string.Empty)
        {
        }

        public DistinguishedName(IDelimSet delims, string dn)
        {
            _delims = delims;
            _rdns = new RdnSequence();
            Parse(dn);
        }

        public DistinguishedName(string dn)
        {
            _delims = LDAPDelims.Instance;
            _rdns = new RdnSequence();
            Parse(dn);
        }

        /// <summary>
        /// The list is new but its entries are the same RelativeDistinguishedName objects as in
        /// rdns from rdnStart on.
        /// </summary>
        private DistinguishedName(IDelimSet delims, RdnSequence rdns, int rdnStart)
        {
            _delims = delims;
            _valid = true;
            _rdns = new RdnSequence(rdns.Count - rdnStart);

            for (int i = rdnStart; i < rdns.Count; i++)
            {
                _rdns.Add(rdns[i]);
            }
        }

        /// <summary>
        /// Same as the constructor above but fixed to LDAP delimiters.
        /// </summary>
        private DistinguishedName(RdnSequence rdns, int rdnStart)
        {
            _delims = LDAPDelims.Instance;
            _valid = true;
            _rdns = new RdnSequence(rdns.Count - rdnStart);

            for (int i = rdnStart; i < rdns.Count; i++)
            {
                _rdns.Add(rdns[i]);
            }
        }

        /// <summary>
        /// Same text as ToString().
        /// </summary>
        public string Value => this.Build(0, _delims);

        public DistinguishedName Parent
        {
            get
            {
                // Drops the first, leftmost RDN, e.g. 'cn=a,o=b' gives 'o=b'; a DN with one or no
                // RDN returns null.
                if (this._rdns.Count > 1)
                    return new DistinguishedName(_delims, _rdns, 1);

                return null;
            }
        }

        public RdnSequence RdnSequence => _rdns;


        public bool Valid => _valid;

        /// <summary>
        /// Reparses into the existing list and records validity. An empty string returns true
        /// without clearing earlier RDNs, and on failure RDNs completed before the error stay in
        /// RdnSequence.
        /// </summary>
        public bool Parse(string dn)
        {
            return(_valid = ParseDistinguishedName(_delims, dn, _rdns));
        }

        public override string ToString()
        {
            return this.Build(0, _delims);
        }

        public string ToString(IDelimSet delims)
        {
            return this.Build(0, delims);
        }

        /// <summary>
        /// Joins RDNs from rdnStart to the end with delims.DN_RDN_SEP.
        /// </summary>
        internal string Build(int rdnStart, IDelimSet delims)
        {
            System.Text.StringBuilder b = new System.Text.StringBuilder();
            // Clamps rdnStart into 0 to Count-1: 5 with three RDNs becomes 2 and emits only the
            // last RDN; with no RDNs the clamp gives 0 and the result is empty.
            rdnStart = System.Math.Max(System.Math.Min(rdnStart, _rdns.Count - 1), 0);

            for (int i = rdnStart; i < _rdns.Count; ++i)
            {
                b.Append(_rdns[i].ToString(delims));

                if (i < _rdns.Count - 1)
                    b.Append(delims.DN_RDN_SEP);
            }

            return b.ToString();
        }

        /// <summary>
        /// When rdns is null only syntax is checked; otherwise it is cleared and filled. Null input
        /// fails and empty input succeeds at once.
        /// </summary>
        private static bool ParseDistinguishedName(IDelimSet delims, string dn, RdnSequence rdns)
        {
            if (dn == null)
                return false;

            if (dn.Length == 0)
                return true;

            int start = 0;
            bool retVal = true;
            int end = dn.Length;
            // Set when the type is a numeric OID or has an 'oid.'/'OID.' prefix; such types accept
            // only '#' hex values.
            bool oidOnly = false;

            unsafe
            {
                int state = DistinguishedName.BEGIN_AVA;

                // Pinning a .NET string gives a null-terminated buffer, so p[end] reads NUL; the
                // blank and key loops stop on it, and the main loop runs while next <= end so
                // END_AVA can close the last AVA at the terminator.
                fixed (char* p = dn)
                {
                    if (rdns != null)
                        rdns.Clear();

                    // Working AVA list for the RDN being built; reused across RDNs and cleared
                    // after each is stored.
                    AvaSequence avas = null;
                    string type = null;
                    string val = null;

                    int next = 0;
            	
                    // Ends on the first failure or once next passes end; after a trailing
                    // separator next equals end, BEGIN_AVA meets the terminator and fails, so
                    // 'cn=a,' is rejected.
                    while (retVal && next <= end)
                    {
                        switch (state)
                        {
                            case DistinguishedName.BEGIN_AVA:
                                while (delims.IsSpaceChar(p[next]))
                                    next++;

                                if (Util.IsDigit(p[next]))
                                {
                                    //
                                    // numeric OID
                                    //
                                    oidOnly = true;
                                    state = DistinguishedName.ATTR_TYPE_OID;
                                }
                                else if (DistinguishedName.IsLeadKeyChar(p[next]))
                                {
                                    // The prefix test is case-sensitive and needs exactly 'oid.'
                                    // or 'OID.'; 'Oid.' is scanned as a type name and then fails
                                    // at the '.'.
                                    if (_strncmp(p + next, "oid.", 4) || _strncmp(p + next, "OID.", 4))
                                    {
                                        next += 4;
                                        oidOnly = true;
                                        state = DistinguishedName.ATTR_TYPE_OID;
                                    }
                                    else
                                    {
                                        state = DistinguishedName.ATTR_TYPE_STRING;
                                    }
                                }
                                else
                                {
                                    retVal = false;
                                }

                                // start marks the first type character, after any prefix, for the
                                // slice taken at '='.
                                start = next;
                
                                break;
                            case DistinguishedName.ATTR_TYPE_STRING:
                                while (DistinguishedName.IsKeyChar(p[next]))
                                    next++;

                                // A type that runs to the end of input has no '=' and fails.
                                if (next < end && (p[next] != delims.DN_NULL))
                                    state = DistinguishedName.AVA_EQUALS;
                                else
                                    retVal = false;

                                break;

                            case DistinguishedName.ATTR_TYPE_OID:
                                retVal = ParseNumericOid(delims, p, end, ref next);
                                if (retVal)
                                    state = DistinguishedName.AVA_EQUALS;

                                break;

                            case DistinguishedName.AVA_EQUALS:
                                while (delims.IsSpaceChar(p[next]))
                                    next++;

                                if (p[next] == delims.DN_EQUALS)
                                {
                                    // The type slice runs from start up to '=', so it can include
                                    // blanks before '='; the AVA constructor trims them.
                                    if (rdns != null)
                                        type = new string(p, start, next - start);

                                    next++;
                        
                                    while (delims.IsSpaceChar(p[next]))
                                        next++;
                        
                                    if (oidOnly && p[next] == delims.DN_OCTOTHORPE)
                                    {
                                        oidOnly = false;
                                        state = DistinguishedName.ATTR_VALUE_HEX;
                                    }
                                    else if (!oidOnly && p[next] == delims.DN_QUOTE)
                                    {
                                        state = DistinguishedName.ATTR_VALUE_QSTRING;
                                    }
                                    else if (!oidOnly)
                                    {
                                        state = DistinguishedName.ATTR_VALUE_STRING;
                                    }
                                    else
                                    {
                                        retVal = false;
                                    }
                        
                                    // For hex and quoted values start stays on '#' or the opening
                                    // quote and next moves past it; a string value is scanned from
                                    // its first character.
                                    start = next;
                                    if (state != DistinguishedName.ATTR_VALUE_STRING)
                                        next++;
                                }
                                else
                                {
                                    retVal = false;
                                }
                
                                break;

                            case DistinguishedName.ATTR_VALUE_QSTRING:
                                retVal = ParseValueQuotedString(delims, p, end, ref next);
                                if (retVal)
                                {
                                    // Drops both quotes: for "a,b" starting at s, next ends at s+5
                                    // and the slice is the 3 characters a,b.
                                    if (rdns != null)
                                        val = new string(p, start + 1, next - start - 2);

                                    state = DistinguishedName.END_AVA;
                                }

                                break;

                            case DistinguishedName.ATTR_VALUE_STRING:
                                retVal = ParseValueString(delims, p, end, ref next);
                                if (retVal)
                                {
                                    // The slice ends at the separator or terminator and can
                                    // include trailing blanks, which the AVA constructor trims
                                    // unless escaped.
                                    if (rdns != null)
                                        val = new string(p, start, next - start);

                                    state = DistinguishedName.END_AVA;
                                }

                                break;

                            case DistinguishedName.ATTR_VALUE_HEX:
                                retVal = ParseHexString(delims, p, end, ref next);
                                if (retVal)
                                {
                                    // The slice keeps the leading '#', which
                                    // AttributeValue(IDelimSet) later writes unescaped.
                                    if (rdns != null)
                                        val = new string(p, start, next - start);

                                    state = DistinguishedName.END_AVA;
                                }
                                break;

                            case DistinguishedName.END_AVA:
                                while (delims.IsSpaceChar(p[next]))
                                    next++;

                                // At next == end p[next] is the terminator, which is not
                                // DN_AVA_SEP, so the last RDN gets closed.
                                if (next >= end || delims.IsSepChar(p[next]))
                                {
                                    if (rdns != null)
                                    {
                                        if (avas == null)
                                            avas = new AvaSequence();
                        
                                        avas.Add(new AttributeValueAssertion(delims, type, val));

                                        // After '+' the list stays open for the next AVA of the
                                        // same RDN; after ',', ';' or the end it becomes an RDN.
                                        // E.g. 'cn=a+uid=b,o=c' yields two RDNs, the first with
                                        // two AVAs.
                                        if (p[next] != delims.DN_AVA_SEP)
                                        {
                                            rdns.Add(new RelativeDistinguishedName(avas));
                                            avas.Clear();
                                        }
                                    }

                                    // Steps over the separator; at the end this moves next past
                                    // end and stops the loop.
                                    next++;
                        
                                    state = DistinguishedName.BEGIN_AVA;
                                }
                                else
                                {
                                    retVal = false;
                                }

                                break;
                        }
                    }
                }
            }
            
            return retVal;
        }

        /// <summary>
        /// Called with next just after '#'. Consumes hex pairs, skipping blanks before each, until
        /// a separator or the end; an odd digit count or a non-hex character fails. E.g. '#0A1B,'
        /// stops with next on the comma.
        /// </summary>
        private static unsafe bool ParseHexString(IDelimSet delims, char* p, int end, ref int next)
        {
            bool retVal = true;

            while (retVal && next < end)
            {
                while (p[next] == delims.DN_SPACE)
                    next++;

                // next + 1 < end is the bounds check that the pointer IsHexPair leaves to its
                // callers.
                if (next + 1 < end && IsHexPair(p, next))
                {
                    next+= 2;

                    // next is left on the separator for END_AVA.
                    if (delims.IsSepChar(p[next]))
                        break;
                }
                else
                {
                    retVal = false;
                }
            }

            return retVal;
        }

        private static unsafe bool ParseNumericOid(IDelimSet delims, char* p, int end, ref int next)
        {
            bool retVal = true;
        
            while (next < end)
            {
                if (!Util.IsDigit(p[next]))
                {
                    retVal = false;
                    break;
                }

                next++;

                while (Util.IsDigit(p[next]))
                    next++;

                if (p[next] == delims.DN_EQUALS)
                    break;

                if (p[next] != delims.DN_DOT)
                {
                    retVal = false;
                    break;
                }

                next++;
            }

            return retVal;
        }

        /// <summary>
        /// Validates an unquoted value and leaves next on the first separator or at end. The
        /// for-increment steps past each accepted character, so after an escape continue skips the
        /// escaped character, and after a hex pair the extra next++ skips both digits.
        /// </summary>
        private static unsafe bool ParseValueString(IDelimSet delims, char* p, int end, ref int next)
        {
            bool retVal = true;
            for (; retVal && next < end; next++)
            {
                while (p[next] == delims.DN_SPACE)
                    next++;

                // Separators are tested before CharNeedsEscape, so ',', '+' and ';' end the value
                // instead of failing it.
                if (next >= end || delims.IsSepChar(p[next]))
                    break;

                if (p[next] == delims.DN_ESCAPE)
                {
                    next++;

                    if (next >= end || p[next] == delims.DN_NULL)
                    {
                        retVal = false;
                        break;
                    }

                    if (delims.CharMayEscape(p[next]))
                    {
                        continue;
                    }

                    if (next + 1 < end && IsHexPair(p,next))
                    {
                        next++;
                        continue;
                    }

                    retVal = false;
                    break;
                }

                // Unescaped specials and quotes fail, e.g. 'cn=a=b' fails at the second '='.
                if (delims.CharNeedsEscape(p[next]))
                {
                    retVal = false;
                    break;
                }
            }
            
            return retVal;
        }

        /// <summary>
        /// Called with next just after the opening quote; succeeds with next just past the closing
        /// quote and fails if the input ends first. Unescaped separators are allowed inside, as in
        /// cn="a,b", while an escape must be followed by a CharNeedsEscape character.
        /// </summary>
        private static unsafe bool ParseValueQuotedString(IDelimSet delims, char* p, int end, ref int next)
        {
            bool retVal = true;
            for (; retVal; next++)
            {
                while (p[next] == delims.DN_SPACE)
                    next++;

                if (next >= end)
                {
                    retVal = false;
                    break;
                }

                if (p[next] == delims.DN_QUOTE)
                {
                    next++;
                    break;
                }

                if (p[next] == delims.DN_ESCAPE)
                {
                    next++;
        
                    if (next >= end || p[next] == delims.DN_NULL)
                    {
                        retVal = false;
                        break;
                    }

                    if (!delims.CharNeedsEscape(p[next]))
                    {
                        retVal = false;
                        break;
                    }
                }
            }
            
            return retVal;
        }

        /// <summary>
        /// No bounds check; callers test next + 1 &lt; end first.
        /// </summary>
        private static unsafe bool IsHexPair(char* p, int next)
        {
            return Util.IsHex(p[next]) && Util.IsHex(p[next + 1]);
        }

        /// <summary>
        /// Characters allowed after the first in a type name: ASCII letters, digits and '-'.
        /// </summary>
        private static bool IsKeyChar(char c)
        {
            return ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || (c == '-'));
        }

        /// <summary>
        /// A non-OID type must begin with an ASCII letter.
        /// </summary>
        private static bool IsLeadKeyChar(char c)
        {
            return ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'));
        }

        /// <summary>
        /// Case-insensitive prefix test: two null-or-empty strings match, one alone does not,
        /// otherwise only the shorter length is compared, so 'cn' matches 'CN=x'.
        /// </summary>
        internal static bool _strnicmp(string s1, string s2)
        {
            if (string.IsNullOrEmpty(s1) && string.IsNullOrEmpty(s2))
                return true;
            
            if (string.IsNullOrEmpty(s1) || string.IsNullOrEmpty(s2))
                return false;

            return _strnicmp(s1, s2, System.Math.Min(s1.Length, s2.Length));
        }

        internal static bool _strnicmp(string s1, string s2, int len)
        {
            unsafe
            {
                fixed (char* p1 = s1, p2 = s2)
                {
                    return _strnicmp(p1, p2, len);
                }
            }
        }

        /// <summary>
        /// Compares s2.Length characters from ps1, so ps1 needs that many readable characters or a
        /// differing one before its end.
        /// </summary>
        internal static unsafe bool _strnicmp(char* ps1, string s2)
        {
            return _strnicmp(ps1, s2, s2.Length);
        }

        internal static unsafe bool _strnicmp(char* ps1, string s2, int len)
        {
            unsafe
            {
                fixed (char* ps2 = s2)
                {
                    return _strnicmp(ps1, ps2, len);
                }
            }
        }

        //
        // compare two strings, ignoring case.
        //
        internal static unsafe bool _strnicmp(char* ps1, char* ps2, int len)
        {
            // Two null pointers or a zero length match; a single null pointer does not.
            if (null == ps1 && null == ps2)
                return true;
        
            if (0 == len)
                return true;
        
            if (null == ps1 || null == ps2)
                return false;

            int c1 = 0;
            int c2 = 0;
            for (int i = 0; i < len && c1 == c2; i++)
            {
                c1 = ps1[i];
                // Folds ASCII 'A' to 'Z' to lower case by adding 32, e.g. 'Q' (81) becomes 'q'
                // (113); other characters compare as they are.
                if (ps1[i] >= 'A' && ps1[i] <= 'Z')
                    c1 = ps1[i] - -32; // ('a' - 'A');

                c2 = ps2[i];
                if (ps2[i] >= 'A' && ps2[i] <= 'Z')
                    c2 = ps2[i] - -32; // ('a' - 'A');
     
            }

            // The loop stops after the first differing pair, so this reports whether the last
            // compared pair matched.
            return c1 == c2;
        }

        /// <summary>
        /// Case-sensitive counterpart of the two-string _strnicmp, with the same null, empty and
        /// shorter-length rules.
        /// </summary>
        internal static bool _strncmp(string s1, string s2)
        {
            if (string.IsNullOrEmpty(s1) && string.IsNullOrEmpty(s2))
                return true;
            
            if (string.IsNullOrEmpty(s1) || string.IsNullOrEmpty(s2))
                return false;

            return _strncmp(s1, s2, System.Math.Min(s1.Length, s2.Length));
        }

        internal static bool _strncmp(string s1, string s2, int len)
        {
            unsafe
            {
                fixed (char* p1 = s1, p2 = s2)
                {
                    return _strncmp(p1, p2, len);
                }
            }
        }

        /// <summary>
        /// The parser calls this with 'oid.' and 'OID.'; comparison stops at the first mismatch, so
        /// near the end of input it reads no further than the terminator.
        /// </summary>
        internal static unsafe bool _strncmp(char* ps1, string s2)
        {
            return _strncmp(ps1, s2, s2.Length);
        }

        internal static unsafe bool _strncmp(char* ps1, string s2, int len)
        {
            unsafe
            {
                fixed (char* ps2 = s2)
                {
                    return _strncmp(ps1, ps2, len);
                }
            }
        }

        //
        // compare two strings, considering case.
        //
        internal static unsafe bool _strncmp(char* pstr1, char* pstr2, int len)
        {
            unsafe
            {
                char* p1 = pstr1;
                char* p2 = pstr2;

                if (null == p1 && null == p2)
                    return true;
        
                if (0 == len)
                    return true;
        
                if (null == p1 || null == p2)
                    return false;
        
                // Both pointers advance even on the mismatching pair, but len drops only on
                // matches, so the result is true only when all len characters matched.
                while (len > 0 && *p1++ == *p2++)
                    --len;

                return 0 == len;
            }
        }
    }
    #endregion
}
