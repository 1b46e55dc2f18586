/*
 * Immutable message wrapping one TimelinePositionDetail, the full position snapshot, set in the
 * constructor.
 */
namespace TimelineControl.Messages
{
  public class TimelinePositionDetailMessage
  {
    public TimelinePositionDetailMessage(TimelinePositionDetail positionDetail)
    {
      PositionDetail = positionDetail;
    }

    public TimelinePositionDetail PositionDetail { get; private set; }
  }
}
