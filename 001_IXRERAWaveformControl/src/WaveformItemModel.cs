using GalaSoft.MvvmLight;

namespace IXRERA.WaveformControl
{
    public class WaveformItemModel : ViewModelBase
    {
        public WaveformItemModel()
        {

        }
    }
}
