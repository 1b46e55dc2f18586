namespace ApplicationData
{
  /// <summary>
  /// Marks a class that writes the run log (SyncEventsModule). No call goes through the interface.
  /// </summary>
  public interface ILogable
  {
  }
}
