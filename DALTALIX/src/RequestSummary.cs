/*
 * Aggregates request timings per key triple and across all requests, and renders bytes as a hex
 * dump. A RequestSummary takes a shared lock, finds or adds the RequestCounter matching the keys
 * through RequestComparer, and feeds each timing both to that counter and to a separate total
 * counter. Each RequestCounter places a timing in a fixed millisecond range, held as a BucketTimes
 * created on first use, and updates capped running averages at both levels. RequestCountersToXml
 * writes the total counter, then every keyed counter with its non-empty buckets, under one list
 * element. HexStringBuilder buffers bytes one row at a time and formats each full row as offset,
 * hex and printable text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using DALTALIX.Collections.Generic;

namespace DALTALIX
{
    /// <summary>
    /// Every public method takes m_monitor before touching the dictionary or the total counter, so
    /// adds and XML output never interleave.
    /// </summary>
    public class RequestSummary
    {

        public RequestSummary(UInt64 averageOver)
        {
            // Averaging windows below 10 samples are raised to 10, so a request for 3 becomes 10;
            // the same value is handed to every counter created here.
            if(averageOver < 10)
            {
                averageOver = 10;
            }
            this.AverageOver = averageOver;
            // The total counter is kept outside the dictionary, so it is written first in the XML
            // and is not part of the Items or Count figures.
            this.totalCounter = new RequestCounter(AverageOver, "Total", string.Empty, string.Empty);
        }
        private Int64 m_totalRequests = 0;
        private RequestCounter totalCounter = null;
        private object m_monitor = new object();
        /// <summary>
        /// Keys are matched by RequestComparer rather than by reference, so a freshly built counter
        /// with the same three keys finds the stored one; a lookup with no entry comes back null,
        /// which the add methods treat as the first sighting of that key.
        /// </summary>
        private NoThrowDictionary<RequestCounter, RequestCounter> m_requestCounters = new NoThrowDictionary<RequestCounter, RequestCounter>(RequestCounter.RequestComparer);
        public UInt64 AverageOver
        {
            get;
            private set;
        }
        public void AddRequestToSummary(string key1, string key2, string key3, DateTime start, DateTime end)
        {
            lock (m_monitor)
            {
                m_totalRequests++;
                // A throwaway counter serves as the search key; only when no entry exists does it
                // become both key and value, so the first request for a key triple allocates the
                // stored counter.
                RequestCounter lookup = new RequestCounter(AverageOver, key1, key2, key3);
                RequestCounter value = m_requestCounters[lookup];
                if (value == null)
                {
                    m_requestCounters.Add(lookup, lookup);
                    value = lookup;
                }
                value.AddStat(start, end);
                totalCounter.AddStat(start, end);
            }
        }
        /// <summary>
        /// Here the caller builds the lookup, which may be a subclass whose AdditionalHashCode and
        /// AdditionalEqual widen the key; on first use that very object is stored, and later calls
        /// change its statistics.
        /// </summary>
        public void AddRequestToSummary(UInt64 ms, DateTime eventTime, RequestCounter lookup)
        {
            lock (m_monitor)
            {
                m_totalRequests++;
                RequestCounter value = m_requestCounters[lookup];
                if (value == null)
                {
                    m_requestCounters.Add(lookup, lookup);
                    value = lookup;
                }
                // The supplied event time plays the role of start time inside the counter, feeding
                // MaxAt and the bucket First and Last values.
                value.AddStat(ms, eventTime);
                totalCounter.AddStat(ms, eventTime);
            }
        }

        /// <summary>
        /// Runs under the lock so the dictionary cannot change during enumeration and the totals
        /// match the counters written. Count is the sum of the keyed counters' counts, Items the
        /// number of keys and AveragedOver the window; two keys with 3 and 5 requests give Count 8
        /// and Items 2.
        /// </summary>
        public XmlNode RequestCountersToXml(string listName, XmlNode parent)
        {
            lock (m_monitor)
            {
                UInt64 totalCount = 0;
                XmlNode node = XmlHelper.AddElement(listName, null, parent, null);
                // The total counter goes first, so it is always the first Counter child of the
                // list node.
                totalCounter.ToXml(node);
                foreach (KeyValuePair<RequestCounter, RequestCounter> kvp in m_requestCounters)
                {
                    RequestCounter rc = kvp.Value;
                    rc.ToXml(node);
                    totalCount += rc.Count;
                }
                XmlHelper.AddAttributeAsUInt64("Count", totalCount, node);
                XmlHelper.AddAttributeAsInt("Items", m_requestCounters.Count, node);
                XmlHelper.AddAttributeAsUInt64("AveragedOver", this.AverageOver, node);

                return node;
            }
        }

    }

    /// <summary>
    /// Holds the statistics for one key triple: sample count, first and last clock stamps, maximum,
    /// two running averages with different windows, and a list of duration buckets grown on demand.
    /// Identity for dictionary use is the three keys plus the virtual Additional hooks.
    /// </summary>
    public class RequestCounter : ICloneable
    {

        public RequestCounter(UInt64 averageOver, string key, string key2, string key3)
        {
            this.Key = key;
            this.Key2 = key2;
            // Null Key2 and Key3 become empty so the comparer can hash and compare them without
            // null checks; Key itself is not normalized and must be non-null for hashing.
            if (this.Key2 == null)
            {
                this.Key2 = string.Empty;
            }
            this.Key3 = key3;
            if (this.Key3 == null)
            {
                this.Key3 = string.Empty;
            }
            this.m_count = 0;
            this.AverageOver = averageOver;
            this.MaxTime = 0;
            this.MaxAt = DateTime.MinValue;
            this.AvgTime = 0;
            this.AvgTime10 = 0;
            this.buckets = new List<BucketTimes>();
        }
        /// <summary>
        /// Deep copy: buckets are copied one by one so the clone's statistics change independently.
        /// m_count is assigned directly, bypassing the Count setter, so First and Last keep the
        /// source's values instead of being stamped with the current time.
        /// </summary>
        public RequestCounter(RequestCounter source)
        {
            this.Key = source.Key;
            this.Key2 = source.Key2;
            this.Key3 = source.Key3;
            this.m_count = source.Count;
            this.First = source.First;
            this.Last = source.Last;
            this.LastTime = source.LastTime;
            this.AverageOver = source.AverageOver;
            this.MaxTime = source.MaxTime;
            this.MaxAt = source.MaxAt;
            this.AvgTime = source.AvgTime;
            this.AvgTime10 = source.AvgTime10;
            this.buckets = new List<BucketTimes>();
            foreach (BucketTimes b in source.buckets)
            {
                BucketTimes newB = new BucketTimes(b);
                this.buckets.Add(newB);
            }
        }

        public virtual object Clone()
        {
            return new RequestCounter(this);
        }
        /// <summary>
        /// Key2 and Key3 are omitted when empty, and the Buckets element appears only when some
        /// bucket has samples. Buckets are written in the order they were created, so a counter
        /// that saw 250 ms and then 5 ms lists 101-500 before 0-10. Each date is written both
        /// through AddAttributeAsDate and as a local-time string.
        /// </summary>
        public virtual XmlNode ToXml(XmlNode parent)
        {
            XmlNode node = XmlHelper.AddElement("Counter", null, parent, null);
            XmlHelper.AddAttribute("Key1", this.Key, node);
            if (string.IsNullOrEmpty(this.Key2) == false)
            {
                XmlHelper.AddAttribute("Key2", this.Key2, node);
            }
            if (string.IsNullOrEmpty(this.Key3) == false)
            {
                XmlHelper.AddAttribute("Key3", this.Key3, node);
            }
            XmlHelper.AddAttributeAsUInt64("Count", this.Count, node);
            XmlHelper.AddAttributeAsDate("FirstSeen", this.First, node, false);
            XmlHelper.AddAttribute("FirstSeen_Local", First.ToLocalTime().ToString(), node);
            XmlHelper.AddAttributeAsDate("LastSeen", this.Last, node, false);
            XmlHelper.AddAttribute("LastSeen_Local", Last.ToLocalTime().ToString(), node);
            XmlHelper.AddAttributeAsUInt64("LastTime", LastTime, node);

            XmlHelper.AddAttributeAsUInt64("AvgTime", this.AvgTime, node);
            XmlHelper.AddAttributeAsUInt64("AvgTime10", this.AvgTime10, node);
            XmlHelper.AddAttributeAsUInt64("MaxTime", this.MaxTime, node);
            XmlHelper.AddAttributeAsDate("MaxAt", this.MaxAt, node, false);
            XmlNode buckets = null;
            foreach (BucketTimes b in this.buckets)
            {
                if (b.Count > 0)
                {
                    if (buckets == null)
                    {
                        buckets = XmlHelper.AddElement("Buckets", null, node, null);
                    }
                    XmlNode bn = XmlHelper.AddElement("Bucket", null, buckets, null);
                    XmlHelper.AddAttributeAsUInt64("Start", b.Start, bn);
                    XmlHelper.AddAttributeAsUInt64("End", b.End, bn);
                    XmlHelper.AddAttributeAsInt("Count", b.Count, bn);
                    XmlHelper.AddAttributeAsUInt64("AvgTime", b.AvgTime, bn);
                    XmlHelper.AddAttributeAsUInt64("AvgTime10", b.AvgTime10, bn);
                    XmlHelper.AddAttributeAsUInt64("LastTime", b.LastTime, bn);
                    XmlHelper.AddAttributeAsDate("FirstSeen", b.First, bn, false);
                    XmlHelper.AddAttribute("FirstSeen_Local", b.First.ToLocalTime().ToString(), bn);
                    XmlHelper.AddAttributeAsDate("LastSeen", b.Last, bn, false);
                    XmlHelper.AddAttribute("LastSeen_Local", b.Last.ToLocalTime().ToString(), bn);

                }
            }

            return node;
        }
        /// <summary>
        /// The duration comes from Helper.TimeDiff of the two times and is truncated to whole
        /// milliseconds by the cast; the start time is what the counter records as the event time.
        /// </summary>
        public void AddStat(DateTime startTime, DateTime endTime)
        {
            TimeSpan ts = Helper.TimeDiff(endTime, startTime);
            AddStat((UInt64)ts.TotalMilliseconds, startTime);
            LastTime = (UInt64)ts.TotalMilliseconds;
        }
        /// <summary>
        /// Order matters: Count is raised first, which stamps First on the very first sample and
        /// Last on every one; then the maximum, the bucket and the two averages are updated from
        /// LastTime.
        /// </summary>
        public void AddStat(UInt64 ms, DateTime startTime)
        {
            this.Count++;
            LastTime = ms;
            // Strictly greater, so a tie keeps the earlier MaxAt.
            if (this.MaxTime < LastTime)
            {
                this.MaxTime = LastTime;
                this.MaxAt = startTime;
            }
            // Existing buckets are searched by inclusive range, so samples falling in a range
            // already seen accumulate in the same bucket.
            BucketTimes select = null;
            foreach (BucketTimes b in buckets)
            {
                if (LastTime >= b.Start && LastTime <= b.End)
                {
                    select = b;
                    break;
                }
            }
            // No bucket yet covers this duration, so create the fixed range that contains it:
            // 0-10, 11-100, 101-500, 501-1000, 1001-5000, 5001-10000 ms, or 10001 ms and up. A 250
            // ms sample, for example, creates the 101-500 bucket. Ranges are inclusive and leave
            // no gaps between whole milliseconds.
            if (select == null)
            {
                // <= 10ms
                if (LastTime >= 0 && LastTime <= 10)
                {
                    select = new BucketTimes(AverageOver, 0, 10);
                    buckets.Add(select);
                }
                // >= 11 and <= 100
                else if (LastTime >= 11 && LastTime <= 100)
                { 
                    select = new BucketTimes(AverageOver, 11, 100);
                    buckets.Add(select);
                }
                // >= 101 and <= 500
                else if (LastTime >= 101 && LastTime <= 500)
                {
                    select = new BucketTimes(AverageOver, 101, 500);
                    buckets.Add(select);
                }
                // >= 501 and <= 1000
                else if (LastTime >= 501 && LastTime <= 1000)
                {
                    select = new BucketTimes(AverageOver, 501, 1000);
                    buckets.Add(select);
                }
                // >= 1001 and <= 5000
                else if (LastTime >= 1001 && LastTime <= 5000)
                {
                    select = new BucketTimes(AverageOver, 1001, 5000);
                    buckets.Add(select);
                }
                // >= 5001 and <= 10000
                else if (LastTime >= 5001 && LastTime <= 10000)
                {
                    select = new BucketTimes(AverageOver, 5001, 10000);
                    buckets.Add(select);
                }
                // >= 10001
                else
                {
                    select = new BucketTimes(AverageOver, 10001, (UInt64)Int64.MaxValue);
                    buckets.Add(select);
                }

            }
            select.AddToBucket(LastTime, startTime);

            // AvgTime is a capped running average: the old average is weighted by min(Count,
            // AverageOver), the new sample by one, and the sum is divided by weight plus one. With
            // AverageOver 10, samples 100 then 40 give 100 and then (2*100+40)/3 = 80; once Count
            // passes 10, each sample moves the average by about one eleventh of the gap, so old
            // traffic fades out. Integer division truncates.
            UInt64 tmpCount = this.Count;
            if (tmpCount > AverageOver)
            {
                tmpCount = AverageOver;
            }
            // Count is at least 1 here, so this branch is the first sample, which seeds the
            // average directly.
            if (tmpCount <= 1) // dont take average of current
            {
                AvgTime = LastTime;
            }
            else
            {
                UInt64 total = tmpCount * AvgTime;  // summ old times
                total += LastTime;
                AvgTime = total / (tmpCount + 1);
            }
            // AvgTime10 repeats the scheme with a cap ten times larger, so it reacts more slowly:
            // with AverageOver 10 the weight grows to 100 before each new sample counts for about
            // one part in 101.
            tmpCount = this.Count;
            if (tmpCount > (AverageOver * 10))
            {
                tmpCount = (AverageOver * 10);
            }
            if (tmpCount <= 1) // dont take average of current
            {
                AvgTime10 = LastTime;
            }
            else
            {
                UInt64 total = tmpCount * AvgTime10;  // summ old times
                total += LastTime;
                AvgTime10 = total / (tmpCount + 1);
            }
            
        }
        public string Key
        {
            get;
            private set;
        }
        public string Key2
        {
            get;
            private set;
        }
        public string Key3
        {
            get;
            private set;
        }
        /// <summary>
        /// The private setter doubles as timekeeping: setting the count to 1 records First, and
        /// every set records Last, both from the local clock rather than from the sample's own
        /// times.
        /// </summary>
        public UInt64 Count 
        {
            get
            {
                return m_count;
            }
            private set
            {
                if (value == 1)
                {
                    First = DateTime.Now;
                }
                Last = DateTime.Now;
                m_count = value;
            }
        }
        public DateTime Last
        {
            get;
            private set;
        }
        public DateTime First
        {
            get;
            private set;
        }
        public UInt64 AverageOver
        {
            get;
            private set;
        }
        public UInt64 MaxTime
        {
            get;
            private set;
        }
        public DateTime MaxAt
        {
            get;
            private set;
        }
        public UInt64 AvgTime
        {
            get;
            private set;
        }
        public UInt64 AvgTime10
        {
            get;
            private set;
        }
        public UInt64 LastTime
        {
            get;
            private set;
        }
        private UInt64 m_count = 0;
        private List<BucketTimes> buckets = new List<BucketTimes>();

        /// <summary>
        /// Hooks for subclasses to extend the key; the base versions add nothing to the hash and
        /// accept every other counter, leaving the three keys as the whole identity.
        /// </summary>
        public virtual int AdditionalHashCode()
        {
            return 0;
        }
        public virtual bool AdditionalEqual(RequestCounter ev)
        {
            return true;
        }
        /// <summary>
        /// A new stateless comparer is returned on every read; the instances are interchangeable.
        /// </summary>
        public static System.Collections.Generic.IEqualityComparer<RequestCounter> RequestComparer
        {
            get
            {
                return new requestComparer();
            }
        }
        protected class requestComparer : System.Collections.Generic.IEqualityComparer<RequestCounter>
        {
            public int GetHashCode(RequestCounter ec)
            {
                // XOR of the three key hashes and the subclass hash. XOR ignores which key a
                // string sits in, so swapping Key and Key2 gives the same hash, while Equals still
                // tells the two apart.
                return ec.Key.GetHashCode() ^ ec.Key2.GetHashCode() ^ ec.Key3.GetHashCode() ^ ec.AdditionalHashCode();
            }
            public bool Equals(RequestCounter ecA, RequestCounter ecB)
            {
                // Keys are compared with string.Compare, which is case-sensitive and
                // culture-aware; AdditionalEqual is asked of the first counter only.
                if( 
                   (string.Compare(ecA.Key, ecB.Key) == 0) && (string.Compare(ecA.Key2, ecB.Key2) == 0) && (string.Compare(ecA.Key3, ecB.Key3) == 0) && (ecA.AdditionalEqual(ecB)))
                {
                    return true;
                }
                return false;
            }

        }
    }
    /// <summary>
    /// One inclusive millisecond range with its own count, first and last event times and the same
    /// pair of capped running averages as RequestCounter, using the window it was created with.
    /// </summary>
    class BucketTimes
    {
        public BucketTimes(UInt64 over, UInt64 start, UInt64 end)
        {
            this.AverageOver = over;
            this.Start = start;
            this.End = end;
            // DateTime.MinValue marks a bucket that has not yet seen a sample; AddToBucket relies
            // on it to set First only once.
            this.First = DateTime.MinValue;
            this.AvgTime = 0;
            this.AvgTime10 = 0;
        }
        public BucketTimes(BucketTimes source) 
        {
            this.AverageOver = source.AverageOver;
            this.Start = source.Start;
            this.End = source.End;
            this.Count = source.Count;
            this.First = source.First;
            this.Last = source.Last;
            this.LastTime = source.LastTime;
            this.AvgTime = source.AvgTime;
            this.AvgTime10 = source.AvgTime10;
        }
        public UInt64 AverageOver
        {
            get;
            private set;
        }
        public UInt64 Start
        {
            get;
            private set;
        }
        public UInt64 End
        {
            get;
            private set;
        }
        public int Count
        {
            get;
            private set;
        }
        public DateTime First
        {
            get;
            private set;
        }
        public DateTime Last
        {
            get;
            private set;
        }
        public UInt64 LastTime
        {
            get;
            private set;
        }
        public UInt64 AvgTime
        {
            get;
            private set;
        }
        public UInt64 AvgTime10
        {
            get;
            private set;
        }

        /// <summary>
        /// The range is not checked here; RequestCounter picks the bucket whose Start and End
        /// contain the time before calling.
        /// </summary>
        public void AddToBucket(UInt64 time, DateTime itemTime)
        {
            Count++;
            if (First == DateTime.MinValue)
            {
                First = itemTime;
            }
            Last = itemTime;
            LastTime = time;

            // Same averaging as RequestCounter.AddStat: the old average is weighted by min(Count,
            // AverageOver), the new time by one, and the sum is divided by weight plus one; the
            // first sample seeds it.
            UInt64 tmpCount = (UInt64)Count;
            if (tmpCount > AverageOver)
            {
                tmpCount = AverageOver;
            }
            if (tmpCount == 1) // dont take average of current
            {
                AvgTime = LastTime;
            }
            else
            {
                UInt64 total = tmpCount * AvgTime;  // summ old times
                total += LastTime;
                AvgTime = total / (tmpCount + 1);
            }

            // The slower average, with a cap ten times larger.
            tmpCount = (UInt64)Count;
            if (tmpCount > (AverageOver * 10))
            {
                tmpCount = (AverageOver * 10);
            }
            if (tmpCount == 1) // dont take average of current
            {
                AvgTime10 = LastTime;
            }
            else
            {
                UInt64 total = tmpCount * AvgTime10;  // summ old times
                total += LastTime;
                AvgTime10 = total / (tmpCount + 1);
            }
        }
    }
    /// <summary>
    /// Produces a hex dump: bytes collect in a one-row buffer, each full row is formatted into
    /// dumpBuffer, and Dump flushes the partial last row and returns the whole text.
    /// </summary>
    public class HexStringBuilder
    {
        /// <summary>
        /// Holds the bytes of the row not yet formatted; buffered counts how many of them are
        /// valid.
        /// </summary>
        private byte[] bytes;
        private StringBuilder dumpBuffer;

        /// <summary>
        /// ColumnWidth must be at least 1, since the row buffer has that size and Add writes into
        /// it before checking for a full row. Position starts at 0 and is the byte offset printed
        /// on each line.
        /// </summary>
        private void Init(bool displayPostion, bool displayASCII, int colWidth)
        {
            this.DisplayPosition = displayPostion;
            this.DisplayASCII = displayASCII;
            this.ColumnWidth = colWidth;
                              
            this.NonASCIIChar = '.';
            this.Position = 0;
            this.buffered = 0;

            bytes = new byte[ColumnWidth];
            dumpBuffer = new StringBuilder();
        }

        public HexStringBuilder()
        {
            Init(true,true,16);
        }

        public HexStringBuilder(int colWidth)
        {
            Init(true,true,colWidth);
        }

        public HexStringBuilder(bool displayPostion, bool displayASCII, int colWidth)
        {
            Init(displayPostion, displayASCII,colWidth);
        }



        public bool DisplayPosition 
        {
            get;
            set;
        }
        public bool DisplayASCII
        {
            get;
            set;
        }
        public int Position
        {
            get;
            set;
        }
        public char NonASCIIChar
        {
            get;
            set;
        }
        private int buffered
        {
            get;
            set;
        }
        public int ColumnWidth
        {
            get;
            private set;
        }


        /// <summary>
        /// A full row is formatted at once, so at most one partial row ever waits in the buffer.
        /// </summary>
        public void Add(byte b)
        {
            bytes[buffered] = b;
            buffered++;
            if (buffered == this.ColumnWidth )
            {
                Flush();
            }
        }

        public void Add(byte[] buffer)
        {
            foreach (byte b in buffer)
            {
                this.Add(b);
            }
        }

        /// <summary>
        /// Rows after the first are preceded by a newline. A row is the optional offset (0x plus at
        /// least four hex digits), then each byte as two hex digits and a space, then two spaces
        /// and the printable text. The missing bytes of a short last row are padded, three spaces
        /// in hex and one in text, so its text column lines up with full rows.
        /// </summary>
        private void Flush()
        {
            if (buffered <= 0)
            {
                return;
            }
            if (dumpBuffer.Length > 0)
            {
                dumpBuffer.AppendLine();
            }

            if (DisplayPosition)
            {
                // With 16 columns the second row shows 0x0010, because Position advanced by 16
                // after the first.
                dumpBuffer.AppendFormat("0x{0:x4}   ", Position);
            }

            for (int i = 0; i < ColumnWidth; i++)
            {
                if (i >= buffered)
                {
                    dumpBuffer.Append("   ");
                }
                else
                {
                    dumpBuffer.AppendFormat("{0:x2} ", bytes[i]);
                }
            }

            if (DisplayASCII)
            {
                dumpBuffer.Append("  ");
                for (int i = 0; i < ColumnWidth; i++)
                {
                    if (i >= buffered)
                    {
                        dumpBuffer.Append(" "); 
                    }
                    else
                    {
                        char c = SafeAscii(bytes[i]);
                        dumpBuffer.AppendFormat("{0}", c); 
                    }
                }
            }

            // Advancing by the bytes actually written keeps the offset right even after the short
            // final row.
            Position += buffered;
            buffered = 0;
        }

        public string Dump()
        {
            // Flushing first emits any partial row, so no buffered byte is left out.
            Flush();
            
            // Exactly one line.  DOnt need line feed.
            int lines = (Position + ColumnWidth - 1) / ColumnWidth;
            // lines is the row count rounded up: 20 bytes in 16 columns give (20+15)/16 = 2. A
            // dump of several rows gets a leading newline so every row starts at the beginning of
            // a line; a single row is returned as is.
            if (lines > 1)
            {
                dumpBuffer.Insert(0, Environment.NewLine);
            }
            return dumpBuffer.ToString();

        }

        /// <summary>
        /// Bytes 32 to 126 are printable ASCII and map to themselves, 65 giving 'A'; anything else,
        /// including tabs and newlines, shows as NonASCIIChar, '.' by default.
        /// </summary>
        public char SafeAscii(byte b)
        {
            if ((b > 31) && (b <= 126))
            {
                return (char)b;
            }
            else
            {
                return NonASCIIChar;
            }
        }
    }
}
