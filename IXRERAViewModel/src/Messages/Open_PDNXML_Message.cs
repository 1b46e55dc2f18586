/*
 * Message carrying a file name as base content and in FileName, which can be reassigned
 * independently.
 */
using GalaSoft.MvvmLight.Messaging;

namespace IXRERAViewModel.Messages
{
    public class Open_PDNXML_Message : GenericMessage<string>
    {
        public Open_PDNXML_Message(string filename)
            : base(filename)
        {
            this.FileName = filename;
        }
        public string FileName { get; set; }
    }
}
