/*
 * Toggles mute by sending a WM_APPCOMMAND Windows message with the volume-mute command to the
 * application's main window through a user32 P/Invoke. ToggleApplicationMute ignores its message
 * argument and just calls the static OnToggleApplicationMute, which anyone can call directly. The
 * attach and detach overrides only call the base class.
 */
namespace IXRERA.Behaviours
{
    using System;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Interactivity;
    using System.Windows.Interop;

    using GalaSoft.MvvmLight.Messaging;

    using IXRERAViewModel;

    using TimelineControl.Messages;

    class ToggleMuteBehaviour : Behavior<FrameworkElement>
    {
        const int WM_APPCOMMAND = 0x319;
        /// <summary>
        /// WM_APPCOMMAND carries its command in the high word of lParam, so this value is command 8
        /// shifted left 16 bits.
        /// </summary>
        const int APPCOMMAND_VOLUME_MUTE = 0x80000;

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessageW(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        private readonly IMessenger messenger = Messenger.Default;

        protected override void OnAttached()
        {
            base.OnAttached();
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
        }

        public void ToggleApplicationMute(ToggleMuteMessage msg)
        {
            OnToggleApplicationMute();
        }

        /// <summary>
        /// This function will mute and un-mute the application.
        /// Based on the <a href="http://msdn.microsoft.com/en-us/library/ms646275.aspx">WM_APPCOMMAND Message</a>.
        /// </summary>
        public static void OnToggleApplicationMute()
        {
            // The handle comes from the main window, so that window needs to exist already.
            IntPtr hwnd = new WindowInteropHelper(Application.Current.MainWindow).Handle;
            // The main window's handle is passed as wParam, which marks that window as the source
            // of the command.
            SendMessageW(hwnd, WM_APPCOMMAND, hwnd, (IntPtr)APPCOMMAND_VOLUME_MUTE);
        }
    }
}
