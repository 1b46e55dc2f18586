/*
 * Runs the export settings dialog: while it is open, it receives ClosingMessage broadcasts from
 * the default messenger and copies their export choice into the view model, then stops listening
 * when it closes.
 */
using System;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using PE3Export.Messages;
using PE3Export.ViewModel;

namespace PE3Export.View
{
    /// <summary>
    /// The export settings dialog: the choice made with its buttons (ClosingMessage) is kept in the view model.
    /// </summary>
    public partial class ExportConfigurationWindow : Window
    {
        readonly ExportSettingViewModel m_viewModel;

        public ExportConfigurationWindow(ExportSettingViewModel viewModel, Window owner)
        {
            InitializeComponent();
            m_viewModel = viewModel;
            DataContext = viewModel;
            Owner = owner;
            // Only messages sent with this token arrive here.
            Messenger.Default.Register<ClosingMessage>(this, ClosingMessage.Identifier, OnClosingMessage);
        }

        void OnClosingMessage(ClosingMessage message)
        {
            m_viewModel.ExportSelected = message.exportSelected;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Otherwise later ClosingMessage broadcasts could still reach this closed window and
            // change the view model.
            Messenger.Default.Unregister<ClosingMessage>(this);
            base.OnClosed(e);
        }
    }
}
