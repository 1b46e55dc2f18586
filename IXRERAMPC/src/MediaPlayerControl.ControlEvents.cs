/*
 * Manages the control's lifetime and its direct UI input. Loaded wires the player's
 * PropertyChanged, initializes the player, starts a 100 ms position timer, registers messenger
 * handlers, resets state and play rate, and binds the two gain-dragging flags to the view model.
 * UnloadControl is reached from Unloaded or from dispatcher shutdown and undoes that setup. The
 * timer copies the player's position into MediaPosition with isMediaPositionSetByTimer raised, so
 * the change callback does not seek the player back to the position it just reported. Slider and
 * button handlers edit gain and zoom on the current project's view model and request forced
 * waveform redraws.
 */
using IXRERA.WaveformControl;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using IXRERAViewModel;
using IXRERA.MPC;

namespace IXRERA.MPC
{
    /// <summary>
    /// Interaction logic for MediaPlayerControl.xaml
    /// </summary>
    public partial class MediaPlayerControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// The shutdown handler is subscribed here as well as in Loaded. Unloaded removes it, so
        /// cleanup through UnloadControl can come from either Unloaded or dispatcher shutdown.
        /// </summary>
        public MediaPlayerControl()
        {
            InitializeComponent();
            this.Loaded += LoadedEventHandler = new RoutedEventHandler(MediaPlayerControl_Loaded);
            this.Unloaded += UnloadedEventHandler = new RoutedEventHandler(MediaPlayerControl_Unloaded);
            this.Dispatcher.ShutdownStarted += ShutdownStartedEventHandler = new EventHandler(Dispatcher_ShutdownStarted);
        }

        ~MediaPlayerControl()
        {
        }

        /// <summary>
        /// These delegates are kept in fields so the same instances can be removed later.
        /// ShutdownStartedEventHandler is removed in both Loaded and Unloaded.
        /// </summary>
        RoutedEventHandler LoadedEventHandler;
        RoutedEventHandler UnloadedEventHandler;
        EventHandler ShutdownStartedEventHandler;

        #region Control Methods

        void MediaPlayerControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Removing before adding leaves exactly one subscription. This holds whether or not
            // the constructor's subscription is still attached, for example on a second Loaded
            // after Unloaded removed it. Removing a delegate that is not attached does nothing.
            this.Dispatcher.ShutdownStarted -= ShutdownStartedEventHandler;
            this.Dispatcher.ShutdownStarted += ShutdownStartedEventHandler;
            if (mediaPlayer != null)
            {
                // Forwards the player's MediaNaturalDuration changes into the dependency property.
                // UnloadControl detaches it with a new delegate for the same method and target,
                // which compares equal, so that removal matches this one.
                mediaPlayer.PropertyChanged += new PropertyChangedEventHandler(mediaPlayer_PropertyChanged);
                mediaPlayer.InitPlayer();
            }

            InitPositionTimer();

            RegisterMessageHandlers();

            // Index 7 of PlayRateOptions is 1.0, so each load starts at normal speed with
            // CurrentPlayRateIndex and MediaPlayRate in step.
            CurrentPlayRateIndex = PlayRateDefaultIndex;
            this.MediaState = MediaState.Close;
            this.MediaPlayRate = PlayRateOptions[PlayRateDefaultIndex];

            // The binding's Source is this control and its path runs through CurrentProject.
            // DbGain1Changing is therefore pushed two-way into the current media bin's
            // gain_dB_changing and follows CurrentProject when it changes. The path passed to the
            // constructor is replaced by the Path assignment.
            Binding dbGain1ChangingBinding = new Binding("DbGain1Changing");
            dbGain1ChangingBinding.Path = new PropertyPath("CurrentProject.CurrentMediaBin.gain_dB_changing");
            dbGain1ChangingBinding.Source = this;
            dbGain1ChangingBinding.Mode = BindingMode.TwoWay;
            BindingOperations.SetBinding(this, DbGain1ChangingProperty, dbGain1ChangingBinding);

