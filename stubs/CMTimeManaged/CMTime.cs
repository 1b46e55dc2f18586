// Stand-in for the maker's managed time library (CMTimeManaged), which can't be had:
// a rational time (value / timescale) with the members and semantics the parts rely on.
using System;
using System.Numerics;

namespace CMTimeManaged
{
    [Serializable]
    public class CMTime : IComparable, IComparable<CMTime>
    {
        private const int kFlagValid = 1;
        private const int kFlagPositiveInfinity = 4;
        private const int kFlagNegativeInfinity = 8;
        private const int kFlagIndefinite = 16;
        private const long kMaxCommonTimescale = int.MaxValue;

        public long value;
        public int timescale;
        public int flags;

        public CMTime(long value, int timescale)
        {
            this.value = value;
            this.timescale = timescale;
            this.flags = kFlagValid;
        }

        private CMTime(int flags)
        {
            this.value = 0;
            this.timescale = 0;
            this.flags = kFlagValid | flags;
        }

        // Each read gives a new instance, so no caller can change the shared constant.
        public static CMTime kCMTimeZero { get { return new CMTime(0, 1); } }
        public static CMTime kCMTimePositiveInfinity { get { return new CMTime(kFlagPositiveInfinity); } }
        private static CMTime kCMTimeNegativeInfinity { get { return new CMTime(kFlagNegativeInfinity); } }
        public static CMTime kCMTimeIndefinite { get { return new CMTime(kFlagIndefinite); } }

        private bool IsPositiveInfinity { get { return (flags & kFlagPositiveInfinity) != 0; } }
        private bool IsNegativeInfinity { get { return (flags & kFlagNegativeInfinity) != 0; } }
        private bool IsIndefinite { get { return (flags & kFlagIndefinite) != 0; } }
        private bool IsNumeric { get { return !IsPositiveInfinity && !IsNegativeInfinity && !IsIndefinite; } }

        public static double CMTimeGetSeconds(CMTime time)
        {
            if (time.IsIndefinite) return double.NaN;
            if (time.IsPositiveInfinity) return double.PositiveInfinity;
            if (time.IsNegativeInfinity) return double.NegativeInfinity;
            if (time.timescale == 0) return double.NaN;
            return (double)time.value / time.timescale;
        }

        public static CMTime CMTimeMakeWithSeconds(double seconds, int preferredTimescale)
        {
            return new CMTime((long)Math.Round(seconds * preferredTimescale), preferredTimescale);
        }

        public static CMTime CMTimeMultiplyByFloat64(CMTime time, double multiplier)
        {
            if (!time.IsNumeric) return time.Copy();
            return new CMTime((long)Math.Round(time.value * multiplier), time.timescale);
        }

        public static CMTime CMTimeAdd(CMTime a, CMTime b)
        {
            return Combine(a, b, 1);
        }

        public static CMTime CMTimeSubtract(CMTime a, CMTime b)
        {
            return Combine(a, b, -1);
        }

        private static CMTime Combine(CMTime a, CMTime b, int sign)
        {
            if (a.IsIndefinite || b.IsIndefinite) return kCMTimeIndefinite;
            bool bPositive = sign > 0 ? b.IsPositiveInfinity : b.IsNegativeInfinity;
            bool bNegative = sign > 0 ? b.IsNegativeInfinity : b.IsPositiveInfinity;
            if ((a.IsPositiveInfinity && bNegative) || (a.IsNegativeInfinity && bPositive)) return kCMTimeIndefinite;
            if (a.IsPositiveInfinity || bPositive) return kCMTimePositiveInfinity;
            if (a.IsNegativeInfinity || bNegative) return kCMTimeNegativeInfinity;

            if (a.timescale == b.timescale) return new CMTime(a.value + sign * b.value, a.timescale);
            if (b.timescale == 0 || b.value == 0 && a.timescale != 0) return new CMTime(a.value, a.timescale);
            if (a.timescale == 0 || a.value == 0) return new CMTime(sign * b.value, b.timescale);

            BigInteger gcd = BigInteger.GreatestCommonDivisor(a.timescale, b.timescale);
            BigInteger common = (BigInteger)a.timescale / gcd * b.timescale;
            BigInteger sum = (BigInteger)a.value * (common / a.timescale) + sign * (BigInteger)b.value * (common / b.timescale);
            if (BigInteger.Abs(common) <= kMaxCommonTimescale && BigInteger.Abs(sum) <= long.MaxValue)
                return new CMTime((long)sum, (int)common);
            int scale = Math.Max(Math.Abs(a.timescale), Math.Abs(b.timescale));
            return new CMTime((long)Math.Round((double)sum * scale / (double)common), scale);
        }

