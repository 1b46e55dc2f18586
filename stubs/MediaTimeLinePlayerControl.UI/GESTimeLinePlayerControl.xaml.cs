// Stand-in for the maker's video timeline player control (MediaTimeLinePlayerControl.UI), a renderer.
using System.Windows.Controls;

namespace MediaTimeLinePlayerControl.UI
{
    public partial class GESTimeLinePlayerControl : UserControl
    {
        public GESTimeLinePlayerControl()
        {
            InitializeComponent();
        }
    }
}
