using WELSATROModel.Interfaces;

namespace TimelineControl.Messages
{
  public class ClipMoveMessage
  {
    // a nudge of selected clips (CLIP_MOVE_SLIDE) is a clip move
    public enum MoveTypes
    {
      clipMove,
      CLIP_MOVE_SLIDE = clipMove,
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
