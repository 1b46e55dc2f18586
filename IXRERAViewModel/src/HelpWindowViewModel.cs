/*
 * Exposes help state from the shared PrileFen.HelpCodeStack singleton to a view, along with a
 * command that opens the stack's help address. Each property reads the singleton on every get, so
 * nothing is cached here.
 */
using System;
using System.Diagnostics;

namespace IXRERAViewModel {
    public class HelpWindowViewModel {
        public GalaSoft.MvvmLight.Command.RelayCommand ShowHelpInfoCommand { get; set; }

        public bool HasHelpCodes {
            get {
                return PrileFen.HelpCodeStack.Instance.HasHelpCodes();
            }
        }

        public string HelpMessage {
            get {
                return PrileFen.HelpCodeStack.Instance.HelpMessage;
            }
        }

        public HelpWindowViewModel() {
            ShowHelpInfoCommand = new GalaSoft.MvvmLight.Command.RelayCommand(ShowHelpInfo);
        }

        private void ShowHelpInfo() {

            // The address must be absolute, because AbsoluteUri throws InvalidOperationException
            // for a relative Uri.
            Uri url = PrileFen.HelpCodeStack.Instance.GetHelpUrl();

            Process.Start(url.AbsoluteUri);
        }
    }
}
