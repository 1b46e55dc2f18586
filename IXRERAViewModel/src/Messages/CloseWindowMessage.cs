/*
 * Message whose only payload is the string content passed to the base.
 */
using GalaSoft.MvvmLight.Messaging;

namespace IXRERAViewModel.Messages
{
    public class CloseWindowMessage : GenericMessage<string>
    {
        public CloseWindowMessage(string content) : base(content) { }
    }
}
