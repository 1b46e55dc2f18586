/*
 * Immutable message carrying the TwoUpMode flag given at construction.
 */
namespace TimelineControl.Messages
{
  public class TwoUpModeChangingMessage
  {
    public TwoUpModeChangingMessage(bool twoUpMode)
    {
      TwoUpMode = twoUpMode;
    }

    public bool TwoUpMode { get; private set; }
  }
}
