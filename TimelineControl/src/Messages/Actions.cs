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

    // names the view model root and the project use for the same actions
    GoNextFrame = NextFrame,
    GoPrevFrame = PreviousFrame,
    GoNextSecond = NextSecond,
    GoPrevSecond = PreviousSecond,
    GoNextClipEdge = NextClipEdge,
    GoPrevClipEdge = PreviousClipEdge,
    GoNextUnSyncedClipEdge = NextUnsyncedClipEdge,
    GoPrevUnSyncedClipEdge = PreviousUnsyncedClipEdge,
    GoB = FirstFrame,
    GoE = LastFrame,
    Timeline_NextUnsynced = NextUnsyncedClipEdge,
    Timeline_PreviousUnsynced = PreviousUnsyncedClipEdge,
    Timeline_FitToSize = Fit,
  }
}