            // Same two-way link as above, but to the second media bin's gain_dB_changing.
            Binding dbGain2ChangingBinding = new Binding("DbGain2Changing");
            dbGain2ChangingBinding.Path = new PropertyPath("CurrentProject.CurrentMediaBin2.gain_dB_changing");
            dbGain2ChangingBinding.Source = this;
            dbGain2ChangingBinding.Mode = BindingMode.TwoWay;
            BindingOperations.SetBinding(this, DbGain2ChangingProperty, dbGain2ChangingBinding);
        }

        void MediaPlayerControl_Unloaded(object sender, RoutedEventArgs e)
        {
            this.Dispatcher.ShutdownStarted -= ShutdownStartedEventHandler;
            UnloadControl();
        }

        void Dispatcher_ShutdownStarted(object sender, EventArgs e)
        {
            UnloadControl();
        }

        /// <summary>
        /// Order matters. The state goes to Close first, then messenger handlers and the timer are
        /// stopped, so no message or tick drives the player after FinalizePlayer. The
        /// PropertyChanged handler is detached last.
        /// </summary>
        void UnloadControl()
        {
            this.MediaState = MediaState.Close;

            UnregisterMessageHandlers();

            DisposePositionTimer();

            if (mediaPlayer != null)
            {
                mediaPlayer.FinalizePlayer();
                mediaPlayer.PropertyChanged -= new PropertyChangedEventHandler(mediaPlayer_PropertyChanged);
            }
        }

        /// <summary>
        /// Only MediaNaturalDuration is copied and other property names are ignored. The sender is
        /// cast to IMediaPlayer, so this handler expects to be attached to a player.
        /// </summary>
        void mediaPlayer_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "MediaNaturalDuration":
                    this.MediaNaturalDuration = (sender as IMediaPlayer).MediaNaturalDuration;
                    break;
                default:
                    break;
            }
        }

        private void RegisterMessageHandlers()
        {
            // These are registered without a token, so any MediaActionMessage or
            // WaveformSizeChangedMessage sent on the default messenger reaches this control.
            // Project-scoped timeline messages are registered separately, whenever CurrentProject
            // changes.
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<Messages.MediaActionMessage>(
                this,
                new Action<IXRERA.MPC.Messages.MediaActionMessage>(this.HandleMediaPlayerMessage));
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<Messages.WaveformSizeChangedMessage>(
                this,
                new Action<IXRERA.MPC.Messages.WaveformSizeChangedMessage>(HandleMediaPlayerWaveformSizeChanged));
        }

        private void UnregisterMessageHandlers()
        {
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Unregister<Messages.MediaActionMessage>(
                this,
                new Action<IXRERA.MPC.Messages.MediaActionMessage>(this.HandleMediaPlayerMessage));
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Unregister<Messages.WaveformSizeChangedMessage>(
                this,
                new Action<IXRERA.MPC.Messages.WaveformSizeChangedMessage>(HandleMediaPlayerWaveformSizeChanged));
        }


        private void DisposePositionTimer()
        {
            // Stopping the timer and nulling it lets the next InitPositionTimer create a fresh
            // timer.
            if (positionTimer != null)
            {
                positionTimer.Stop();
                positionTimer = null;
            }
        }

        /// <summary>
        /// Reuses the existing timer if there is one, since the field starts with one, and sets a
        /// 100 ms interval. The Tick handler is added on every call.
        /// </summary>
        private void InitPositionTimer()
        {
            if (positionTimer == null)
            {
                positionTimer = new DispatcherTimer();
            }
            positionTimer.Interval = TimeSpan.FromMilliseconds(100);
            positionTimer.Tick += new EventHandler(tickCallback);
            positionTimer.Start();
        }

        void tickCallback(object sender, EventArgs e)
        {
            // DispatcherTimer ticks on the UI thread. Setting MediaPosition below fires
            // MediaPositionPropertyChanged, which locks the same object. Monitor locks are
            // reentrant, so that nested lock on the same thread does not block.
            lock (positionTimer)
            {
                // Comparing first means an unchanged position, as while paused, raises no change
                // callback and no waveform update request.
                if (mediaPlayer != null && MediaPosition != mediaPlayer.MediaPosition)
                {
                    // The flag tells MediaPositionPropertyChanged that this value came from the
                    // player, so the player is not sought again. It is cleared right away so that
                    // positions set by anything else still seek.
                    isMediaPositionSetByTimer = true;
                    MediaPosition = mediaPlayer.MediaPosition;
                    isMediaPositionSetByTimer = false;
                }
            }
        }
        #endregion

        #region Slider handling
        /// <summary>
        /// Drag start and end toggle the flag bound to the matching bin's gain_dB_changing. Sliders
        /// other than the two gain sliders are ignored.
        /// </summary>
        void sliderDragStarted(object sender, DragStartedEventArgs e)
        {
            if (sender as Slider == this.sliderDbGain1)
            {
                DbGain1Changing = true;
            }
            else if (sender as Slider == this.sliderDbGain2)
            {
                DbGain2Changing = true;
            }
        }

        void sliderDragCompleted(object sender, DragCompletedEventArgs e)
        {
            if (sender as Slider == this.sliderDbGain1)
            {
                DbGain1Changing = false;
            }
            else if (sender as Slider == this.sliderDbGain2)
            {
                DbGain2Changing = false;
            }
        }

        /// <summary>
        /// Value changes redraw at once, bypassing the distance check in UpdateMediaPlayerWaveform.
        /// </summary>
        void sliderDbGain1_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateMediaPlayerWaveform(true);
        }

        void sliderDbGain2_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateMediaPlayerWaveform(true);
        }

        void sliderWaveformZoom_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateMediaPlayerWaveform(true);
        }

        /// <summary>
        /// Steps the gain by 1 dB. No range is enforced in this method.
        /// </summary>
        private void buttonDbGain1Increase_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentProject != null)
            {
                CurrentProject.CurrentMediaBin.gain_dB += 1;
            }
        }

        private void buttonDbGain1Decrease_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentProject != null)
            {
                CurrentProject.CurrentMediaBin.gain_dB -= 1;
            }
        }

        private void buttonDbGain2Increase_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentProject != null)
            {
                CurrentProject.CurrentMediaBin2.gain_dB += 1;
            }
        }

        private void buttonDbGain2Decrease_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentProject != null)
            {
                CurrentProject.CurrentMediaBin2.gain_dB -= 1;
            }
        }

        /// <summary>
        /// The zoom buttons reach the project through CurrentMediaBin.ParentProject, and only
        /// CurrentProject is null-checked, so CurrentMediaBin must be set. Example: zoom 2.9, step
        /// 0.2 and max 3.0 give 3.1, which is clamped to 3.0.
        /// </summary>
        private void buttonWaveformZoomIn_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentProject != null)
            {
                double newZoomValue = CurrentProject.CurrentMediaBin.ParentProject.WaveformZoom + CurrentProject.CurrentMediaBin.ParentProject.WaveformZoomStep;
                if (newZoomValue > CurrentProject.CurrentMediaBin.ParentProject.WaveformZoomMax)
                {
                    newZoomValue = CurrentProject.CurrentMediaBin.ParentProject.WaveformZoomMax;
                }

                CurrentProject.CurrentMediaBin.ParentProject.WaveformZoom = newZoomValue;
            }
        }

        /// <summary>
        /// Mirror of zoom-in, clamped at WaveformZoomMin. Example: zoom 0.1, step 0.2 and min 0
        /// give −0.1, which is clamped to 0.
        /// </summary>
        private void buttonWaveformZoomOut_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentProject != null)
            {
                double newZoomValue = CurrentProject.CurrentMediaBin.ParentProject.WaveformZoom - CurrentProject.CurrentMediaBin.ParentProject.WaveformZoomStep;
                if (newZoomValue < CurrentProject.CurrentMediaBin.ParentProject.WaveformZoomMin)
                {
                    newZoomValue = CurrentProject.CurrentMediaBin.ParentProject.WaveformZoomMin;
                }

                CurrentProject.CurrentMediaBin.ParentProject.WaveformZoom = newZoomValue;
            }
        }

        /// <summary>
        /// Runs in the tunneling preview phase and resets the gain to 0 dB. Marking the event
        /// handled stops further routing, so the slider does not act on the double click.
        /// </summary>
        private void sliderDbGain1_PreviewMouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (CurrentProject != null)
            {
                CurrentProject.CurrentMediaBin.gain_dB = 0;
                e.Handled = true;
            }
        }

        private void sliderDbGain2_PreviewMouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (CurrentProject != null)
            {
                CurrentProject.CurrentMediaBin2.gain_dB = 0;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Resets zoom to the project's default directly on CurrentProject, not through the media
        /// bin.
        /// </summary>
        private void sliderWaveformZoom_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (CurrentProject != null)
            {
                CurrentProject.WaveformZoom = CurrentProject.WaveformZoomDefault;
                e.Handled = true;
            }
        }
        #endregion
    }
}
