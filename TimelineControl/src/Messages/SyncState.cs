/*
 * States a sync run reports; SyncStateChanged counts only Running as syncing.
 */
namespace TimelineControl.Messages
{
  public enum SyncState
  {
    Running,
    Completed,
    Cancelled,
    Reset,
    Error,
  }
}
