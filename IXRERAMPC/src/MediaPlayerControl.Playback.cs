/*
 * Drives playback and waveform drawing. Position and source changes funnel into
 * UpdateMediaPlayerWaveform, which skips small moves of TimelinePosition since the last draw
 * unless forced, then queues UpdateMediaPlayerWaveformHelper on the dispatcher. The helper builds
 * one WaveformItemModel from the project in DataContext and draws the first bin, and in two-up
 * mode the second bin, onto their canvases. The load, play, stop, seek and rate methods act on the
 * player when one is present and keep MediaState, MediaPosition and MediaPlayRate in step.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace IXRERA.MPC
{
    /// <summary>
    /// Interaction logic for MediaPlayerControl.xaml
    /// </summary>
    public partial class MediaPlayerControl : UserControl
    {
        /// <summary>
        /// Index into PlayRateOptions. Loaded sets it to the default, and the rate methods keep it
        /// within 0 to 11.
        /// </summary>
        int CurrentPlayRateIndex { get; set; }

        /// <summary>
        /// Clears both canvases without touching WaveformView1, WaveformView2 or the last drawn
        /// position.
        /// </summary>
        void ResetWaveform()
        {
            this.waveformDisplay1.Children.Clear();
            this.waveformDisplay2.Children.Clear();
        }

        /// <summary>
        /// Holds TimelinePosition at the last scheduled redraw; it is reset to zero when
        /// CurrentProject changes.
        /// </summary>
        TimeSpan m_waveformTimelinePositionDrawn = new TimeSpan(0);

        void UpdateMediaPlayerWaveform()
        {
            UpdateMediaPlayerWaveform(false);
        }

        void UpdateMediaPlayerWaveform(bool forceUpdate)
        {
            long timeVariance = 100 * TimeSpan.TicksPerMillisecond;  //0.1 seconds

            // The finer 10 ms threshold applies only when a timeline player view model exists and
            // is not playing. With no project or no timeline player, the 100 ms threshold stays.
            if (this.CurrentProject != null && this.CurrentProject.TimelinePlayerViewModel != null)
            {
                if (!this.CurrentProject.TimelinePlayerViewModel.IsPlaying)
                {
                    timeVariance = 100000;   //Within 10 milliseconds, do not update if time is not changed
                }
            }

            if (!forceUpdate)
            {
                // Duration() makes the distance absolute, so backward moves count too. Example:
                // with the last draw at 5.00 s and the position now at 5.05 s, the 50 ms gap skips
                // while playing but redraws when stopped.
                if (this.TimelinePosition.Subtract(m_waveformTimelinePositionDrawn).Duration().Ticks < timeVariance)
                {
                    return;
                }
            }

            // The position is recorded before the queued draw runs, so further calls within the
            // threshold are skipped even while that draw is pending.
            m_waveformTimelinePositionDrawn = this.TimelinePosition;
            // BeginInvoke queues the draw on the dispatcher, so drawing happens after the current
            // handler returns. Several forced calls can queue several draws.
            this.Dispatcher.BeginInvoke(new System.Action(() => 
            {
                UpdateMediaPlayerWaveformHelper();
            }));
        }
        
        void UpdateMediaPlayerWaveformHelper()
        {
            // Reads the project from the DataContext root, not from the CurrentProject property.
            // Without a root or a project nothing is drawn and the canvases keep their content.
            IXRERAViewModel.IXRERAViewModelRoot root = this.DataContext as IXRERAViewModel.IXRERAViewModelRoot;
            if (root == null)
            {
                return;
            }

            var currentProject = root.CurrentProject;
            if (currentProject == null)
            {
                return;
            }

            IXRERA.WaveformControl.WaveformItemModel waveformItemModel = new IXRERA.WaveformControl.WaveformItemModel();
            waveformItemModel.audioTrackIndex = 0;
            waveformItemModel.drawFrameLines = false;
            waveformItemModel.frameRate = currentProject.Source.FrameRate;

            // Zoom is a base-10 exponent: zoom 1 gives a 0.1 s window, zoom 0 gives 1 s and zoom
            // −1 gives 10 s.
            double timeWindowSeconds = Math.Pow(10, -currentProject.WaveformZoom);
            // Both the window and the playhead are converted with 10000 as the timescale argument.
            waveformItemModel.timeWindow = CMTimeManaged.CMTime.CMTimeMakeWithSeconds(timeWindowSeconds, 10000);
            waveformItemModel.playheadPosition = CMTimeManaged.CMTime.CMTimeMakeWithSeconds(this.TimelinePosition.TotalSeconds, 10000);

            if (currentProject.CurrentMediaBin != null)
            {
                var bin = currentProject.CurrentMediaBin;
                waveformItemModel.mediaBin = bin.Source;

                if (this.WaveformView1 == null)
                {
                    this.WaveformView1 = new IXRERA.WaveformControl.WELSATROWaveformView();
                }
                var update = this.WaveformView1;
                update.WaveformData = waveformItemModel;
                update.nearestFrame = true;

                // The canvas is cleared so drawRect starts from an empty canvas.
                this.waveformDisplay1.Children.Clear();
                update.drawRect(this.waveformDisplay1);
            }

            // The second waveform is drawn only in two-up mode. The same model instance is reused
            // with only mediaBin switched, and view 1 has already drawn by this point.
            if (root.CurrentProject.TwoUpMode && currentProject.CurrentMediaBin2 != null)
            {
                var bin2 = currentProject.CurrentMediaBin2;
                waveformItemModel.mediaBin = bin2.Source;

                if (this.WaveformView2 == null)
                {
                    this.WaveformView2 = new IXRERA.WaveformControl.WELSATROWaveformView();
                }
                var update = this.WaveformView2;
                update.nearestFrame = true;

                update.WaveformData = waveformItemModel;

                this.waveformDisplay2.Children.Clear();
                update.drawRect(this.waveformDisplay2);
            }
        }

        /// <summary>
        /// Stops first, so the position returns to zero and the canvases are cleared, then forces a
        /// waveform redraw before loading.
        /// </summary>
        public void LoadMediaPlayer()
        {
            Stop();
            
            UpdateMediaPlayerWaveform(true);

            if (mediaPlayer != null)
            {
                // Each Path goes to the Uri constructor, which throws UriFormatException for a
                // relative or malformed string. A null AudioSources becomes an empty array.
                Uri mediaSource1 = (MediaSource1 == null) ? null : new Uri(MediaSource1.Path);
                Uri mediaSource2 = (MediaSource2 == null) ? null : new Uri(MediaSource2.Path);
                Uri[] mediaSourceAudios = (AudioSources == null) ? new Uri[] { } : new Uri[AudioSources.Length];
                for (int loop = 0; loop < mediaSourceAudios.Length; loop++)
                {
                    mediaSourceAudios[loop] = new Uri(AudioSources[loop].Path);
                }

                IXRERAViewModel.IXRERAViewModelRoot root = this.DataContext as IXRERAViewModel.IXRERAViewModelRoot;

                // Two-up mode falls back to false when DataContext has no root or project.
                mediaPlayer.Load(mediaSource1, mediaSource2, mediaSourceAudios, (root != null && root.CurrentProject != null) ? root.CurrentProject.TwoUpMode : false);
            }
        }

        public void Play()
        {
            if (mediaPlayer != null)
            {
                mediaPlayer.Play();
                // MediaState becomes Playing only when a player exists; the button content is set
                // in the same branch.
                this.MediaState = IXRERA.MPC.MediaState.Playing;
                this.buttonPlayStop.Content = ";";
            }
        }

        public void Stop()
        {
            if (mediaPlayer != null)
            {
                mediaPlayer.Stop();
                this.MediaState = IXRERA.MPC.MediaState.Stopped;
            }
            // The position reset and canvas clearing run even without a player. Setting
            // MediaPosition to zero also seeks the player through its change callback.
            this.MediaPosition = new TimeSpan(0);
            this.ResetWaveform();

            this.buttonPlayStop.Content = "4";
        }

        public void PlayPreviousFrame()
        {
            if (this.MediaNaturalDuration.HasTimeSpan)
            {
            }
        }

        public void PlayNextFrame()
        {
            if (this.MediaNaturalDuration.HasTimeSpan)
            {
            }
        }

        /// <summary>
        /// Seeking by seconds is skipped until a duration with a TimeSpan has been reported;
        /// Automatic or Forever durations have none.
        /// </summary>
        public void PlayPreviousSecond()
        {
            if (this.MediaNaturalDuration.HasTimeSpan)
            {
                TimeSpan zero = new TimeSpan(0);
                // One second back; the result is clamped at zero.
                TimeSpan temp = this.MediaPosition - new TimeSpan(TimeSpan.TicksPerSecond);
                // Example: at 0.4 s the result is −0.6 s, so the position becomes zero, and the
                // change callback then seeks the player.
                this.MediaPosition = (temp > zero) ? temp : zero;
            }
        }

        public void PlayNextSecond()
        {
            if (this.MediaNaturalDuration.HasTimeSpan)
            {
                TimeSpan totalDuration = this.MediaNaturalDuration.TimeSpan;
                TimeSpan temp = this.MediaPosition + new TimeSpan(TimeSpan.TicksPerSecond);
                // Clamped at the duration: at 9.5 s of a 10 s clip, the result of 10.5 s becomes
                // 10 s.
                this.MediaPosition = (temp < totalDuration) ? temp : totalDuration;
            }
        }

        public void DecreasePlayRate()
        {
            // Example: one step down from index 7 (1.0) gives index 6 (0.7). At index 0 (0.0)
            // nothing changes.
            if (this.CurrentPlayRateIndex > 0)
            {
                this.CurrentPlayRateIndex--;

                this.MediaPlayRate = PlayRateOptions[this.CurrentPlayRateIndex];
            }
        }

        public void IncreasePlayRate()
        {
            // PlayOptions has 12 entries, so the upper bound is index 11, which holds 4.0.
            if (this.CurrentPlayRateIndex < PlayRateOptions.Count() - 1)
            {
                this.CurrentPlayRateIndex++;

                this.MediaPlayRate = PlayRateOptions[this.CurrentPlayRateIndex];
            }
        }
    }
}
