/*
 * Adapts a WPF MediaElement to IMediaPlayer: playback calls and the position pass straight through
 * to the element, while Load records the sources and mode but hands only the first source to the
 * element. InitPlayer wires the element's Loaded, MediaOpened and MediaEnded events and
 * FinalizePlayer unwires them, so InitPlayer must run before those events are needed. Each handler
 * re-raises a matching MediaPlayerControl routed event on the element, and opening media also
 * raises a change notification for the duration.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace IXRERA.MPC
{
    class MediaElementPlayer : IMediaPlayer, System.ComponentModel.INotifyPropertyChanged
    {
        private MediaElement mediaElement;

        public MediaElementPlayer(MediaElement mediaElement)
        {
            this.mediaElement = mediaElement;
        }

        #region Implements IMediaplayer interface

        public bool TwoUpMode
        {
            get;
            set;
        }

        public Uri MediaSource1
        {
            get;
            set;
        }

        public Uri MediaSource2
        {
            get;
            set;
        }

        public Uri[] AudioSources
        {
            get;
            set;
        }

        public System.TimeSpan MediaPosition
        {
            get
            {
                return mediaElement.Position;
            }
            set
            {
                mediaElement.Position = value;
            }
        }

        public System.Windows.Duration MediaNaturalDuration
        {
            get
            {
                return mediaElement.NaturalDuration;
            }
            // The assigned value is discarded, so setting this only notifies listeners, who then
            // read the live duration from the element through the getter.
            set
            {
                NotifyPropertyChanged("MediaNaturalDuration");
            }
        }

        public void InitPlayer()
        {
            AttachMediaElementEventHandler();
        }

        public void FinalizePlayer()
        {
            DetachMediaElementEventHandler();
        }

        public void Load(Uri mediaSource1, Uri mediaSource2, Uri[] audioSources, bool twoUpMode)
        {
            TwoUpMode = twoUpMode;
            MediaSource1 = mediaSource1;
            MediaSource2 = mediaSource2;
            AudioSources = audioSources;
            // MediaSource2 and AudioSources are only kept in properties, and the element plays
            // MediaSource1 whatever TwoUpMode holds.
            mediaElement.Source = MediaSource1;
        }

        public void Play()
        {
            mediaElement.Play();
        }

        public void Pause()
        {
            mediaElement.Pause();
        }

        public void Stop()
        {
            mediaElement.Stop();
        }

        #endregion
        #region Implements INotifyPropertyChanged interface
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(info));
            }
        }

        private void AttachMediaElementEventHandler()
        {
            mediaElement.MediaOpened += new RoutedEventHandler(mediaElement_MediaOpened);
            mediaElement.MediaEnded += new RoutedEventHandler(mediaElement_MediaEnded);
            mediaElement.Loaded += new RoutedEventHandler(mediaElement_Loaded);
        }

        /// <summary>
        /// Starts the element and pauses it at once, leaving it paused when PlayerLoadedEvent is
        /// raised; the routed event uses the element as its source.
        /// </summary>
        void mediaElement_Loaded(object sender, RoutedEventArgs e)
        {
            MediaElement me = sender as MediaElement;
            me.Play();
            me.Pause();
            me.RaiseEvent(new RoutedEventArgs(MediaPlayerControl.PlayerLoadedEvent, sender));
        }

        void mediaElement_MediaOpened(object sender, RoutedEventArgs e)
        {
            MediaElement me = sender as MediaElement;
            // Assigns the element's own duration back to itself, which serves only to fire the
            // MediaNaturalDuration change notification once the opened media's duration is known.
            MediaNaturalDuration = me.NaturalDuration;

            me.RaiseEvent(new RoutedEventArgs(MediaPlayerControl.PlayerMediaOpenedEvent, sender));
        }

        void mediaElement_MediaEnded(object sender, RoutedEventArgs e)
        {
            MediaElement me = sender as MediaElement;

            me.RaiseEvent(new RoutedEventArgs(MediaPlayerControl.PlayerMediaEndedEvent, sender));
        }

        private void DetachMediaElementEventHandler()
        {
            // Removal with fresh delegate instances works because delegates compare equal by
            // target and method. Until this runs, the element keeps this player referenced through
            // its handlers and keeps forwarding events.
            mediaElement.Loaded -= new RoutedEventHandler(mediaElement_Loaded);
            mediaElement.MediaEnded -= new RoutedEventHandler(mediaElement_MediaEnded);
            mediaElement.MediaOpened -= new RoutedEventHandler(mediaElement_MediaOpened);
        }
        #endregion
    }
}
