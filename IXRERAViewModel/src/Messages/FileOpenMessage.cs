/*
 * Carries a file name through the MVVM Light messenger, as both Content and FileName.
 */
namespace IXRERAViewModel.Messages {
    public class FileOpenMessage : GalaSoft.MvvmLight.Messaging.GenericMessage<string> {
        public FileOpenMessage(string filename) : base(filename) { FileName = filename; }
        public string FileName { get; set; }
    }
}
