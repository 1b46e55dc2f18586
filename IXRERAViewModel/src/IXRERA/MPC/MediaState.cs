/*
 * Names the states a media player can be in; Stopped, listed first, is the default.
 */
namespace IXRERA.MPC
{
    public enum MediaState
    {
        Stopped,
        Playing,
        Close,
        Locked,
    }

}
