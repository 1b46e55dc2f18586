/*
 * Message carrying a LimitedEditionDialogViewModel as its content, adding nothing else.
 */
using GalaSoft.MvvmLight.Messaging;

namespace IXRERAViewModel.Messages
{
    public class LimitedEditionDialogMessage : GenericMessage<LimitedEditionDialogViewModel>
    {
        public LimitedEditionDialogMessage(LimitedEditionDialogViewModel msg)
            : base(msg)
        {

        }
    }
}
