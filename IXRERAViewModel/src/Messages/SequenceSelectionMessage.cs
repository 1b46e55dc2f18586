/*
 * Message carrying a SequenceSelectionItemModel as content and again in ViewModel; the settable
 * property can diverge from Content.
 */
using GalaSoft.MvvmLight.Messaging;

namespace IXRERAViewModel.Messages
{
    public class SequenceSelectionMessage : GenericMessage<SequenceSelectionItemModel>
    {
        public SequenceSelectionMessage(SequenceSelectionItemModel viewModel)
            : base(viewModel)
        {
            ViewModel = viewModel;
        }

        public SequenceSelectionItemModel ViewModel { get; set; }
    }
}
