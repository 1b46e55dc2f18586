/*
 * Keeps the view-model for one timeline track backed by a media bin, holding the track's clip
 * segments and passing the timeline's scale down to them. Name, media type, mute state, gain and
 * frame rate are read from and written to the bin. Gain changes reported by the bin are pushed
 * into every segment so their waveforms are redrawn. Gain can also be changed through undoable
 * command handlers that write a new or previous value to the bin, and a changing flag records the
 * gain when an edit starts.
 */
using GalaSoft.MvvmLight;
using System.Collections.ObjectModel;
using System.Linq;
using WELSATROModel.Interfaces;
using System.ComponentModel;
using UndoRedoFramework;

namespace TimelineControl
{
    public class TimelineTrack : GalaSoft.MvvmLight.ViewModelBase
    {
        public IPDNMediaBin associatedBin { get; set; }

        public UndoRedoFramework.UndoableDelegateCommand<DbGainCommandArgs, DbGainCommandArgs> ChangeDbGainCommand { get; set; }

        public TimelineViewModel Parent { get; internal set; }
        /// <summary>
        /// Default bounds for the gain control in dB, exposed and changed through Gain_Db_Max and
        /// Gain_Db_Min.
        /// </summary>
        double dbGainMax = 24;
        double dbGainMin = -40;
        
        /// <summary>
        /// Carries the new and previous gain for the undoable gain command, so undo can restore
        /// DbGainPrev.
        /// </summary>
        public class DbGainCommandArgs
        {
            public double DbGainNew { get; set; }
            public double DbGainPrev { get; set; }
        }

        DbGainCommandArgs gainCommandArgs;
        

        /// <summary>
        /// Subscribes to the bin's PropertyChanged directly, so the bin keeps a reference to this
        /// track while subscribed. Segments starts empty and is filled by the caller.
        /// </summary>
        public TimelineTrack(IPDNMediaBin bin, TimelineViewModel parent)
        {
            this.Parent = parent;

            this.associatedBin = bin;
            Segments = new ObservableCollection<TimelineSegment>();

            associatedBin.PropertyChanged += OnMediaBinPropertyChanged;
        }

        /// <summary>
        /// Ignores senders that are not media bins. On a Gain_dB change it copies the bin's gain
        /// into each segment, which asks that segment to redraw, and raises the track's Gain_Db
        /// notification once per segment; with no segments nothing is raised.
        /// </summary>
        void OnMediaBinPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (false == sender is IPDNMediaBin)
                return;

            IPDNMediaBin bin = (IPDNMediaBin)sender;

            switch (e.PropertyName)
            {
                case "Gain_dB":
                    {
                        foreach (TimelineSegment segment in this.Segments)
                        {
                            segment.Gain_dB = bin.Gain_dB;
                            RaisePropertyChanged("Gain_Db");
                        }
                    }
                    break;
                default:
                    break;            
            }
        }
        
        //
        // bind from these within the Timeline
        //
        public string Name
        {
            get
            {
                return associatedBin.Name;
            }
            
        }

        //
        // media type binding
        //
        public bool IsAudio
        {
            get
            {
                return WELSATROMediaType.Audio == this.associatedBin.MediaType;
            }
        }
        public bool IsVideo
        {
            get
            {
                return WELSATROMediaType.Video == this.associatedBin.MediaType;
            }
        }

        public void BroadcastRename()
        {
            RaisePropertyChanged("Name");
        }

        //
        // media segments on a track
        //
        public ObservableCollection<TimelineSegment> Segments { get; set; }

        /// <summary>
        /// Comes from the owning TimelineViewModel, so every track shares one scale.
        /// </summary>
        public double PixelsPerSecond
        {
            get
            {
                return  Parent.PixelsPerSecond;
            }
        }

        /// <summary>
        /// Uses the bin frame rate, or the project's when the bin has none. Example: 48 px/s at 24
        /// fps gives 2 px per frame.
        /// </summary>
        public double PixelsPerFrame
        {
            get
            {
                double fps;
                fps = associatedBin.FrameRate == null ? associatedBin.Project.FrameRate : (double)associatedBin.FrameRate;
                return PixelsPerSecond / fps;
            }
        }

        //
        // mute/unmute bindings
        //
        public bool IsMute
        {
            get
            {
                return this.associatedBin.IsMute;
            }
            // Writes the bin's mute flag, notifies IsMute and the derived Opacity, then tells the
            // parent view-model which track changed.
            set
            {
                this.associatedBin.IsMute = value;
                RaisePropertyChanged("IsMute");
                RaisePropertyChanged("Opacity");
                this.Parent.ChildMuteStateChanged(this);
            }
        }

        /// <summary>
        /// Muted tracks are shown at 0.66 opacity and others fully opaque.
        /// </summary>
        public double Opacity
        {
            get
            {
                if (true == IsMute)
                {
                    return 0.66;
                }
                else
                {
                    return 1;
                }
            }
        }

        public double Gain_Db
        {
            get
            {
                {
                    return associatedBin.Gain_dB;
                }
            }
            // Pushes the value into each segment, whose setter also writes it to the bin and
            // requests a waveform redraw, then writes the bin and notifies Gain_Db.
            set
            {
                foreach (TimelineSegment trackSegment in this.Segments)
                {
                    trackSegment.Gain_dB = value;
                }
                {
                    associatedBin.Gain_dB = value;
                    RaisePropertyChanged("Gain_Db");
                }
            }
        }

        public DbGainCommandArgs PrepareChangeDbGain()
        {
            return gainCommandArgs;
        }

        /// <summary>
        /// Execute handler: applies DbGainNew to the bin, notifies Gain_Db and returns the same
        /// arguments unchanged.
        /// </summary>
        public DbGainCommandArgs ChangeDbGain(DbGainCommandArgs gains)
        {
            associatedBin.Gain_dB = gains.DbGainNew;
            RaisePropertyChanged("Gain_Db");
            return gains;
        }

        /// <summary>
        /// Undo handler: restores DbGainPrev to the bin and returns the same arguments unchanged.
        /// </summary>
        public DbGainCommandArgs UndoChangeDbGain(DbGainCommandArgs gains)
        {
            associatedBin.Gain_dB = gains.DbGainPrev;
            RaisePropertyChanged("Gain_Db");
            return gains;
        }


        double _gain_dB_prev = 0;
        bool _gain_dB_changing = false;

        public bool gain_dB_changing
        {
            get
            {
                return _gain_dB_changing;
            }
            // Setting true records the bin's current gain at the start of an edit; setting false
            // raises Gain_Db so bindings reread the final value.
            set
            {
                _gain_dB_changing = value;
                if (_gain_dB_changing)
                {
                    _gain_dB_prev = associatedBin.Gain_dB;
                }
                else
                    RaisePropertyChanged("Gain_Db");
            }
        }

        public double Gain_Db_Max
        {
            get
            {
                return dbGainMax;
            }
            set
            {
                dbGainMax = value;
                RaisePropertyChanged("Gain_Db_Max");
            }
        }

        public double Gain_Db_Min
        {
            get
            {
                return dbGainMin;
            }
            set
            {
                dbGainMin = value;
                RaisePropertyChanged("Gain_Db_Min");
            }
        }

        /// <summary>
        /// True when the project has any clips; callers must call TrackControlsVisibilityBroadcast
        /// after clips change, since nothing else notifies this property.
        /// </summary>
        public bool TrackControlsVisible
        {
            get
            {
                return (0 != this.associatedBin.Project.TotalClips());
            }
        }

        public void TrackControlsVisibilityBroadcast()
        {
            RaisePropertyChanged("TrackControlsVisible");
        }
    }
}
