/*
 * Plain data holder for a dialog; setting these properties raises no change notifications.
 */
using GalaSoft.MvvmLight;

namespace IXRERAViewModel
{
    public class LimitedEditionDialogViewModel : ViewModelBase
    {
        public string DialogTitle { get; set; }
        public string WarningText { get; set; }
        public string LinkURL { get; set; }
    }
}
