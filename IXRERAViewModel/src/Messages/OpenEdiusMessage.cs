/*
 * Message carrying a file name, stored both as base content and in FileName; the two can later
 * diverge.
 */
using GalaSoft.MvvmLight.Messaging;

namespace IXRERAViewModel.Messages
{
    public class OpenEdiusMessage : GenericMessage<string>
    {
        public OpenEdiusMessage(string filename)
            : base(filename)
        {
            this.FileName = filename;
        }
        public string FileName { get; set; }
    }
}
