using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;
using IXRERA.MPC.Messages;
using GalaSoft.MvvmLight.Messaging;

namespace IXRERA.MPC.Behaviours
{
    /// <summary>
    /// Canvas behaviour that reports resizes both as a routed event on the player and as a
    /// messenger broadcast.
    /// </summary>
    public class WaveformDisplayBehaviour : Behavior<Canvas>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            this.AssociatedObject.SizeChanged += new SizeChangedEventHandler(AssociatedObject_SizeChanged);

        }

        void AssociatedObject_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The same args are reused, retagged as the player's routed event, so handlers see the
            // original new and previous sizes; their own event and handled state are given back after.
            RoutedEvent sizeChangedEvent = e.RoutedEvent;
            bool handled = e.Handled;
            e.RoutedEvent = MediaPlayerControl.WaveformSizeChangedEvent;
            (sender as UIElement).RaiseEvent(e);
            // Sent after raising, so listeners through the messenger get args that routed handlers
            // may already have marked handled.
            Messenger.Default.Send<WaveformSizeChangedMessage>(new WaveformSizeChangedMessage(e));
            e.RoutedEvent = sizeChangedEvent;
            e.Handled = handled;
        }

        protected override void OnDetaching()
        {
            this.AssociatedObject.SizeChanged -= new SizeChangedEventHandler(AssociatedObject_SizeChanged);
            base.OnDetaching();
        }
    }
}
