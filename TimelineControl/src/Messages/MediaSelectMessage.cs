namespace TimelineControl.Messages
{
  public class MediaSelectMessage
  {
    // Select adds one more clip and keeps the others selected, Delete un-selects only that
    // clip, kMediaSelect clears all others.
    public enum ActionType
    {
      Select,
      Delete,
      kMediaSelect,
      kMediaAddRangeToSelection,
    }

    public MediaSelectMessage(string uuid, ActionType action)
    {
      UUID = uuid;
      Action = action;
    }

    public string UUID { get; private set; }
    public ActionType Action { get; private set; }
  }
}
