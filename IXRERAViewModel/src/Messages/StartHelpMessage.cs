/*
 * Message carrying a StartHelpViewModel as its content, adding nothing else.
 */
using GalaSoft.MvvmLight.Messaging;

namespace IXRERAViewModel.Messages
{
    public class StartHelpMessage : GenericMessage<StartHelpViewModel>
    {
        public StartHelpMessage(StartHelpViewModel msg)
            : base(msg)
        {
            
        }
    }
}
