/*
 * Immutable message carrying a SyncState; isSyncing is true only for Running and false for every
 * other state.
 */
namespace TimelineControl.Messages
{
  public class SyncStateChanged
  {
    public SyncStateChanged(SyncState state)
    {
      State = state;
    }

    public SyncState State { get; private set; }

    public bool isSyncing
    {
      get { return SyncState.Running == State; }
    }
  }
}
