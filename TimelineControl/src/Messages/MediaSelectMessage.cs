namespace TimelineControl.Messages
{
  public class MediaSelectMessage
  {
    // The bin list and the timeline name the same actions differently: selecting one more clip
    // (Select/SelectMultiple) keeps the others selected, un-selecting (Delete/UnselectMedia/
    // kMediaRemoveFromSelection) clears only that clip, kMediaSelect clears all others.
    public enum ActionType
    {
      Select,
      SelectMultiple = Select,
      Delete,
      UnselectMedia = Delete,
      kMediaRemoveFromSelection = Delete,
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
