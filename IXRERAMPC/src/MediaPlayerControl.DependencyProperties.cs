/*
 * Declares the control's dependency properties and the shared instance state used across the
 * class. The static constructor registers each property with its type, default value and, for
 * some, a change callback defined elsewhere in the class. CurrentProject, both media sources,
 * MediaPosition, MediaPlayRate, TimelinePosition and both waveform data properties have callbacks;
 * the others are plain storage. Instance fields hold the player, the position timer and the flag
 * that marks position updates driven by the timer.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace IXRERA.MPC
{
    /// <summary>
    /// Interaction logic for MediaPlayerControl.xaml
    /// </summary>
    public partial class MediaPlayerControl : System.Windows.Controls.UserControl
    {
        public static DependencyProperty CurrentProjectProperty;
        public static DependencyProperty MediaSource1Property;
        public static DependencyProperty MediaSource2Property;
        public static DependencyProperty AudioSourcesProperty;
        public static DependencyProperty VideoSourcesProperty;
        public static DependencyProperty MediaStateProperty;
        public static DependencyProperty MediaPositionProperty;
        public static DependencyProperty MediaNaturalDurationProperty;
        public static DependencyProperty MediaPlayRateProperty;
        public static DependencyProperty TimelinePositionProperty;
        public static DependencyProperty WaveformData1Property;
        public static DependencyProperty WaveformData2Property;
        public static DependencyProperty DbGain1ChangingProperty;
        public static DependencyProperty DbGain2ChangingProperty;

        /// <summary>
        /// Every use in the class checks this for null first, so playback calls are skipped while
        /// no player is present.
        /// </summary>
        private IMediaPlayer mediaPlayer;

        /// <summary>
        /// Created here so the first InitPositionTimer reuses it. DisposePositionTimer sets it to
        /// null, and the next Loaded creates a new one. It also serves as the lock object for
        /// position updates.
        /// </summary>
        DispatcherTimer positionTimer = new DispatcherTimer();
        /// <summary>
        /// True only while tickCallback writes the player's position into MediaPosition.
        /// </summary>
        bool isMediaPositionSetByTimer;

        /// <summary>
        /// PlayRateDefaultIndex 7 selects 1.0. The list ends at 4.0 at index 11, and
        /// DecreasePlayRate and IncreasePlayRate stop at indices 0 and 11.
        /// </summary>
        static int PlayRateDefaultIndex = 7;
        static double[] PlayRateOptions = new double[] { 0.0, 0.1, 0.2, 0.3, 0.4, 0.5, 0.7, 1.0, 1.4, 2.0, 2.8, 4.0 };

        static MediaPlayerControl()
        {
            CurrentProjectProperty = DependencyProperty.Register("CurrentProject", typeof(IXRERAViewModel.ProjectItemModel), typeof(MediaPlayerControl), new PropertyMetadata(null, new PropertyChangedCallback(CurrentProjectPropertyChanged)));
            // MediaSource1 and MediaSource2 share one callback, so changing either one sends a
            // Load message.
            MediaSource1Property = DependencyProperty.Register("MediaSource1", typeof(IXRERAViewModel.MediaItemModel), typeof(MediaPlayerControl), new PropertyMetadata(null, new PropertyChangedCallback(MediaSourcePropertyChanged)));
            MediaSource2Property = DependencyProperty.Register("MediaSource2", typeof(IXRERAViewModel.MediaItemModel), typeof(MediaPlayerControl), new PropertyMetadata(null, new PropertyChangedCallback(MediaSourcePropertyChanged)));
            AudioSourcesProperty = DependencyProperty.Register("AudioSources", typeof(IXRERAViewModel.MediaItemModel[]), typeof(MediaPlayerControl));
            VideoSourcesProperty = DependencyProperty.Register("VideoSources", typeof(IXRERAViewModel.MediaItemModel[]), typeof(MediaPlayerControl));

            // MediaState uses framework metadata with BindsTwoWayByDefault off, so bindings to it
            // are one-way unless they set Mode. It has no change callback.
            FrameworkPropertyMetadata mediaStateMetadata = new FrameworkPropertyMetadata();
            mediaStateMetadata.BindsTwoWayByDefault = false;
            MediaStateProperty = DependencyProperty.Register("MediaState", typeof(MediaState), typeof(MediaPlayerControl), mediaStateMetadata);

            // The position starts at zero. Its callback seeks the player and asks for a waveform
            // update.
            MediaPositionProperty = DependencyProperty.Register("MediaPosition", typeof(TimeSpan), typeof(MediaPlayerControl), new PropertyMetadata(new TimeSpan(0), new PropertyChangedCallback(MediaPositionPropertyChanged)));
            MediaNaturalDurationProperty = DependencyProperty.Register("MediaNaturalDuration", typeof(Duration), typeof(MediaPlayerControl));
            // The default of 1.0 matches PlayRateOptions[7].
            MediaPlayRateProperty = DependencyProperty.Register("MediaPlayRate", typeof(double), typeof(MediaPlayerControl), new PropertyMetadata(1.0, new PropertyChangedCallback(MediaPlayRateChanged)));
            TimelinePositionProperty = DependencyProperty.Register("TimelinePosition", typeof(TimeSpan), typeof(MediaPlayerControl), new PropertyMetadata(new TimeSpan(0), new PropertyChangedCallback(TimelinePositionPropertyChanged)));
            WaveformData1Property = DependencyProperty.Register("WaveformData1", typeof(IXRERA.WaveformControl.WaveformItemModel), typeof(MediaPlayerControl), new PropertyMetadata(null, new PropertyChangedCallback(WaveformData1PropertyChanged)));
            WaveformData2Property = DependencyProperty.Register("WaveformData2", typeof(IXRERA.WaveformControl.WaveformItemModel), typeof(MediaPlayerControl), new PropertyMetadata(null, new PropertyChangedCallback(WaveformData2PropertyChanged)));
            // These are plain flags with no callback; Loaded binds them two-way to the bins'
            // gain_dB_changing.
            DbGain1ChangingProperty = DependencyProperty.Register("DbGain1Changing", typeof(bool), typeof(MediaPlayerControl));
            DbGain2ChangingProperty = DependencyProperty.Register("DbGain2Changing", typeof(bool), typeof(MediaPlayerControl));
        }
    }
}
