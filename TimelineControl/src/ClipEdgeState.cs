namespace TimelineControl
{
  /// <summary>
  /// State of a media asset 
  /// the error state takes precedence over the others
  /// </summary>
  public enum ClipEdgeState
  {
    Error = 0,
    Overlap = 1,
    Selected = 2,
    MediaNotReady = 3,
    MediaReady = 4,
  }
}
