/*
 * Messenger handlers that each force a waveform redraw; a sync-state change redraws only when
 * isSyncing is false. The track-select, media-prep and sync handlers are registered per project
 * when CurrentProject changes, and the size handler is registered in Loaded.
 */
using System.Windows;
using System.Windows.Controls;

namespace IXRERA.MPC
{
    /// <summary>
    /// Interaction logic for MediaPlayerControl.xaml
    /// </summary>
    public partial class MediaPlayerControl : UserControl
    {
        public void HandleMediaPlayerWaveformSizeChanged(IXRERA.MPC.Messages.WaveformSizeChangedMessage msg)
        {
            UpdateMediaPlayerWaveform(true);
        }

        public void HandleTrackSelectMessage(TimelineControl.Messages.TrackSelectMessage msg)
        {
            UpdateMediaPlayerWaveform(true);
        }

        public void HandleMediaPrepCompletedMessage(TimelineControl.Messages.MediaPrepCompletedMessage msg)
        {
            UpdateMediaPlayerWaveform(true);
        }

        private void HandleSyncStateChangedMessage(TimelineControl.Messages.SyncStateChanged msg)
        {
            if (!msg.isSyncing)
            {
                UpdateMediaPlayerWaveform(true);
            }
        }
    }
}
