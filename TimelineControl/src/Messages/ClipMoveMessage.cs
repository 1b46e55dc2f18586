/*
 * Immutable message naming a kind of move and the media it concerns; MoveTypes declares only
 * clipMove.
 */
using WELSATROModel.Interfaces;

namespace TimelineControl.Messages
{
  public class ClipMoveMessage
  {
    public enum MoveTypes
    {
      clipMove,
    }

    public ClipMoveMessage(MoveTypes moveType, IPDNMedia media)
    {
      MoveType = moveType;
      Media = media;
    }

    public MoveTypes MoveType { get; private set; }
    public IPDNMedia Media { get; private set; }
  }
}