        public static int CMTimeCompare(CMTime a, CMTime b)
        {
            int ra = a.Rank, rb = b.Rank;
            if (ra != rb || ra != 0) return ra.CompareTo(rb);
            if (a.timescale == b.timescale) return a.value.CompareTo(b.value);
            if (a.timescale == 0 || b.timescale == 0) return CMTimeGetSeconds(a).CompareTo(CMTimeGetSeconds(b));
            BigInteger left = (BigInteger)a.value * b.timescale * Math.Sign(a.timescale) * Math.Sign(b.timescale);
            BigInteger right = (BigInteger)b.value * a.timescale * Math.Sign(a.timescale) * Math.Sign(b.timescale);
            return left.CompareTo(right);
        }

        // Order of the kinds of time: -infinity < numeric < +infinity < indefinite.
        private int Rank
        {
            get
            {
                if (IsIndefinite) return 2;
                if (IsPositiveInfinity) return 1;
                if (IsNegativeInfinity) return -1;
                return 0;
            }
        }

        public int CompareTo(CMTime other)
        {
            if (other == null) return 1;
            return CMTimeCompare(this, other);
        }

        public int CompareTo(object obj)
        {
            if (obj == null) return 1;
            CMTime other = obj as CMTime;
            if (other == null) throw new ArgumentException("Object is not a CMTime");
            return CMTimeCompare(this, other);
        }

        public static explicit operator decimal(CMTime time)
        {
            if (!time.IsNumeric || time.timescale == 0) return 0m;
            return (decimal)time.value / time.timescale;
        }

        private CMTime Copy()
        {
            return new CMTime(value, timescale) { flags = flags };
        }

        public override string ToString()
        {
            if (IsIndefinite) return "indefinite";
            if (IsPositiveInfinity) return "+infinity";
            if (IsNegativeInfinity) return "-infinity";
            return value + "/" + timescale;
        }
    }

    [Serializable]
    public class CMTimeRange
    {
        public CMTime start;
        public CMTime duration;

        public CMTimeRange(CMTime start, CMTime duration)
        {
            this.start = start;
            this.duration = duration;
        }

        public static CMTime CMTimeRangeGetEnd(CMTimeRange range)
        {
            return CMTime.CMTimeAdd(range.start, range.duration);
        }

        public static bool CMTimeRangeEqual(CMTimeRange a, CMTimeRange b)
        {
            return CMTime.CMTimeCompare(a.start, b.start) == 0 && CMTime.CMTimeCompare(a.duration, b.duration) == 0;
        }

        public static bool CMTIMERANGE_IS_EMPTY(CMTimeRange range)
        {
            return range.duration.value == 0;
        }

        public static CMTimeRange CMTimeRangeGetIntersection(CMTimeRange a, CMTimeRange b)
        {
            CMTime start = CMTime.CMTimeCompare(a.start, b.start) >= 0 ? a.start : b.start;
            CMTime endA = CMTimeRangeGetEnd(a);
            CMTime endB = CMTimeRangeGetEnd(b);
            CMTime end = CMTime.CMTimeCompare(endA, endB) <= 0 ? endA : endB;
            if (CMTime.CMTimeCompare(end, start) <= 0)
                return new CMTimeRange(start, new CMTime(0, start.timescale == 0 ? 1 : start.timescale));
            return new CMTimeRange(start, CMTime.CMTimeSubtract(end, start));
        }
    }
}
