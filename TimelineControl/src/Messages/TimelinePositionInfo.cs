/*
 * Immutable pair of the object that sent a position update and the playhead position it reports.
 */
namespace TimelineControl.Messages
{
  public class TimelinePositionInfo
  {
    public TimelinePositionInfo(object sender, double position)
    {
      Sender = sender;
      Position = position;
    }

    public object Sender { get; private set; }
    // playhead position in seconds
    public double Position { get; private set; }
  }
}
