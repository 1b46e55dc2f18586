using GalaSoft.MvvmLight.Messaging;

namespace IXRERAViewModel.Messages
{
    // Sent (with the project as token) when the project switches between one-up and two-up mode.
    public class TwoUpModeChangingMessage : GenericMessage<bool>
    {
        public TwoUpModeChangingMessage(bool twoUpMode) : base(twoUpMode) { }
    }

    // Sent (with the project as token) when consolidating takes starts (true) and ends (false).
    public class ConsolidatingTracksMessage : GenericMessage<bool>
    {
        public ConsolidatingTracksMessage(bool consolidating) : base(consolidating) { }
    }

    // Sent (with the project as token) when ordering the media of a bin starts (true) and ends (false).
    public class BinOrderingStateMessage : GenericMessage<bool>
    {
        public BinOrderingStateMessage(bool ordering) : base(ordering) { }
    }

    // Sent (with the project as token) when moving media for a bin's ordering starts and ends.
    public class BinOrderingMoveOperationMessage : GenericMessage<bool>
    {
        public BinOrderingMoveOperationMessage(bool ordering) : base(ordering)
        {
            Ordering = ordering;
        }

        public bool Ordering { get; set; }
    }
}
