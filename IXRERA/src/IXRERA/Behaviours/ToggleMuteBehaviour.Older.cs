/*
 * Mutes or unmutes audio by sending the Windows volume-mute app command to the main window's
 * handle through user32. The instance method lets a toggle-mute message handler reach the static
 * call, which needs no behaviour instance.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interactivity;
using System.Windows.Interop;
using GalaSoft.MvvmLight.Messaging;
using TimelineControl.Messages;


namespace IXRERA.Behaviours {
	class ToggleMuteBehaviour : Behavior<FrameworkElement> {
		const int WM_APPCOMMAND = 0x319;
		const int APPCOMMAND_VOLUME_MUTE = 0x80000;
		[DllImport("user32.dll")]
		public static extern IntPtr SendMessageW(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);
		private IMessenger messenger = Messenger.Default;

		protected override void OnAttached () {
			base.OnAttached ();
		}

		protected override void OnDetaching () {
			base.OnDetaching ();
		}

		public void ToggleApplicationMute(ToggleMuteMessage msg) {
			ToggleMuteBehaviour.OnToggleApplicationMute ();
		}

		public static void OnToggleApplicationMute () {
			WindowInteropHelper wIH = new WindowInteropHelper (Application.Current.MainWindow);
			IntPtr source = wIH.Handle;
			// wParam names the main window as the command's source, and the mute command sits in
			// lParam's upper word, as WM_APPCOMMAND expects.
			SendMessageW(source, WM_APPCOMMAND, source, (IntPtr)APPCOMMAND_VOLUME_MUTE);
		}
	}
}
