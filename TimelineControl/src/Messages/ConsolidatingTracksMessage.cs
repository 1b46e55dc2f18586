/*
 * Immutable message carrying one Consolidating flag, set once in the constructor.
 */
namespace TimelineControl.Messages
{
  public class ConsolidatingTracksMessage
  {
    public ConsolidatingTracksMessage(bool consolidating)
    {
      Consolidating = consolidating;
    }

    public bool Consolidating { get; private set; }
  }
}
