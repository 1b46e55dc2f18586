/*
 * Turns each click of the attached Button into a "previous" media request on the default MVVM
 * Light messenger. It mirrors the next-button behaviour. It reads the MediaState of the button's
 * MediaPlayerControl and picks a page move when Locked, or a slide move otherwise. The message is
 * the only output.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;
using IXRERA.MPC.Messages;
using GalaSoft.MvvmLight.Messaging;

namespace IXRERA.MPC.Behaviours
{
    public class PreviousButtonBehaviour : Behavior<Button>
    {
        protected override void OnAttached()
        {
            base.OnAttached();

            // Paired with the removal in OnDetaching so clicks stop producing messages once the
            // behaviour is detached.
            this.AssociatedObject.Click += new RoutedEventHandler(AssociatedObject_Click);
        }

        void AssociatedObject_Click(object sender, RoutedEventArgs e)
        {
            // MediaAction.None is only a placeholder; both branches below overwrite it before the
            // send.
            MediaAction modifier = MediaAction.None;
            MediaPlayerControl player = UIHelper.GetMediaPlayerControl(sender as FrameworkElement);
            MediaState currentState = player.MediaState;
            // Locked switches the step from a slide to a whole page; all other states step back
            // one slide.
            if (currentState == MediaState.Locked)
                modifier = MediaAction.MovePreviousPage;
            else
                modifier = MediaAction.MovePreviousSlide;
            // Any MediaActionMessage recipient registered on the default messenger performs the
            // move.
            Messenger.Default.Send<MediaActionMessage>(new MediaActionMessage(modifier));
        }

        protected override void OnDetaching()
        {
            this.AssociatedObject.Click -= new RoutedEventHandler(AssociatedObject_Click);
            base.OnDetaching();
        }
    }
}
