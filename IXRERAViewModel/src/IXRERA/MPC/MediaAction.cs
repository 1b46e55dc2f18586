/*
 * Enumerates the playback, frame, second, play-rate and page or slide commands that
 * MediaActionMessage carries; None is the default zero value.
 */
namespace IXRERA.MPC
{
    public enum MediaAction
    {
        None,
        Load,
        Play,
        Stop,
        PreviousFrame,
        NextFrame,
        PreviousSecond,
        NextSecond,
        DecreasePlayRate,
        IncreasePlayRate,
        Pause,
        MoveNextPage,
        MoveNextSlide,
        MovePreviousPage,
        MovePreviousSlide,
    }

}
