namespace TimelineControl.Messages
{
  public class TrackSelectMessage
  {
    // the values of Display: int constants, usable as cases of a switch on it
    public static class TrackDisplayID
    {
      public const int PrimaryTracks = 0;
      public const int SecondaryTracks = 1;
    }

    public TrackSelectMessage(int display, int trackSelected, object localSender)
    {
      Display = display;
      TrackSelected = trackSelected;
      LocalSender = localSender;
    }

    public int Display { get; private set; }
    public int TrackSelected { get; private set; }
    public object LocalSender { get; private set; }
  }
}
