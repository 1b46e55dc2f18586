/*
 * Immutable message carrying one Actions value given at construction.
 */
namespace TimelineControl.Messages
{
  public class TimelineActionMessage
  {
    public TimelineActionMessage(Actions action)
    {
      Action = action;
    }

    public Actions Action { get; private set; }
  }
}
