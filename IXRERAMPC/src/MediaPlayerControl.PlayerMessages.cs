/*
 * Routes messenger traffic into playback and redraw calls. A MediaActionMessage goes through
 * HandleMediaPlayerMessage to a switch that calls the matching playback method. Timeline messages
 * registered per project either set TimelinePosition or force a redraw.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace IXRERA.MPC
{
    /// <summary>
    /// Interaction logic for MediaPlayerControl.xaml
    /// </summary>
    public partial class MediaPlayerControl : UserControl
    {
        /// <summary>
        /// Entry point registered with the messenger; it only delegates.
        /// </summary>
        public void HandleMediaPlayerMessage(IXRERA.MPC.Messages.MediaActionMessage message)
        {
            HandleMediaPlayerMessage_MediaElement(message);
        }

        private void HandlePositionChangedMessage(TimelineControl.Messages.TimelinePositionChanged msg)
        {
            // Messages that this control sent itself are ignored, so it does not re-apply its own
            // position.
            if (msg.PositionInfo.Sender != this)
            {
                // Position is in seconds, scaled by 1000 into milliseconds, then cast to int, so
                // sub-millisecond parts are dropped. Example: 2.5 becomes 2500 ms.
                TimeSpan position = new TimeSpan(0, 0, 0, 0, (int)(msg.PositionInfo.Position * 1000));
                // A negative position is ignored, so the control keeps its last position.
                if (position >= TimeSpan.Zero)
                {
                    // Setting TimelinePosition requests a waveform update, limited by the distance
                    // threshold, through its change callback.
                    this.TimelinePosition = position;
                }
            }
        }

        private void HandleClipMoveMessage(TimelineControl.Messages.ClipMoveMessage msg)
        {
            // Only clip moves force a redraw; other move types are ignored.
            if (msg.MoveType == TimelineControl.Messages.ClipMoveMessage.MoveTypes.clipMove)
            {
                UpdateMediaPlayerWaveform(true);
            }
        }

        private void HandleTimelineUpdateCompleted(WELSATROModel.Interfaces.IPDNProject project)
        {
            UpdateMediaPlayerWaveform(true);
        }

        public void HandleMediaPlayerMessage_MediaElement(IXRERA.MPC.Messages.MediaActionMessage message)
        {
            // Each action maps to one public method, and actions without a case are ignored.
            switch (message.Action)
            {
                case MediaAction.Load:
                    LoadMediaPlayer();
                    break;
                case MediaAction.Play:
                    Play();
                    break;
                case MediaAction.Stop:
                    Stop();
                    break;
                case MediaAction.PreviousFrame:
                    PlayPreviousFrame();
                    break;
                case MediaAction.NextFrame:
                    PlayNextFrame();
                    break;
                case MediaAction.PreviousSecond:
                    PlayPreviousSecond();
                    break;
                case MediaAction.NextSecond:
                    PlayNextSecond();
                    break;
                case MediaAction.DecreasePlayRate:
                    DecreasePlayRate();
                    break;
                case MediaAction.IncreasePlayRate:
                    IncreasePlayRate();
                    break;
                default:
                    break;
            }
        }
    }
}
