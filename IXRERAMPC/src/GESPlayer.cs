/*
 * Stands in as an IMediaPlayer that keeps a Border host but does no media work. Its lifecycle,
 * load and playback methods have empty bodies, and its mode, sources, position and duration are
 * auto-properties that just hold what callers assign.
 */
using System;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows;


namespace IXRERA.MPC
{
    class GESPlayer : IMediaPlayer, INotifyPropertyChanged
    {
        private Border _hostWindow;

        /// <summary>
        /// Only stores the host; nothing else in the class reads it.
        /// </summary>
        public GESPlayer(Border HostWindow)
        {
            _hostWindow = HostWindow;
        }

        #region Implements IMediaPlayer


        public void InitPlayer()
        {
        }

        public void FinalizePlayer()
        {
        }

        public void Play()
        {
        }

        public void Pause()
        {
        }

        public void Stop()
        {
        }

        public void Load(Uri mediaSource1, Uri mediaSource2, Uri[] audioSources, bool twoUpMode)
        {
        }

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

        /// <summary>
        /// This value is not linked to any playback and changes only when a caller assigns it.
        /// </summary>
        public System.TimeSpan MediaPosition
        {
            get;
            set;
        }

        public System.Windows.Duration MediaNaturalDuration
        {
            get;
            set;
        }


        #endregion
        #region Implements INotifyPropertyChanged interface
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged with the given property name, and does nothing when no handler is
        /// attached.
        /// </summary>
        private void NotifyPropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }
        #endregion

    }
}
