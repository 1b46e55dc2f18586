/*
 * Lists the requestable navigation and zoom actions: frame, second and clip-edge steps, first or
 * last frame, and fit.
 */
namespace TimelineControl.Messages
{
  public enum Actions
  {
    None,

    ZoomPlus,
    ZoomMinus,

    NextFrame,
    PreviousFrame,

    NextSecond,
    PreviousSecond,

    NextClipEdge,
    PreviousClipEdge,

    UnsyncedClipEdge,
    NextUnsyncedClipEdge,
    PreviousUnsyncedClipEdge,

    FirstFrame,
    LastFrame,

    Fit,
  }
}
