using GalaSoft.MvvmLight.Messaging;

using IXRERAViewModel.Messages;

namespace IXRERA.Behaviours
{
    /// <summary>
    /// The attached menu item asks for a Media Composer AAF file and sends it to the view model for import.
    /// </summary>
    public class OpenMediaComposerBehaviour : OpenPremiereBehaviour
    {
        public OpenMediaComposerBehaviour()
        {
            Filter = "AAF Files (*.aaf)|*.aaf";
        }

        protected override void Send(string fileName)
        {
            Messenger.Default.Send(new OpenMediaComposerMessage(fileName));
        }
    }
}
