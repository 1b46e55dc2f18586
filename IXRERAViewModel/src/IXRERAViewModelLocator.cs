/*
 * Holds one main view model and one help view model, both created with the locator, so every
 * binding through a given locator gets the same objects.
 */
namespace IXRERAViewModel {
    public class IXRERAViewModelLocator {
        IXRERAViewModelRoot modelRoot = new IXRERAViewModelRoot();
        HelpWindowViewModel helpWindowViewModel = new HelpWindowViewModel();

        public IXRERAViewModelRoot MainViewModel {
            get { return modelRoot; }
        }

        public HelpWindowViewModel HelpWindowViewModel {
            get { return helpWindowViewModel; }
        }

        public IXRERAViewModelLocator() {

        }
    }
}
