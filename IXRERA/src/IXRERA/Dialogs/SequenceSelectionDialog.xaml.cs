/*
 * Lets the user pick a sequence and records the answer in FinalSequenceIndex on the bound model.
 * Confirm stores the selected index, and cancel or any other close stores -1. Int32.MinValue marks
 * a question that has not been answered yet.
 */
using System.Windows;
using IXRERAViewModel;

namespace IXRERA.Dialogs {
    /// <summary>
    /// Interaction logic for SequenceSelectionDialog.xaml
    /// </summary>
    public partial class SequenceSelectionDialog : Window {
        public SequenceSelectionDialog()
        {
            this.InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e) {
            SequenceSelectionItemModel context = this.DataContext as SequenceSelectionItemModel;
            if (context != null) {
                // Copy the selection only on confirm, so moving through the list does not count as
                // an answer.
                context.FinalSequenceIndex = context.SelectedSequenceIndex;
            }
            Close();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e) {
            SequenceSelectionItemModel context = this.DataContext as SequenceSelectionItemModel;
            if (context != null) {
                context.FinalSequenceIndex = -1;
            }
            Close();
        }

        // Closing the window without a button is a cancel too: the import waits for an answer.
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            SequenceSelectionItemModel context = this.DataContext as SequenceSelectionItemModel;
            // Close() from either button also raises Closing; the MinValue check keeps the value
            // that button already set.
            if (context != null && context.FinalSequenceIndex == System.Int32.MinValue) {
                context.FinalSequenceIndex = -1;
            }
        }
    }
}
