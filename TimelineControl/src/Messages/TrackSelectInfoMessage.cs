/*
 * Immutable message carrying two ints, Display and Index, and the sender object, all fixed at
 * construction.
 */
namespace TimelineControl.Messages
{
  public class TrackSelectInfoMessage
  {
    public TrackSelectInfoMessage(int display, int index, object sender)
    {
      Display = display;
      Index = index;
      Sender = sender;
    }

    public int Display { get; private set; }
    public int Index { get; private set; }
    public object Sender { get; private set; }
  }
}
