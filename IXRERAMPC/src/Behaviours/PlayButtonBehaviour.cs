/*
 * Makes the attached Button a play/pause toggle. On each click it reads the MediaState of the
 * button's MediaPlayerControl and sends a MediaActionMessage on the default messenger: Pause while
 * Playing, otherwise Play.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;
using IXRERA.MPC.Messages;
using GalaSoft.MvvmLight.Messaging;

namespace IXRERA.MPC.Behaviours
{
    public class PlayButtonBehaviour : Behavior<Button>
    {
        protected override void OnAttached()
        {
            base.OnAttached();

            this.AssociatedObject.Click += new RoutedEventHandler(AssociatedObject_Click);
        }

        void AssociatedObject_Click(object sender, RoutedEventArgs e)
        {
            MediaPlayerControl player = UIHelper.GetMediaPlayerControl(sender as FrameworkElement);
            // None is a placeholder; both branches replace it before the send.
            MediaAction modifier = MediaAction.None;
            MediaState currentState = player.MediaState;
            // Only Playing yields Pause, so Paused, stopped or Locked states all yield Play.
            if (currentState == MediaState.Playing)
                modifier = MediaAction.Pause;
            else
                modifier = MediaAction.Play;
            Messenger.Default.Send<MediaActionMessage>(new MediaActionMessage(modifier));
        }

        protected override void OnDetaching()
        {
            // A new delegate for the same method and target compares equal, so this removes the
            // handler added in OnAttached.
            this.AssociatedObject.Click -= new RoutedEventHandler(AssociatedObject_Click);
            base.OnDetaching();
        }
    }
}
