/*
 * Message with no data; its arrival alone is the signal.
 */
namespace TimelineControl.Messages
{
  public class ToggleMuteMessage
  {
  }
}
