/*
 * Immutable message for a WPF key: the Key and the Down flag given at construction.
 */
using System.Windows.Input;

namespace TimelineControl.Messages
{
  public class KeyPressed
  {
    public KeyPressed(Key key, bool down)
    {
      Key = key;
      Down = down;
    }

    public Key Key { get; private set; }
    public bool Down { get; private set; }
  }
}
