/*
 * Immutable message wrapping one WELSATROMediaPreparationStatus value, set in the constructor and
 * exposed read-only.
 */
using WELSATROModel.Interfaces;

namespace TimelineControl.Messages
{
  public class MediaPrepCompletedMessage
  {
    public MediaPrepCompletedMessage(WELSATROMediaPreparationStatus status)
    {
      Status = status;
    }

    public WELSATROMediaPreparationStatus Status { get; private set; }
  }
}
