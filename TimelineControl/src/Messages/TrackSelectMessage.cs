namespace TimelineControl.Messages
{
  public class TrackSelectMessage
  {
    // int constants, so callers can both cast them and use them as cases of a switch on Display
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
