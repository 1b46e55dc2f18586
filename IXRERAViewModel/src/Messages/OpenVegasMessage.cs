/*
 * Message carrying a file name, kept both as base content and in FileName; either can change
 * separately.
 */
using GalaSoft.MvvmLight.Messaging;

namespace IXRERAViewModel.Messages
{
    public class OpenVegasMessage : GenericMessage<string>
    {
        public OpenVegasMessage(string filename)
            : base(filename)
        {
            this.FileName = filename;
        }
        public string FileName { get;  set; }
    }
}
