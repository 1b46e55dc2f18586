/*
 * Holds the CLR wrappers, change callbacks and routed events behind the dependency properties.
 * Changing CurrentProject moves the control's project-scoped messenger registrations from the old
 * project's Source token to the new one and reads the new playhead into TimelinePosition.
 * MediaPosition changes seek the player unless they came from the position timer, and both
 * position properties request waveform updates. Setting WaveformData1 or WaveformData2 writes the
 * current zoom window and playhead into the given model and draws it onto its canvas, or clears
 * the canvas when the value is null.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Threading;
using IXRERAViewModel;

namespace IXRERA.MPC
{
    /// <summary>
    /// Interaction logic for MediaPlayerControl.xaml
    /// </summary>
    public partial class MediaPlayerControl : System.Windows.Controls.UserControl
    {
        #region ヘルパメソッド
        /// <summary>
        /// In this static callback, source is cast to the control and then used without a null
        /// check.
        /// </summary>
        static void CurrentProjectPropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            var thisControl = source as MediaPlayerControl;

            // Track, Clip Item変更(Select)MessageHandle unregister/register
            var oldValue = e.OldValue as ProjectItemModel;
            var newValue = e.NewValue as ProjectItemModel;

            // Registrations use the project's Source as the token, so only messages sent with that
            // token reach this control. The old set is removed before the new one is added, which
            // leaves handlers for one project at a time.
            if (oldValue != null)
            {
                GalaSoft.MvvmLight.Messaging.Messenger.Default.Unregister<TimelineControl.Messages.ClipMoveMessage>(
                    thisControl,
                    oldValue.Source,
                    thisControl.HandleClipMoveMessage);
                // Resetting the drawn position to zero makes the next non-forced update measure
                // its distance from zero.
                thisControl.m_waveformTimelinePositionDrawn = new TimeSpan(0);

                GalaSoft.MvvmLight.Messaging.Messenger.Default.Unregister<TimelineControl.Messages.TrackSelectMessage>(
                    thisControl,
                    oldValue.Source,
                    thisControl.HandleTrackSelectMessage);
                GalaSoft.MvvmLight.Messaging.Messenger.Default.Unregister<TimelineControl.Messages.MediaPrepCompletedMessage>(
                    thisControl,
                    oldValue.Source,
                    thisControl.HandleMediaPrepCompletedMessage);
                GalaSoft.MvvmLight.Messaging.Messenger.Default.Unregister<TimelineControl.Messages.TimelinePositionChanged>(
                    thisControl,
                    oldValue.Source,
                    thisControl.HandlePositionChangedMessage);
                GalaSoft.MvvmLight.Messaging.Messenger.Default.Unregister<TimelineControl.Messages.SyncStateChanged>(
                    thisControl,
                    oldValue.Source,
                    thisControl.HandleSyncStateChangedMessage);
            }

            if (newValue != null)
            {
                GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<TimelineControl.Messages.ClipMoveMessage>(
                    thisControl,
                    newValue.Source,
                    thisControl.HandleClipMoveMessage);
                thisControl.m_waveformTimelinePositionDrawn = new TimeSpan(0);

                GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<TimelineControl.Messages.TrackSelectMessage>(
                    thisControl,
                    newValue.Source,
                    thisControl.HandleTrackSelectMessage);
                GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<TimelineControl.Messages.MediaPrepCompletedMessage>(
                    thisControl,
                    newValue.Source,
                    thisControl.HandleMediaPrepCompletedMessage);
                GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<TimelineControl.Messages.TimelinePositionChanged>(
                    thisControl,
                    newValue.Source,
                    thisControl.HandlePositionChangedMessage);
                GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<TimelineControl.Messages.SyncStateChanged>(
                    thisControl,
                    newValue.Source,
                    thisControl.HandleSyncStateChangedMessage);


                // Seconds are converted to milliseconds and cast to int, so 12.3456 s becomes
                // 12345 ms. Assigning TimelinePosition fires its callback, which requests a redraw
                // if the move passes the threshold.
                thisControl.TimelinePosition = new TimeSpan(0, 0, 0, 0, (int)(newValue.TimelineModel.PlayHeadPositionSeconds * 1000));
            }

        }


        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
        public IXRERAViewModel.ProjectItemModel CurrentProject
        {
            get { return (IXRERAViewModel.ProjectItemModel)GetValue(CurrentProjectProperty); }
            set { SetValue(CurrentProjectProperty, value); }
        }

        static void MediaSourcePropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            // The message carries no link to the control or to which source changed. Every
            // recipient of MediaActionMessage on the default messenger therefore runs
            // LoadMediaPlayer, and setting both sources sends two Load messages.
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Send<IXRERA.MPC.Messages.MediaActionMessage>(new IXRERA.MPC.Messages.MediaActionMessage(IXRERA.MPC.MediaAction.Load));
        }

        public IXRERAViewModel.MediaItemModel MediaSource1
        {
            get { return (IXRERAViewModel.MediaItemModel)GetValue(MediaSource1Property); }
            set { SetValue(MediaSource1Property, value); }
        }
        public IXRERAViewModel.MediaItemModel MediaSource2
        {
            get { return (IXRERAViewModel.MediaItemModel)GetValue(MediaSource2Property); }
            set { SetValue(MediaSource2Property, value); }
        }
        public IXRERAViewModel.MediaItemModel[] AudioSources
        {
            get { return (IXRERAViewModel.MediaItemModel[])GetValue(AudioSourcesProperty); }
            set { SetValue(AudioSourcesProperty, value); }
        }
        public IXRERAViewModel.MediaItemModel[] VideoSources
        {
            get { return (IXRERAViewModel.MediaItemModel[])GetValue(VideoSourcesProperty); }
            set { SetValue(VideoSourcesProperty, value); }
        }

        public MediaState MediaState
        {
            get { return (MediaState)GetValue(MediaStateProperty); }
            set { SetValue(MediaStateProperty, value); }
        }

        public TimeSpan MediaPosition
        {
            get { return (TimeSpan)GetValue(MediaPositionProperty); }
            set { SetValue(MediaPositionProperty, value); }
        }

        public Duration MediaNaturalDuration
        {
            get { return (Duration)GetValue(MediaNaturalDurationProperty); }
            set { SetValue(MediaNaturalDurationProperty, value); }
        }

        static void MediaPositionPropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            var thisControl = source as MediaPlayerControl;
            // Locks the same object that tickCallback locks, so position writes from the timer and
            // from elsewhere do not interleave.
            lock (thisControl.positionTimer)
            {
                // A position that came from the timer is not written back to the player; any other
                // new value seeks it.
                if (thisControl.mediaPlayer != null && !thisControl.isMediaPositionSetByTimer)
                {
                    thisControl.mediaPlayer.MediaPosition = (TimeSpan)e.NewValue;
                }

                // The non-forced update measures TimelinePosition, not MediaPosition. It redraws
                // only if the timeline has moved past the threshold since the last draw.
                thisControl.UpdateMediaPlayerWaveform();
            }
        }

        static void MediaPlayRateChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            var thisControl = source as MediaPlayerControl;
            thisControl.MediaPlayRate = (double)e.NewValue;
        }

        public double MediaPlayRate
        {
            get { return (double)GetValue(MediaPlayRateProperty); }
            set { SetValue(MediaPlayRateProperty, value); }
        }

        static void TimelinePositionPropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            var thisControl = source as MediaPlayerControl;
            // Every TimelinePosition change requests a redraw, subject to the distance threshold.
            thisControl.UpdateMediaPlayerWaveform();
        }

        public TimeSpan TimelinePosition
        {
            get { return (TimeSpan)GetValue(TimelinePositionProperty); }
            set { SetValue(TimelinePositionProperty, value); }
        }

        /// <summary>
        /// Created by whichever runs first, the waveform-data callback or the redraw helper, then
        /// kept and used by both.
        /// </summary>
        IXRERA.WaveformControl.WELSATROWaveformView WaveformView1 { get; set; }

        IXRERA.WaveformControl.WELSATROWaveformView WaveformView2 { get; set; }

        static void WaveformDataPropertyChangedHelper(
            MediaPlayerControl thisControl,
            System.Windows.Controls.Canvas waveformDisplay,
            IXRERA.WaveformControl.WaveformItemModel waveformData,
            IXRERA.WaveformControl.WELSATROWaveformView waveformView)
        {
            // Null data clears the canvas and leaves the view's previous WaveformData in place.
            if (waveformData == null)
            {
                waveformDisplay.Children.Clear();
                return;
            }

            IXRERAViewModel.IXRERAViewModelRoot root = thisControl.DataContext as IXRERAViewModel.IXRERAViewModelRoot;
            if (root == null)
            {
                return;
            }

            var currentProject = root.CurrentProject;
            if (currentProject == null)
            {
                return;
            }
            // Uses the same rule as the redraw helper: the window is 10 to the power of minus
            // WaveformZoom. The incoming model is modified in place before it is handed to the
            // view.
            double timeWindowSeconds = Math.Pow(10, -currentProject.WaveformZoom);
            waveformData.timeWindow = CMTimeManaged.CMTime.CMTimeMakeWithSeconds(timeWindowSeconds, 10000);
            waveformData.playheadPosition = CMTimeManaged.CMTime.CMTimeMakeWithSeconds(thisControl.TimelinePosition.TotalSeconds, 10000);

            waveformView.WaveformData = waveformData;
            waveformView.drawRect(waveformDisplay);
        }

        static void WaveformData1PropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            var thisControl = source as MediaPlayerControl;
            var waveformDisplay = thisControl.waveformDisplay1;
            var waveformData = e.NewValue as IXRERA.WaveformControl.WaveformItemModel;

            // Ensures WaveformView1 exists before the shared helper runs, even when the new value
            // is null.
            if (thisControl.WaveformView1 == null)
            {
                thisControl.WaveformView1 = new IXRERA.WaveformControl.WELSATROWaveformView();
            }
            var waveformView = thisControl.WaveformView1;

            WaveformDataPropertyChangedHelper(thisControl, waveformDisplay, waveformData, waveformView);
        }

        public IXRERA.WaveformControl.WaveformItemModel WaveformData1
        {
            get { return (IXRERA.WaveformControl.WaveformItemModel)GetValue(WaveformData1Property); }
            set { SetValue(WaveformData1Property, value); }
        }

        static void WaveformData2PropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            var thisControl = source as MediaPlayerControl;
            var waveformDisplay = thisControl.waveformDisplay2;
            var waveformData = e.NewValue as IXRERA.WaveformControl.WaveformItemModel;

            if (thisControl.WaveformView2 == null)
            {
                thisControl.WaveformView2 = new IXRERA.WaveformControl.WELSATROWaveformView();
            }
            var waveformView = thisControl.WaveformView2;

            WaveformDataPropertyChangedHelper(thisControl, waveformDisplay, waveformData, waveformView);
        }

        public IXRERA.WaveformControl.WaveformItemModel WaveformData2
        {
            get { return (IXRERA.WaveformControl.WaveformItemModel)GetValue(WaveformData2Property); }
            set { SetValue(WaveformData2Property, value); }
        }

        /// <summary>
        /// Set during gain slider drags and bound two-way in Loaded.
        /// </summary>
        public bool DbGain1Changing
        {
            get { return (bool)GetValue(DbGain1ChangingProperty); }
            set { SetValue(DbGain1ChangingProperty, value); }
        }

        public bool DbGain2Changing
        {
            get { return (bool)GetValue(DbGain2ChangingProperty); }
            set { SetValue(DbGain2ChangingProperty, value); }
        }

        public event RoutedEventHandler PlayerLoaded
        {
            add { AddHandler(PlayerLoadedEvent, value); }
            remove { RemoveHandler(PlayerLoadedEvent, value); }
        }

        public event RoutedEventHandler PlayerMediaOpened
        {
            add { AddHandler(PlayerMediaOpenedEvent, value); }
            remove { RemoveHandler(PlayerMediaOpenedEvent, value); }
        }

        public event RoutedEventHandler PlayerMediaEnded
        {
            add { AddHandler(PlayerMediaEndedEvent, value); }
            remove { RemoveHandler(PlayerMediaEndedEvent, value); }
        }

        public event RoutedEventHandler WaveformSizeChanged
        {
            add { AddHandler(WaveformSizeChangedEvent, value); }
            remove { RemoveHandler(WaveformSizeChangedEvent, value); }
        }

        /// <summary>
        /// These are bubbling routed events. Their registered names carry an Event suffix, unlike
        /// the CLR event wrappers above.
        /// </summary>
        public static readonly RoutedEvent PlayerLoadedEvent = EventManager.RegisterRoutedEvent("PlayerLoadedEvent", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MediaPlayerControl));
        public static readonly RoutedEvent PlayerMediaOpenedEvent = EventManager.RegisterRoutedEvent("PlayerMediaOpenedEvent", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MediaPlayerControl));
        public static readonly RoutedEvent PlayerMediaEndedEvent = EventManager.RegisterRoutedEvent("PlayerMediaEndedEvent", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MediaPlayerControl));
        public static readonly RoutedEvent WaveformSizeChangedEvent = EventManager.RegisterRoutedEvent("WaveformSizeChangedEvent", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MediaPlayerControl));

        #endregion

    }
}
