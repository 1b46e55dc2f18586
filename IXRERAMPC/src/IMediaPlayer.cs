/*
 * Declares the contract for a media player with two video sources, separate audio sources, a
 * two-up flag, position and natural duration, and change notifications for these properties.
 */
using System;
using System.Windows;

namespace IXRERA.MPC
{
    using System.ComponentModel;

    internal interface IMediaPlayer : INotifyPropertyChanged
    {
        bool TwoUpMode { get; set; }

        Uri MediaSource1 { get; set; }

        Uri MediaSource2 { get; set; }

        Uri[] AudioSources { get; set; }

        TimeSpan MediaPosition { get; set; }

        Duration MediaNaturalDuration { get; set; }

        void InitPlayer();

        void FinalizePlayer();

        void Load(Uri mediaSource1, Uri mediaSource2, Uri[] audioSources, bool twoUpMode);

        void Play();

        void Pause();

        void Stop();
    }
}
