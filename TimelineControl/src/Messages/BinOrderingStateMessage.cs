/*
 * Immutable message carrying one Ordering flag, fixed at construction.
 */
namespace TimelineControl.Messages
{
  public class BinOrderingStateMessage
  {
    public BinOrderingStateMessage(bool ordering)
    {
      Ordering = ordering;
    }

    public bool Ordering { get; private set; }
  }
}
