/*
 * Immutable message wrapping a TimelinePositionInfo, which holds the sender and the playhead
 * position.
 */
namespace TimelineControl.Messages
{
  public class TimelinePositionChanged
  {
    public TimelinePositionChanged(TimelinePositionInfo positionInfo)
    {
      PositionInfo = positionInfo;
    }

    public TimelinePositionInfo PositionInfo { get; private set; }
  }
}
