// Stand-in for MVVM Light's DialogMessage (GalaSoft.MvvmLight.Messaging), which only the package's
// net40 assemblies hold (they break under Mono): a message asking the view to show a message box,
// sent and received through the Messenger; the receiver passes the user's answer to Callback.
using System;
using System.Windows;

namespace GalaSoft.MvvmLight.Messaging
{
    public class DialogMessage : GenericMessage<string>
    {
        public DialogMessage(string content, Action<MessageBoxResult> callback)
            : base(content)
        {
            Callback = callback;
        }

        public MessageBoxButton Button { get; set; }

        public string Caption { get; set; }

        public MessageBoxImage Icon { get; set; }

        public Action<MessageBoxResult> Callback { get; private set; }
    }
}
