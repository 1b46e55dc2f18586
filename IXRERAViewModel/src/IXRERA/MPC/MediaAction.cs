namespace IXRERA.MPC
{
    public enum MediaAction
    {
        /// <summary>
        /// First member, so it is the default value of an unset MediaAction.
        /// </summary>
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

        // names the other parts use
        First = None,
        Previous_1_frame = PreviousFrame,
        Next_1_frame = NextFrame,
        Previous_1_second = PreviousSecond,
        Next_1_second = NextSecond,
        SpeedDown = DecreasePlayRate,
        SpeedUp = IncreasePlayRate
    }

}
