// Stands in for the video editor's scripting host API (Sony.Vegas): its time value. Held in
// nanoseconds; frames are counted at the project's video rate (VideoProperties.FrameRate).
using System;

namespace Sony.Vegas
{
  public class Timecode
  {
    // Frames a second, shared by every Timecode as in the host, which counts frames at the rate of
    // its one open project.
    internal static double FrameRate = 30000.0 / 1001.0;

    const double NanosPerSecond = 1e9;

    public Timecode(double milliseconds) { Nanos = (long)Math.Round(milliseconds * 1e6); }

    Timecode(long nanos, bool _) { Nanos = nanos; }

    public long Nanos { get; }

    // Whole frames, rounded down (the small margin absorbs rounding in FromFrames).
    public long FrameCount => (long)Math.Floor(Nanos * FrameRate / NanosPerSecond + 1e-6);

    public static Timecode FromMilliseconds(double milliseconds) => new Timecode(milliseconds);

    public static Timecode FromFrames(long frames) => new Timecode((long)Math.Round(frames * NanosPerSecond / FrameRate), true);

    public static Timecode operator +(Timecode a, Timecode b) => new Timecode(a.Nanos + b.Nanos, true);
    public static Timecode operator -(Timecode a, Timecode b) => new Timecode(a.Nanos - b.Nanos, true);
    public static bool operator <(Timecode a, Timecode b) => a.Nanos < b.Nanos;
    public static bool operator >(Timecode a, Timecode b) => a.Nanos > b.Nanos;
    public static bool operator ==(Timecode a, Timecode b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
    public static bool operator !=(Timecode a, Timecode b) => !(a == b);

    public override bool Equals(object obj) => obj is Timecode other && other.Nanos == Nanos;
    public override int GetHashCode() => Nanos.GetHashCode();

    public override string ToString() => (Nanos < 0 ? "-" : "") + TimeSpan.FromTicks(Math.Abs(Nanos) / 100).ToString(@"hh\:mm\:ss\.fff");
  }
}
