/*
 * Turns each click of the attached Button into a "next" media request sent on the default MVVM
 * Light messenger. On a click it finds the button's MediaPlayerControl and reads its MediaState. A
 * Locked state asks for the next page; any other state asks for the next slide.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;
using IXRERA.MPC.Messages;
using GalaSoft.MvvmLight.Messaging;

namespace IXRERA.MPC.Behaviours
{
    public class NextButtonBehaviour : Behavior<Button>
    {
        protected override void OnAttached()
        {
            base.OnAttached();

            // The handler is hooked here and removed in OnDetaching, so a detached behaviour stops
            // sending messages.
            this.AssociatedObject.Click += new RoutedEventHandler(AssociatedObject_Click);
        }

        void AssociatedObject_Click(object sender, RoutedEventArgs e)
        {
            // MediaAction.None never gets sent; the if/else always replaces it.
            MediaAction modifier = MediaAction.None;
            MediaPlayerControl player = UIHelper.GetMediaPlayerControl(sender as FrameworkElement);
            MediaState currentState = player.MediaState;
            // Only Locked makes this a page move; every other state, including Playing, moves by
            // one slide.
            if (currentState == MediaState.Locked)
                modifier = MediaAction.MoveNextPage;
            else
                modifier = MediaAction.MoveNextSlide;
            // The player is never called directly; any recipient registered for MediaActionMessage
            // on the default messenger acts on it.
            Messenger.Default.Send<MediaActionMessage>(new MediaActionMessage(modifier));
        }

        protected override void OnDetaching()
        {
            this.AssociatedObject.Click -= new RoutedEventHandler(AssociatedObject_Click);
            base.OnDetaching();
        }
    }
}
