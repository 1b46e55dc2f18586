/*
 * About box that shows the executing assembly's version in its label as soon as it is constructed.
 */
using System.Reflection;
using System.Windows;

namespace PluralEyesEdius
{
    /// <summary>
    /// About box: the version.
    /// </summary>
    public partial class Window2 : Window
    {
        public Window2()
        {
            InitializeComponent();
            System.Version version = Assembly.GetExecutingAssembly().GetName().Version;
            labelVersion.Content = "Version " + version.Major + "." + version.Minor + " (" + version.Build + ")";
        }
    }
}
