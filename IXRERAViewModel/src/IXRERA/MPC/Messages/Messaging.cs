/*
 * Wraps a media command and a waveform resize event as MVVM Light messenger messages, each copying
 * its payload into a settable property.
 */
using System;
using GalaSoft.MvvmLight.Messaging;
using System.Windows;

namespace IXRERA.MPC.Messages
{
    public class MediaActionMessage : GenericMessage<MediaAction>
    {

        public MediaActionMessage(MediaAction action) : base(action)
        {
            // Set from the same argument as the base Content, but because it is settable it can
            // later differ from Content.
            this.Action = action;
        }

        public MediaAction Action { get; set; }

    }

    public class WaveformSizeChangedMessage : GenericMessage<RoutedEventArgs>
    {

        public WaveformSizeChangedMessage(RoutedEventArgs args) : base(args)
        {
            this.Args = args;
        }

        public RoutedEventArgs Args { get; set; }

    }

}
