#region

using System.Windows;

#endregion

namespace PluralEyesDialog
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
    }
}
