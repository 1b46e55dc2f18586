/*
 * Carries one Ordering flag, which, unlike most messages here, stays settable.
 */
namespace TimelineControl.Messages
{
  public class BinOrderingMoveOperationMessage
  {
    public BinOrderingMoveOperationMessage(bool ordering)
    {
      Ordering = ordering;
    }

    public bool Ordering { get; set; }
  }
}
