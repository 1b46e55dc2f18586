/*
 * Message holding a file name as base content and again in FileName, which stays independently
 * settable.
 */
using GalaSoft.MvvmLight.Messaging;

namespace IXRERAViewModel.Messages
{
    public class OpenPremiereMessage : GenericMessage<string>
    {
        public OpenPremiereMessage(string filename) : base(filename)
        {
            this.FileName = filename;
        }
        public string FileName { get; set; }
    }
}
