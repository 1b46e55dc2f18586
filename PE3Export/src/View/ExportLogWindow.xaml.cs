using System.Windows.Controls;

namespace PE3Export.View
{
    /// <summary>
    /// The list of exports (ExportLogViewModel, set as DataContext by the window that hosts it).
    /// </summary>
    public partial class ExportLogWindow : UserControl
    {
        public ExportLogWindow()
        {
            InitializeComponent();
        }
    }
}
