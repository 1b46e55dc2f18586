/*
 * Immutable snapshot of one playhead position: the object that sent it, the position in seconds,
 * and for each of two media, top and bottom, the media itself and an offset in nanoseconds. The
 * offsets are ulong, so they cannot be negative. All six values are fixed by the constructor and
 * have no public setters.
 */
using WELSATROModel.Interfaces;

namespace TimelineControl.Messages
{
  public class TimelinePositionDetail
  {
    public TimelinePositionDetail(object sender, double positionSeconds,
                                  ulong topOffsetNanoSec, IPDNMedia topMedia,
                                  ulong bottomOffsetNanoSec, IPDNMedia bottomMedia)
    {
      Sender = sender;
      PositionSeconds = positionSeconds;
      TopOffsetNanoSec = topOffsetNanoSec;
      TopMedia = topMedia;
      BottomOffsetNanoSec = bottomOffsetNanoSec;
      BottomMedia = bottomMedia;
    }

    public object Sender { get; private set; }
    public double PositionSeconds { get; private set; }
    public ulong TopOffsetNanoSec { get; private set; }
    public IPDNMedia TopMedia { get; private set; }
    public ulong BottomOffsetNanoSec { get; private set; }
    public IPDNMedia BottomMedia { get; private set; }
  }
}
