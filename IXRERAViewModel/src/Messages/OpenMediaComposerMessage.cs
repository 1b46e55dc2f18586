/*
 * Message carrying a file name twice, as base content and in the settable FileName, which can
 * later differ.
 */
using GalaSoft.MvvmLight.Messaging;

namespace IXRERAViewModel.Messages
{
    public class OpenMediaComposerMessage : GenericMessage<string>
    {
        public OpenMediaComposerMessage(string filename)
            : base(filename)
        {
            this.FileName = filename;
        }
        public string FileName { get; set; }
    }
}
