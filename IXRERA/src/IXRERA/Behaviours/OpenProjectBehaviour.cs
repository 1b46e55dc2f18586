using GalaSoft.MvvmLight.Messaging;

using IXRERAViewModel.Messages;

namespace IXRERA.Behaviours
{
    /// <summary>
    /// The attached menu item asks for a saved project (as Save As names it) and sends it to the view model to open.
    /// </summary>
    public class OpenProjectBehaviour : OpenPremiereBehaviour
    {
        public OpenProjectBehaviour()
        {
            Filter = "PE3 Project (*.pe3)|*.pe3|All files (*.*)|*.*";
        }

        protected override void Send(string fileName)
        {
            Messenger.Default.Send(new FileOpenMessage(fileName));
        }
    }
}
