/*
 * Immutable message carrying its sender and a Refresh flag, both fixed at construction.
 */
namespace TimelineControl.Messages
{
  public class TimelineUpdate
  {
    public TimelineUpdate(object sender, bool refresh)
    {
      Sender = sender;
      Refresh = refresh;
    }

    public object Sender { get; private set; }
    public bool Refresh { get; private set; }
  }
}
