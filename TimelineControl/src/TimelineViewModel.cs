/*
 * Runs a timeline ruler and playhead for one project. It turns seconds, pixels and frames into
 * each other through a pixels-per-second scale, which comes from the ruler width, the zoom and the
 * padded project duration. It rebuilds the tick marks whenever that scale changes. The playhead's
 * x position in pixels is the only stored playhead state; seconds and CMTime values are derived
 * from it. It talks to the rest of the app through the MVVM Light default messenger, using the
 * project as the token, and it also keeps top and bottom track selection, two-up layout, automatic
 * or manual audio muting, and overlap marks between synced clip groups on different tracks.
 */
using System;
using System.Windows;
using System.Xaml;
using System.Windows.Input;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using CMTimeManaged;
using UndoRedoFramework;
using GalaSoft.MvvmLight.Messaging;
using PrileFen;
using WELSATROModel.Interfaces;
using System.Windows.Controls;



namespace TimelineControl
{
    /// <summary>
    /// Holds the timeline's scale, playhead, scroll offsets and track selection. Many setters push
    /// the new value down to every TimelineSegment or send it out through the messenger, so setting
    /// one property can rebuild ticks and send messages.
    /// </summary>
    public class TimelineViewModel : ViewModelBase
    {
        /// <summary>
        /// Order matters here: Project must be set before Ticks_Make and PixelsPerSecond_Update
        /// read its frame period and duration, and Tracks must exist before the PixelsPerSecond
        /// setter loops over it.
        /// </summary>
        public TimelineViewModel(IPDNProject IProject, UndoRedoContext undoRedoContext)
        {
        	Project = IProject;

            m_UndoRedoContext = undoRedoContext; 

            Tracks = new ObservableCollection<TimelineTrack>();
       
            // Builds the ruler with the starting scale of 1 pixel per second;
            // PixelsPerSecond_Update at the end of the constructor sets the real scale, and its
            // setter rebuilds the ticks again.
            Ticks_Make();

            // This goes through the setter, which only stores a value when the project has clips;
            // for an empty project the position stays at its starting value of -1.
            PlayheadPositionX = 0;

            MuteAllCommand   = new GalaSoft.MvvmLight.Command.RelayCommand(MuteAll);

            UnmuteAllCommand = new GalaSoft.MvvmLight.Command.RelayCommand(UnmuteAll);

            ResetVolumeLevelsForAllTracksCommand = new GalaSoft.MvvmLight.Command.RelayCommand(ResetVolumeLevelsForAllTracks);

            // *** subscribe to incoming messaging for various message from other parts of the app

			// track selection from other parts of the app
            Messenger.Default.Register<Messages.TrackSelectMessage>(this, Project,
            (msg) =>
            {
                // Each handler is registered with Project as the token, so only messages sent for
                // this same project reach it; HandleTrackSelectMessage ignores messages this
                // instance sent itself.
                HandleTrackSelectMessage(msg);
            }
            );

			//main scrolling and timecode search timeline driver messages. receiver
            Messenger.Default.Register<Messages.TimelineActionMessage>(this, Project,
            (msg) =>
            {
                // Navigation and zoom requests from elsewhere in the app go through
                // ApplyTimelineAction, the same path used by direct callers.
                HandleTimelineAction(msg);
            }
            );

            // Message when the play head has been updated and its timecode and property needs to be refreshed 
            Messenger.Default.Register<Messages.TimelinePositionChanged>(this, Project,
            (msg) =>
            {
            	// Position broadcasts from other senders move this playhead and scroll to it; this
            	// instance's own broadcasts are skipped inside the handler.
            	HandlePositionChangedMessage(msg);
            }
            );

            Messenger.Default.Register<Messages.MediaSelectMessage>(this, Project,
            (msg) =>
            {
                // Turns highlighting on or off for segments whose media UUID matches the message.
                HandleMediaSelectMessage(msg);
            }
            );

			// alt key state for solo clicking
            Messenger.Default.Register<Messages.KeyPressed>(this, Project,
            (msg) =>
            {
                // Only the Alt state is kept; it decides whether a mute click acts as a solo.
                HandleKeyPressed(msg);
            }
            );

            //SyncStateChanged notification to redo mix strategy
            Messenger.Default.Register<Messages.SyncStateChanged>(this, Project,
            (msg) =>
            {
                // A sync change re-sends the position detail and resets the audio mix to its
                // default.
                HandleSyncState(msg);
            }
            );
            // Computes the real pixels-per-second from the ruler width, zoom and duration; the
            // PixelsPerSecond setter then updates every segment and rebuilds Ticks.
            PixelsPerSecond_Update();
        }

        private UndoRedoContext m_UndoRedoContext;

        /// <summary>
        /// Assigned from outside; nothing in this class sets or invokes these command slots.
        /// </summary>
        public object SyncPairCommand
        {
            get;
            set;
        }
        public object SnapSyncPairCommand
        {
            get;
            set;
        }
        public object MarkSelectedClipsSyncedCommand
        {
            get;
            set;
        }
        public object MarkSelectedClipsUnsyncedCommand
        {
            get;
            set;
        }
        public object ResetStateSelectedClipsCommand
        {
            get;
            set;
        }
        public object ResetStateAllClipsCommand
        {
            get;
            set;
        }
        public object NudgeCommand
        {
            get;
            set;
        }

        /// <summary>
        /// NudgeExecute is a settable callback taking a string; this class only stores it.
        /// </summary>
        public delegate void NudgeExecuteDelegate(string i);
        public NudgeExecuteDelegate NudgeExecute
        {
            get;
            set;
        }

        /// <summary>
        /// Ruler width in pixels; it stays 1000 until the view sets RulerWidth.
        /// </summary>
        private double m_dRulerWidth = 1000.0;
        private const double m_DefaultDuration = 3600.0;
        /// <summary>
        /// Share of the viewport width kept as a margin when scrolling to show the playhead, e.g.
        /// 0.1 × 800 px = 80 px.
        /// </summary>
        private const double kMinWidthFactor = 0.1;

        public IPDNProject Project
        {
            get;
            internal set;
        }

        /// <summary>
        /// Points per pixel at the current horizontal DPI; at 96 DPI this is 72 / 96 = 0.75.
        /// </summary>
        private double PtsPerPixel { get { return 72 / DPIHorizontal; } }

        /// <summary>
        /// Picks the ruler's tick step in frames, how many ticks go between labels, and the pixel
        /// width of one frame. Example: 10 px/s at 96 DPI gives 7.5 pt/s; at 30 fps a frame is 0.25
        /// pt, so 5 pt spans 20 frames, which lands on the fps step, giving ticks every 150 frames
        /// (37.5 pt); labels need 117 × 1.33 ≈ 155.6, so every 5th tick is labelled; one frame is
        /// 0.25 / 0.75 ≈ 0.333 px.
        /// </summary>
        void CalculateSpacings(ref int big_tick_spacing,   // out int  // x steps per tick
                                  ref int text_spacing,     // out int  // n ticks per text
                                  ref double pixels_per_frame // out double // output
                                  )
        {
            // Returns before the scale is known and leaves the ref arguments holding the caller's
            // starting values.
            if ((0 == PtsPerSecond) || (0 == FrameRate)) // Initialization condition specifically.
                return;

            int major_tick_count;
            double pixels_per_second = PtsPerSecond;

            // Width of one frame, in points.
            double x_step_dist = pixels_per_second / FrameRate;

            // Number of frames that together span 5 points; the ladder below picks the first step,
            // in frames, that is at least this large.
            double thirty_fps_steps = 5 / x_step_dist;

            // Integer frame rate written by isNTSC in Ticks_Make, unlike FrameRate, which is the
            // exact double from the frame period.
            int fps = m_FrameRate;

            text_spacing = 2;

            if (thirty_fps_steps <= 1) { major_tick_count = 1; text_spacing = 3; }
            else if (thirty_fps_steps <= 2) { major_tick_count = 2; text_spacing = 3; }
            else if (thirty_fps_steps <= 5) { major_tick_count = 5; text_spacing = 2; }
            else if (thirty_fps_steps <= 10) { major_tick_count = 10; text_spacing = 3; }
            else if (thirty_fps_steps <= fps) { major_tick_count = fps; text_spacing = 3; }
            else if (thirty_fps_steps <= fps * 2) { major_tick_count = (fps * 2); text_spacing = 3; }
            else if (thirty_fps_steps <= fps * 5) { major_tick_count = (fps * 5); }
            else if (thirty_fps_steps <= fps * 10) { major_tick_count = (fps * 10); }
            else if (thirty_fps_steps <= fps * 15) { major_tick_count = (fps * 15); }
            else if (thirty_fps_steps <= fps * 30) { major_tick_count = (fps * 30); }
            else if (thirty_fps_steps <= fps * 60) { major_tick_count = (fps * 60); }
            else if (thirty_fps_steps <= fps * 60 * 5) { major_tick_count = (fps * 60 * 5); }
            else { major_tick_count = (fps * 60 * 15); }

            // Ticks are five major steps apart, e.g. a major step of 30 frames puts a tick every
            // 150 frames.
            big_tick_spacing = major_tick_count * 5;

            // Replaces the text spacing chosen by the ladder: labels go on every n-th tick, where
            // n is the smallest count whose span reaches 1.33 label widths.
            text_spacing = 1;
            while (text_spacing * big_tick_spacing * x_step_dist < LabelWidth * 1.33)
                text_spacing++;

            // Converts points per frame back to pixels, which gives PixelsPerSecond / FrameRate.
            pixels_per_frame = x_step_dist / PtsPerPixel;
        }

        public RelayCommand MuteAllCommand
        {
            get;
            set;
        }
        /// <summary>
        /// Sets each track's IsMute directly, whatever the current mix mode.
        /// </summary>
        void MuteAll()
        {
            foreach (TimelineTrack track in Tracks)
            {
                track.IsMute = true;
            }
        }
        public RelayCommand UnmuteAllCommand
        {
            get;
            set;
        }
        void UnmuteAll()
        {
            foreach (TimelineTrack track in Tracks)
            {
                track.IsMute = false;
            }
        }

        public RelayCommand ResetVolumeLevelsForAllTracksCommand
        {
            get;
            set;
        }
        /// <summary>
        /// Sets every track's gain back to 0 dB.
        /// </summary>
        void ResetVolumeLevelsForAllTracks()
        {
            foreach (TimelineTrack track in Tracks)
            {
                track.Gain_Db = 0;
            }
        }

        public ObservableCollection<TimelineTrack> Tracks
        {
            get;
            set;
        }
        /// <summary>
        /// Clears the highlight on every segment of every track.
        /// </summary>
        public void ClipSelectionClear()
        {
            foreach (TimelineTrack track in Tracks)
                foreach (TimelineSegment segment in track.Segments)
                    segment.IsMultiSelected = false;
        }

        /// <summary>
        /// Padded timeline length: the duration plus 5% on each side, so ×1.1, and never below 1
        /// second; e.g. 120 s gives 132 s.
        /// </summary>
        double FullWidthSeconds
        {
            get
            {
                return Math.Max(Duration() * (1 + (0.05 * 2)), 1);
            }
        }

        /// <summary>
        /// Measures from time zero to the project's end by adding the start offset to the duration;
        /// a total of exactly 0 gives 120 s, so an empty project still gets a 132 s ruler.
        /// </summary>
        private double Duration()
        {
            double seconds = CMTime.CMTimeGetSeconds(Project.Duration) + CMTime.CMTimeGetSeconds(Project.Start);

            if (0 == seconds)
            {
                return 120.0;
            }
            else
            {
                return seconds;
            }
        }

        /// <summary>
        /// FramePeriod holds one frame's length as value / timescale, so inverting it gives frames
        /// per second; e.g. value 1 and timescale 25 give 25.0.
        /// </summary>
        private double FrameRate
        {
            get
            {
                CMTime time = Project.FramePeriod;
                return (double)time.timescale / time.value;
            }
        }

        /// <summary>
        /// Written by WELSATROUtil.isNTSC through its ref argument; holds 30 until Ticks_Make first
        /// runs. Both this and m_IsNTSC feed the label formatter.
        /// </summary>
        private int m_FrameRate = 30;
        private bool m_IsNTSC;

        /// <summary>
        /// Rebuilds the ruler as a fresh collection of equal-width ticks, one every framesPerTick
        /// frames, with a text label only on every ticksPerText-th tick. Example: with 150 frames
        /// per tick and 5 ticks per label, labels fall on frames 0, 750, 1500, and each tick is 150
        /// × pixelsPerFrame pixels wide.
        /// </summary>
        void Ticks_Make()
        {
            CMTime time = Project.FramePeriod;

            m_IsNTSC = WELSATROUtil.isNTSC(FrameRate, ref m_FrameRate);

            // Number of frames in the padded timeline length.
            double frameCount = (FullWidthSeconds * time.timescale) / time.value;

            int framesPerTick = 0;
            int ticksPerText = 0;
            double pixelsPerFrame = 1;
            CalculateSpacings(ref framesPerTick, ref ticksPerText, ref pixelsPerFrame);
            double space = framesPerTick * pixelsPerFrame;
            PFramesToTextTransformer getText = new PFramesToTextTransformer(m_FrameRate, m_IsNTSC, DisplayFrameNumber);

            var ts = new ObservableCollection<TimelineTick>();

            // Covers whichever is longer, the padded project or the visible ruler, so the ruler
            // never ends before the control's right edge.
            double n = Math.Max(frameCount, RulerWidth / pixelsPerFrame);
            for (int i = 0; i < n; i += framesPerTick)
            {
                if (0 == i % (ticksPerText * framesPerTick))
                {
                    string label = getText.ToString(i);
                    ts.Add(new TimelineTick(label, space));
                }
                else
                    ts.Add(new TimelineTick(null, space));
            }
            // The Ticks setter raises no change notification; RefreshLayout and the
            // PixelsPerSecond setter raise "Ticks" after calling this.
            Ticks = ts;
        }

        ObservableCollection<TimelineTick> mTicks;
        public ObservableCollection<TimelineTick> Ticks
        {
            get
            {
                return mTicks;
            }
            set
            {
                mTicks = value;
            }
        }

        /// <summary>
        /// Refreshes every segment, redoes overlap marks and ticks, then recomputes the scale,
        /// because the duration may have changed. The scale update rebuilds ticks a second time
        /// through the PixelsPerSecond setter, and the time string is refreshed last so it uses the
        /// final scale.
        /// </summary>
        public void RefreshLayout()
        {
            foreach (TimelineTrack track in Tracks)
            {
                track.TrackControlsVisibilityBroadcast();
                foreach (TimelineSegment segment in track.Segments)
                {
                    segment.RefreshLayout();
                }
            }
            OverlapsMark();
            Ticks_Make();
            RaisePropertyChanged("Ticks");
            RaisePropertyChanged("PlayHeadVisible");
            PixelsPerSecond_Update();
            RefreshPlayHeadTimeString();
        }

        /// <summary>
        /// Static, like mDPIHorizontal and m_dViewPortWidth, so a value set through one instance
        /// applies to every TimelineViewModel.
        /// </summary>
        static double mLabelWidth = 117;
        /// <summary>
        /// Setting the width keeps the playhead at the same time, not the same pixel: the old
        /// position in seconds is read before the scale changes and then re-applied. Example:
        /// playhead at 10 s on a 132 s padded timeline; width 1000 gives 7.58 px/s and x ≈ 75.8,
        /// and width 2000 gives 15.15 px/s and x ≈ 151.5. Zero and unchanged widths are ignored.
        /// </summary>
        public double RulerWidth
        {
            get
            {
                return m_dRulerWidth;
            }
            set
            {
                if (0 == value) return; // guard against ui transition semantics.
                if (value == m_dRulerWidth) return;
                double oldPlayHeadSeconds = PlayHeadPositionSeconds;
                m_dRulerWidth = value;
                PixelsPerSecond_Update();
                PlayheadPositionX = oldPlayHeadSeconds * PixelsPerSecond;
            }
        }
        public double LabelWidth
        {
            get
            {
                return mLabelWidth;
            }
            set
            {
                // Zero is ignored, so the label width stays positive as long as it is never set
                // negative.
                if (0 != value)
                {
                    mLabelWidth = value;
                }
            }
        }

        static double mDPIHorizontal = 96;
        public double DPIHorizontal
        {
            get { return mDPIHorizontal;}
            set { mDPIHorizontal = value; }
        }

        static double m_dViewPortWidth = 0;
        Size m_sizeTimelineBottomViewPort = new Size(0, 0);
        Size m_sizeTimelineTopViewPort = new Size(0, 0);

        /// <summary>
        /// The view places the playhead with a left margin equal to its x position; the
        /// PlayheadPositionX setter raises the change notice.
        /// </summary>
        public Thickness PlayHeadMargin
        {
            get
            {
                return new System.Windows.Thickness(m_PlayheadPositionX, 0, 0, 0);
            }
        }

        /// <summary>
        /// -1 marks a playhead that has not been placed yet; the setter rejects negative values, so
        /// this stays until a valid position arrives.
        /// </summary>
        private double m_PlayheadPositionX = -1.0;
        bool m_bPlayheadPositionXSetting = false;
        /// <summary>
        /// The guard flag drops nested sets while this setter runs, such as a position message
        /// coming back from a listener. A value is stored only when the project has clips, the
        /// value lies between 0 and the padded width in pixels, and it differs from the current
        /// one; out-of-range values are dropped, not clamped. After storing, it updates the time
        /// text, notifies the margin, broadcasts the position, and then posts the segment detail.
        /// </summary>
        public double PlayheadPositionX
        {
            get { return m_PlayheadPositionX; }
            set
            {
                if (m_bPlayheadPositionXSetting) return;
                try
                {
                    m_bPlayheadPositionXSetting = true;
                    if (PlayHeadVisible)
                        if (0 <= value)
                            if (value <= (FullWidthSeconds * PixelsPerSecond))
                                if (value != m_PlayheadPositionX)
                                {
                                    m_PlayheadPositionX = value;
                                    RefreshPlayHeadTimeString();
                                    RaisePropertyChanged("PlayHeadMargin");
                                    var positionInfo = new Messages.TimelinePositionInfo(
                                         this, PlayHeadPositionSeconds);
                                    var positionChangedMessage = new Messages.TimelinePositionChanged(positionInfo);
                                    Messenger.Default.Send<Messages.TimelinePositionChanged>(positionChangedMessage, Project);

                                    PostTimelinePositionDetail(PlayHeadPositionSeconds);
                                }
                }
                finally
                {
                    m_bPlayheadPositionXSetting = false;
                }
            }
        }

        /// <summary>
        /// Sends the playhead time together with the segment under the playhead on the selected top
        /// and bottom tracks: each segment's start offset in nanoseconds (OffsetSec × 1e9, rounded)
        /// and its media. If no segment is found, the offset is 0 and the media is null.
        /// </summary>
        private void PostTimelinePositionDetail(double playHeadPositionSeconds)
        {
            TimelineSegment topSegment;
            TimelineSegment bottomSegment;
            GetPlayHeadSegments(out topSegment, out bottomSegment);

            ulong topOffset = null == topSegment ? 0 : (ulong)Math.Round(topSegment.OffsetSec * 1E9);
            ulong bottomOffset = null == bottomSegment ? 0 : (ulong)Math.Round(bottomSegment.OffsetSec * 1E9);

            IPDNMedia topMedia = null == topSegment ? null : topSegment.AssociatedMedia;
            IPDNMedia bottomMedia = null == bottomSegment ? null : bottomSegment.AssociatedMedia;

            var positionDetail = new Messages.TimelinePositionDetail(
                 this, playHeadPositionSeconds,
                 topOffset, topMedia,
                 bottomOffset, bottomMedia);

            var positionDetailMessage = new Messages.TimelinePositionDetailMessage(positionDetail);
            Messenger.Default.Send<Messages.TimelinePositionDetailMessage>(positionDetailMessage, Project);
        }

        /// <summary>
        /// Finds, for each selected track, the first segment whose half-open nanosecond range
        /// [start, start + duration) contains the playhead. Example: a segment at 2 s lasting 3 s
        /// covers 2e9 up to 5e9, so a playhead at exactly 5.0 s is outside it. The do/while(false)
        /// blocks let a break skip a missing track.
        /// </summary>
        private void GetPlayHeadSegments(out TimelineSegment segmentTop, out TimelineSegment segmentBottom)
        {
            segmentTop = null;
            segmentBottom = null;
            ulong playHeadNanoSec = (ulong)Math.Round(PlayHeadPositionSeconds * 1E9);
            do // only a scoping construct
            {
                var trackTop = TrackSelectedTop;
                if (null == trackTop)
                    break;
                foreach (var segment in trackTop.Segments)
                {
                    ulong startNanoSec = (ulong)Math.Round(segment.OffsetSec * 1E9);
                    ulong durationNanoSec = (ulong)Math.Round(segment.DurationSec * 1E9);
                    ulong endNanoSec = startNanoSec + durationNanoSec;
                    if ((startNanoSec <= playHeadNanoSec) &&
                             (playHeadNanoSec < endNanoSec))
                    {
                        segmentTop = segment;
                        break;
                    }
                }
            } while (false);

            do
            {
                var trackBottom = TrackSelectedBottom;
                if (null == trackBottom)
                    break;
                foreach (var segment in trackBottom.Segments)
                {
                    ulong startNanoSec = (ulong)Math.Round(segment.OffsetSec * 1E9);
                    ulong durationNanoSec = (ulong)Math.Round(segment.DurationSec * 1E9);
                    ulong endNanoSec = startNanoSec + durationNanoSec;
                    if ((startNanoSec <= playHeadNanoSec) &&
                             (playHeadNanoSec < endNanoSec))
                    {
                        segmentBottom = segment;
                        break;
                    }
                }
            } while (false);
        }

        /// <summary>
        /// Derived from the pixel position at each read. Setting it also scrolls the view so the
        /// playhead can be seen.
        /// </summary>
        public double PlayHeadPositionSeconds
        {
            get { return PlayheadPositionX / PixelsPerSecond; }
            set
            {
				// implicitly scrolls the context to show the playhead..
                PlayheadPositionX = value * PixelsPerSecond;
                ScrollToShowPlayHead();
            }
        }

        /// <summary>
        /// Builds the time in seconds with the project's frame timescale; setting it converts back
        /// to pixels and scrolls, like PlayHeadPositionSeconds.
        /// </summary>
        public CMTime PlayHeadPositionTime
        {
            get { return CMTime.CMTimeMakeWithSeconds(PlayheadPositionX / PixelsPerSecond, Project.FramePeriod.timescale); }
            set { PlayheadPositionX = CMTime.CMTimeGetSeconds(value) * PixelsPerSecond;ScrollToShowPlayHead(); }
        }

        /// <summary>
        /// Snaps the playhead to a whole frame. The frame count is time ÷ period, cross-multiplied
        /// to stay in integers until the division, then rounded and multiplied by the period value
        /// at the period's timescale. Example: period 1/25 and time 215/500 (0.43 s) give 10.75
        /// frames, which rounds to 11, returning 11/25 = 0.44 s.
        /// </summary>
        public CMTime PlayHeadPositionTimeToNearestFrame()
        {
            var time = PlayHeadPositionTime;
            var period = Project.FramePeriod;
            // convert time into frame quantity
            double frames = ((double)time.value * period.timescale) / ((double)time.timescale * period.value);
            long nanoseconds = (long)Math.Round(frames) * period.value;
            return new CMTime(nanoseconds, period.timescale);
        }

        /// <summary>
        /// Public field; writing it directly skips the layout refresh that the property setter
        /// does.
        /// </summary>
        public bool m_DisplayFrameNumber = false;
        /// <summary>
        /// Switches labels between frame numbers and timecode; the full RefreshLayout rebuilds the
        /// ticks and the time text in the new format.
        /// </summary>
        public bool DisplayFrameNumber
        {
            set
            {
                m_DisplayFrameNumber = value;
                RefreshLayout();
                RaisePropertyChanged("DisplayFrameNumber");
            }
            get
            {
                return m_DisplayFrameNumber;
            }
        }

		private string m_sPlayHeadCurrentTime;
        bool m_bPlayHeadTimeStringSetting = false;
        /// <summary>
        /// The flag stops nested sets while the change notification is being raised.
        /// </summary>
        public string PlayHeadTimeString
        {
            get
            {
                return m_sPlayHeadCurrentTime;
            }
            set
            {
                if (m_bPlayHeadTimeStringSetting) return;
                try
                {
                    m_bPlayHeadTimeStringSetting = true;
                    m_sPlayHeadCurrentTime = value;
                    RaisePropertyChanged("PlayHeadTimeString");
                }
                finally
                {
                    m_bPlayHeadTimeStringSetting = false;
                }
            }
        }

        /// <summary>
        /// Frame index = x ÷ PixelsPerFrame, rounded, then formatted with the integer rate and NTSC
        /// flag. Example: x 151.5 at 15.15 px/s and 25 fps is 0.606 px per frame, so frame 250,
        /// i.e. 10 s.
        /// </summary>
        public void RefreshPlayHeadTimeString()
        {
            if (!m_bPlayHeadTimeStringSetting)
            {
                PFramesToTextTransformer getText = new PFramesToTextTransformer((double)m_FrameRate,
                                                                                m_IsNTSC,
                                                                                DisplayFrameNumber);
                PlayHeadTimeString = getText.ToString((long)Math.Round(m_PlayheadPositionX / PixelsPerFrame));
            }
        }

        /// <summary>
        /// The playhead is shown, and can be moved, only when the project has at least one clip.
        /// </summary>
        public bool PlayHeadVisible
        {
            get
            {
                return (0 != Project.TotalClips());
            }
        }

        /// <summary>
        /// Zoom amount: 0 shows the whole padded timeline, and 1 shows 10% of it, since the visible
        /// share is 1 − 0.9 × zoom.
        /// </summary>
        double m_dTimelineZoomAdjust;

        /// <summary>
        /// Changes the scale but keeps the playhead at the same time and at the same place on
        /// screen: ScrollX moves by as many pixels as the playhead moved, never below 0. Example:
        /// the playhead moves from x 100 to x 180, so ScrollX grows by 80. The value itself is not
        /// range-checked here.
        /// </summary>
        public double TimelineZoomAdjust
        {
            get
            {
                return m_dTimelineZoomAdjust;
            }
            set
            {
                m_dTimelineZoomAdjust = value;
                RaisePropertyChanged("TimelineZoomAdjust");
                double oldPlayHeadSeconds = PlayHeadPositionSeconds;
                double playheadPositionXOld = PlayheadPositionX;
                PixelsPerSecond_Update();
                PlayheadPositionX = oldPlayHeadSeconds * PixelsPerSecond;
                playheadPositionXOld = PlayheadPositionX - playheadPositionXOld;
                ScrollX = Math.Max(0, ScrollX + playheadPositionXOld);
            }
        }

        /// <summary>
        /// The scale in points per second, used to size the ticks and to enforce the zoom limit.
        /// </summary>
        public double PtsPerSecond
        {
            get
            {
                return PixelsPerSecond * PtsPerPixel;
            }
        }

        /// <summary>
        /// Example: zoom 0.5 leaves 1 − 0.45 = 0.55 of a 132 s padded timeline, i.e. 72.6 s, so a
        /// 1000 px ruler gets about 13.77 px/s.
        /// </summary>
        void PixelsPerSecond_Update()
        {
            double adjTimelineZoom = 1 - (0.9 * TimelineZoomAdjust); // number between 0 & 1... where 1 is max zoom and 0 is min zoom
            double visibleSeconds = FullWidthSeconds * adjTimelineZoom;
            PixelsPerSecond = (RulerWidth) / visibleSeconds;
        }

        double m_dPixelsPerSecond = 1.0;
        /// <summary>
        /// Not checked for change: every set pushes the new scale to every segment and rebuilds the
        /// ruler ticks.
        /// </summary>
        public double PixelsPerSecond
        {
            get
            {
                return m_dPixelsPerSecond;
            }
            set
            {
                m_dPixelsPerSecond = value;
                foreach (TimelineTrack track in Tracks)
                    foreach (TimelineSegment segment in track.Segments)
                        segment.OnChangePixelsPerSecond();
                Ticks_Make();
                RaisePropertyChanged("Ticks");
            }
        }

        /// <summary>
        /// Pixels for one frame at the exact frame rate, used to convert the playhead x to a frame
        /// index.
        /// </summary>
        public double PixelsPerFrame
        {
            get
            {
                return PixelsPerSecond / FrameRate;
            }
        }

        /// <summary>
        /// Tests against ScrollHorizonalOffset, which the view reports, but writes ScrollX. When
        /// the playhead is left of the view, it ends up minViewWidth from the left edge. When it is
        /// right of the view, it ends up minViewWidth from the right edge, capped near the content
        /// end. Example: viewport 800, margin 80, playhead 1000, offset 0 gives ScrollX 280,
        /// putting the playhead at 720 in view.
        /// </summary>
        void ScrollToShowPlayHead()
        {
            double minViewWidth = ViewPortWidth * kMinWidthFactor;

            if (PlayheadPositionX < ScrollHorizonalOffset)
                ScrollX = Math.Max(0, PlayheadPositionX - minViewWidth);
            else if (PlayheadPositionX > ScrollHorizonalOffset + ViewPortWidth)
                ScrollX = Math.Min((FullWidthSeconds * PixelsPerSecond) - ViewPortWidth + minViewWidth,
                                       Math.Max(0, PlayheadPositionX - ViewPortWidth + minViewWidth));
        }

		/// <summary>
		/// Zoom-in stops once the scale passes 600 points per second, which is 800 px/s at 96 DPI.
		/// </summary>
		const double kWELSATROTimelineZoomLimit = 600.0;

        /// <summary>
        /// Solves RulerWidth / (FullWidth × (1 − 0.9z)) = 1.25 × current px/s for z, so each step
        /// zooms in by 25%. Example: from z = 0 the ratio is 1 / 1.25 = 0.8, so z = (1 − 0.8) / 0.9
        /// ≈ 0.222.
        /// </summary>
        public void TimelineZoomPlus()
        {
            if (PtsPerSecond > kWELSATROTimelineZoomLimit)
                return;
            TimelineZoomAdjust =
                    (1 / 0.9) * (1 - (RulerWidth / (FullWidthSeconds * PixelsPerSecond * 1.25)));
        }
        /// <summary>
        /// Same formula with the scale divided by 1.25; the clamp at 0 stops zooming out past the
        /// whole padded timeline.
        /// </summary>
        public void TimelineZoomMinus()
        {
            TimelineZoomAdjust = Math.Max(0,
                    ( 1 / 0.9 ) * ( 1 - ( RulerWidth / ( FullWidthSeconds * PixelsPerSecond / 1.25 ))));
        }

        /// <summary>
        /// Scrolls the track lists so the selected rows show, taking rows as 25 px tall in single
        /// mode and 50 px in two-up. The top list in two-up is offset by one extra row, (index + 1)
        /// × 50. The bottom list scrolls only in two-up, and only when the bin index is inside
        /// Tracks.
        /// </summary>
        void ScrollVerticalToSelectedTracks(bool bTop, bool bBottom)
        {
            if (bTop)
                if (null != TrackSelectedTop)
                {
                    int index = TrackSelectedTop.associatedBin.Index;
                    if ((0 <= index) && (index < Tracks.Count))
                    {
                        double d = 0;
                        if (m_twoUpMode)
                        {
                            d = (index + 1) * 50;
                        }
                        else
                        {
                            d = index * 25;
                        }
                        

                        ScrollYTop = d;
                    }
                }
            if(m_twoUpMode)
            if (bBottom)
                if (null != TrackSelectedBottom)
                {
                    int index = TrackSelectedBottom.associatedBin.Index;
                    if ((0 <= index) && (index < Tracks.Count))
                    {
                        double d = index * 50;
                        ScrollYBottom = d;
                    }
                }
        }

        /// <summary>
        /// True when any clip group in the project is of the synced type.
        /// </summary>
        private bool IsSynced
        {
            get
            {
                foreach (IPDNClipGroup clipGroup in Project.ClipGroups)
                    if ((WELSATROClipGroupType.kClipGroupTypeSynced == clipGroup.ClipGroupType) || (WELSATROClipGroupType.kClipGroupTypeSynced == clipGroup.ClipGroupType))
                        return true;
                return false;
            }
        }

        bool m_twoUpMode;
        /// <summary>
        /// After the layout change, the mix mode goes back to its default: two-up always uses
        /// automatic muting by selection. The selection indices are then re-sent.
        /// </summary>
        public bool TwoUpMode
        {
            get
            {
                return m_twoUpMode;
            }
            set
            {
                if (m_twoUpMode == value) return;
                m_twoUpMode = value;
                ScrollVerticalToSelectedTracks(true, true);
                RaisePropertyChanged("TwoUpMode");
                RaisePropertyChanged("TimelineTopScrollPadding");
                RaisePropertyChanged("TimelineBottomScrollPadding");
                RaisePropertyChanged("TwoUpModeRowHeight");

                MixAudioManually = MixAudioDefault();
                SendTrackInfo();
            }
        }
        /// <summary>
        /// Re-announces the selected bin indices, using 0 for top and 1 for bottom; a slot with no
        /// selection sends nothing.
        /// </summary>
        public void SendTrackInfo()
        {
            if (null != m_trackSelectedTop)
            {
                var msg = new Messages.TrackSelectInfoMessage(
                   0, // top
                   m_trackSelectedTop.associatedBin.Index,
                   this);
                Messenger.Default.Send<Messages.TrackSelectInfoMessage>(msg, Project);
            }
            if (null != m_trackSelectedBottom)
            {
                var msg = new Messages.TrackSelectInfoMessage(
                   1, // bottom
                   m_trackSelectedBottom.associatedBin.Index,
                   this);
                Messenger.Default.Send<Messages.TrackSelectInfoMessage>(msg, Project);
            }
        }
        /// <summary>
        /// In single mode the second row is sized to its content; in two-up both rows share the
        /// height.
        /// </summary>
        public GridLength TwoUpModeRowHeight
        {
            get
            {
                if (!TwoUpMode)
                    return new GridLength(0, GridUnitType.Auto);
                return new GridLength(1, GridUnitType.Star);
            }
        }
        /// <summary>
        /// In two-up, each pane is padded by the other pane's viewport height; outside two-up the
        /// padding is 0.
        /// </summary>
        public double TimelineBottomScrollPadding
        {
            get
            {
                if (TwoUpMode)
                    return TimelineBottomViewPort.Height;
                return 0;
            }
        }
        public double TimelineTopScrollPadding
        {
            get
            {
                if (TwoUpMode)
                    return TimelineTopViewPort.Height;
                return 0;
            }
        }
        double m_dScrollHorizonalOffset;
        /// <summary>
        /// Reported by the view and pushed to every segment; unlike ScrollX, it raises no
        /// notification.
        /// </summary>
        public double ScrollHorizonalOffset
        {
            get
            {
                return m_dScrollHorizonalOffset;
            }
            set
            {
                m_dScrollHorizonalOffset = value;
                foreach (TimelineTrack track in Tracks)
                    foreach (TimelineSegment segment in track.Segments)
                        segment.ScrollHorizonalOffset = ScrollHorizonalOffset;
            }
        }

        /// <summary>
        /// The backing field is static, so the width is shared by every instance; each set is also
        /// pushed to every segment.
        /// </summary>
        public double ViewPortWidth
        {
            get
            {
                return m_dViewPortWidth;
            }
            set
            {
                m_dViewPortWidth = value;
                foreach (TimelineTrack track in Tracks)
                    foreach (TimelineSegment segment in track.Segments)
                        segment.ViewPortWidth = ViewPortWidth;
            }
        }

        /// <summary>
        /// Two-up gives false (automatic); otherwise manual mixing is the default only when some
        /// clip group is synced.
        /// </summary>
        bool MixAudioDefault()
        {
            if (TwoUpMode) return false;
            return IsSynced;
        }

        /// <summary>
        /// In manual mode, mute states are left alone unless unmuteAll is true, which unmutes every
        /// track. In automatic mode every track is muted, then the top selection is unmuted, plus
        /// the bottom selection in two-up, so only selected tracks play.
        /// </summary>
        void RefreshAudioMix(bool unmuteAll)
        {
            if (MixAudioManually)
            {
                if (unmuteAll)
                {
                    foreach (TimelineTrack t in Tracks)
                        t.IsMute = false;
                }
            }
            else
            {
                foreach (TimelineTrack t in Tracks)
                    t.IsMute = true;

                if (TwoUpMode && null != m_trackSelectedBottom) // playback
                    m_trackSelectedBottom.IsMute = false;

                if (null != m_trackSelectedTop)
                    m_trackSelectedTop.IsMute = false;			// playback
            }
        }

		// updates model property, refreshes the mute states and notifies the view.
        public bool MixAudioManually
        {
            get
            {
                return Project.MixAudioManually;
            }
            // The value lives on the project. Switching to manual passes true and unmutes every
            // track; switching to automatic applies selection-based muting. Setting the same value
            // does nothing.
            set
            {
                if (value != Project.MixAudioManually)
                {
                    Project.MixAudioManually = value;
                    RefreshAudioMix(value);
                    RaisePropertyChanged("MixAudioManually");
                }
            }
        }

        private TimelineTrack m_trackSelectedTop;
        /// <summary>
        /// A new selection logs, notifies, scrolls the top list to it and broadcasts its bin index
        /// with this instance as sender, so this instance's own handler ignores it. Setting null
        /// notifies but sends nothing. The audio mix is not refreshed here.
        /// </summary>
        public TimelineTrack TrackSelectedTop
        {
            get
            {
                return m_trackSelectedTop;
            }
            set
            {
                if (m_trackSelectedTop != value)
                {
                    PLogUtil.PDatedLogMs("TrackSelectedTop set start from {0} to {1}",
                        m_trackSelectedTop != null ? m_trackSelectedTop.Name : "null",
                        value != null ? value.Name : "null"
                        );
                    m_trackSelectedTop = value;
                    RaisePropertyChanged("TrackSelectedTop");
                    PLogUtil.PDatedLogMs("TrackSelectedTop Raised Property");

                    if (null != value)
                    {
                        ScrollVerticalToSelectedTracks(true, false);
                        PLogUtil.PDatedLogMs("TrackSelectedTop Done Scrolling");
                        var msg = new Messages.TrackSelectMessage(
                           Messages.TrackSelectMessage.TrackDisplayID.PrimaryTracks, // top
                           m_trackSelectedTop.associatedBin.Index,
                           this);
                        Messenger.Default.Send<Messages.TrackSelectMessage>(msg, Project);
                    }
                    PLogUtil.PDatedLogMs("TrackSelectedTop set end");
                }
            }
        }

        private TimelineTrack m_trackSelectedBottom;
        /// <summary>
        /// Same flow as the top selection, without logging, and it is announced as the secondary
        /// display.
        /// </summary>
        public TimelineTrack TrackSelectedBottom
        {
            get
            {
                return m_trackSelectedBottom;
            }
            set
            {
                if (m_trackSelectedBottom != value)
                {
                    m_trackSelectedBottom = value;
                    RaisePropertyChanged("TrackSelectedBottom");
                    if (null != m_trackSelectedBottom)
                    {
                        ScrollVerticalToSelectedTracks(false, true);
                        var msg = new Messages.TrackSelectMessage(
                           Messages.TrackSelectMessage.TrackDisplayID.SecondaryTracks, // bottom
                           m_trackSelectedBottom.associatedBin.Index,
                           this);
                        Messenger.Default.Send<Messages.TrackSelectMessage>(msg, Project);
                    }
                }
            }
        }

        /// <summary>
        /// Changing either viewport size renews the padding of its own pane.
        /// </summary>
        public Size TimelineBottomViewPort
        {
            get
            {
                return m_sizeTimelineBottomViewPort;
            }
            set
            {
                m_sizeTimelineBottomViewPort = value;
                RaisePropertyChanged("TimelineBottomScrollPadding");
            }
        }

        public Size TimelineTopViewPort
        {
            get
            {
                return m_sizeTimelineTopViewPort;
            }
            set
            {
                m_sizeTimelineTopViewPort = value;
                RaisePropertyChanged("TimelineTopScrollPadding");
            }
        }

        double m_dScrollX;
        /// <summary>
        /// Raises a notification on every set, even when the value is unchanged;
        /// ScrollToShowPlayHead and zoom changes drive it.
        /// </summary>
        public double ScrollX
        {
            get
            {
                return m_dScrollX;
            }
            set
            {
                m_dScrollX = value;
                RaisePropertyChanged("ScrollX");
            }
        }

        double m_dScrollYBottom;
        /// <summary>
        /// Notifies only on a real change, as does ScrollYTop.
        /// </summary>
        public double ScrollYBottom
        {
            get
            {
                return m_dScrollYBottom;
            }
            set
            {
                if (value != m_dScrollYBottom)
                {
                    m_dScrollYBottom = value;
                    RaisePropertyChanged("ScrollYBottom");
                }
            }
        }

        double m_dScrollYTop;
        public double ScrollYTop
        {
            get
            {
                return m_dScrollYTop;
            }
            set
            {
                if (value != m_dScrollYTop)
                {
                    m_dScrollYTop = value;
                    RaisePropertyChanged("ScrollYTop");
                }
            }
        }

        /// <summary>
        /// Updated by HandleKeyPressed from key messages, not read from the keyboard directly.
        /// </summary>
        bool m_bAltPressed = false;
        /// <summary>
        /// Solo toggle: it acts only when Alt is held and mixing is manual. The clicked track is
        /// unmuted. If every other track was already muted, they are all unmuted; otherwise they
        /// are all muted. Example: with A, B and C playing, Alt-clicking A mutes B and C; a second
        /// Alt-click on A unmutes them.
        /// </summary>
        void AltClickSoloAlgorithm(TimelineTrack trackClicked)
        {
            if (false == m_bAltPressed)
                return;
            if (false == MixAudioManually)
                return;
            bool allOtherTracksMuted = true;
            trackClicked.IsMute = false;
            foreach (TimelineTrack track in Tracks)
                if (((object)trackClicked != (object)track) &&
                    (!track.IsMute))
                    allOtherTracksMuted = false;
            foreach (TimelineTrack track in Tracks)
                if (((object)trackClicked != (object)track))
                    track.IsMute = !allOtherTracksMuted;
        }

        /// <summary>
        /// While the solo algorithm changes other tracks' mute states, nested calls return at once.
        /// The all-muted and all-unmuted flags are re-notified after each change.
        /// </summary>
        bool m_bInMuteStateChanged;
        public void ChildMuteStateChanged(TimelineTrack trackClicked)
        {
            if (m_bInMuteStateChanged)
                return;
            m_bInMuteStateChanged = true;
            AltClickSoloAlgorithm(trackClicked);
            m_bInMuteStateChanged = false;
            RaisePropertyChanged("MutedAll");
            RaisePropertyChanged("UnmutedAll");
        }

        /// <summary>
        /// With no tracks, MutedAll and UnmutedAll are both true.
        /// </summary>
        public bool MutedAll
        {
            get
            {
                foreach (TimelineTrack t in Tracks)
                    if (!t.IsMute) return false;
                return true;
            }
        }
        public bool UnmutedAll
        {
            get
            {
                foreach (TimelineTrack t in Tracks)
                    if (t.IsMute) return false;
                return true;
            }
        }

        void HandlePositionChangedMessage(Messages.TimelinePositionChanged msg)
        {
            // Setting seconds, rather than x, also scrolls this view to the new position.
            if (msg.PositionInfo.Sender != this)
            {
                PlayHeadPositionSeconds = msg.PositionInfo.Position;
            }
        }

        void HandleTrackSelectMessage(Messages.TrackSelectMessage msg)
        {
            int index = msg.TrackSelected;
            // Messages from this instance, and indexes outside Tracks, are ignored. After applying
            // the selection, the mix is refreshed without unmuting every track.
            if (msg.LocalSender == this) return;
            if (0 > index || Tracks == null || index >= Tracks.Count) return;
            if (msg.Display == Messages.TrackSelectMessage.TrackDisplayID.PrimaryTracks) // top
                TrackSelectedTop = Tracks[index];
            else if (msg.Display == Messages.TrackSelectMessage.TrackDisplayID.SecondaryTracks) // bottom
                TrackSelectedBottom = Tracks[index];
            RefreshAudioMix(false);
        }

        void HandleMediaSelectMessage(Messages.MediaSelectMessage msg)
        {
            // Every segment whose media UUID matches is updated. Delete clears the highlight,
            // Select sets it, and any other action changes nothing.
            foreach (TimelineTrack track in Tracks)
                foreach (TimelineSegment segment in track.Segments)
                    if (segment.AssociatedMedia.UUID == msg.UUID)
                    {						// highlight that segment.
                        if (Messages.MediaSelectMessage.ActionType.Delete == msg.Action)
                            segment.IsMultiSelected = false;
                        else if (Messages.MediaSelectMessage.ActionType.Select == msg.Action)
                            segment.IsMultiSelected = true;
                    }
        }

        /// <summary>
        /// Collects the start and end x of every segment, or only segments that are not synced, and
        /// sorts them by direction. It returns the first edge more than 1 ms past the playhead, or
        /// the playhead itself if there is none. Example at 10 px/s with the playhead at x 50:
        /// edges at 50 and 50.005 are within 0.0005 s, so moving forward goes to 80.
        /// </summary>
        double EdgesPosition(bool bUnsyncedOnly, bool bMoveForward)
        {
            double playHead = PlayheadPositionX;
            List<double> edges = new List<double>();
            foreach (TimelineTrack track in Tracks)
                foreach (TimelineSegment segment in track.Segments)
                    if (!bUnsyncedOnly || (WELSATROClipGroupType.kClipGroupTypeSynced != segment.SyncState))
                    {
                        edges.Add(segment.OffsetSec * PixelsPerSecond);
                        edges.Add((segment.OffsetSec * PixelsPerSecond) + segment.WidthPixels);
                    }
            edges.Sort();
            if (!bMoveForward) edges.Reverse();
            foreach (double d in edges)
                if (bMoveForward)
                {
                    if ((d - playHead) / PixelsPerSecond > 0.001) return d;
                }
                else if ((playHead - d) / PixelsPerSecond > 0.001) return d;
            return playHead;
        }

        void HandleTimelineAction(Messages.TimelineActionMessage msg)
        {
            ApplyTimelineAction(msg.Action);
        }

        /// <summary>
        /// newPosition starts at the current x, so zoom actions still reapply, clamp and scroll to
        /// the playhead. Positions are clamped to 0 up to the padded width in pixels before being
        /// set. Fit resets the zoom, sends a TimelineUpdate both before and after, and skips the
        /// playhead step.
        /// </summary>
        public void ApplyTimelineAction(Messages.Actions action)
        {
            double newPosition = PlayheadPositionX;
            bool positionPlayheadupdate = true;
            switch (action)
            {
                case Messages.Actions.ZoomPlus:
                    TimelineZoomPlus();
                    break;
                case Messages.Actions.ZoomMinus:
                    TimelineZoomMinus();
                    break;
                case Messages.Actions.NextFrame:
                    {
                        // Snapping to the nearest frame first keeps steps on frame boundaries:
                        // from 10.75 frames the playhead goes to frame 12, and previous goes to
                        // frame 10.
                        CMTime newTime = CMTime.CMTimeAdd(PlayHeadPositionTimeToNearestFrame(), Project.FramePeriod);
                        newPosition = CMTime.CMTimeGetSeconds(newTime) * PixelsPerSecond;
                    }
                    break;
                case Messages.Actions.PreviousFrame:
                    {
                        CMTime newTime = CMTime.CMTimeSubtract(PlayHeadPositionTimeToNearestFrame(), Project.FramePeriod);
                        newPosition = CMTime.CMTimeGetSeconds(newTime) * PixelsPerSecond;
                    }
                    break;
                case Messages.Actions.NextSecond:
                    // One second is PixelsPerSecond pixels at the current zoom.
                    newPosition = newPosition + PixelsPerSecond;
                    break;
                case Messages.Actions.PreviousSecond:
                    newPosition = newPosition - PixelsPerSecond;
                    break;
                case Messages.Actions.NextClipEdge:
                    newPosition = EdgesPosition(false, true);
                    break;
                case Messages.Actions.PreviousClipEdge:
                    newPosition = EdgesPosition(false, false);
                    break;
                case Messages.Actions.NextUnsyncedClipEdge:
                    newPosition = EdgesPosition(true, true);
                    break;
                case Messages.Actions.PreviousUnsyncedClipEdge:
                    newPosition = EdgesPosition(true, false);
                    break;
                case Messages.Actions.FirstFrame:
                    newPosition = CMTime.CMTimeGetSeconds(Project.Start) * PixelsPerSecond;
                    break;
                case Messages.Actions.LastFrame: // observed and corrected off by one error
                    // Starts the last frame one frame period before the project end, never before
                    // 0.
                    newPosition = Math.Max(
                        0,
                        CMTime.CMTimeGetSeconds(
                            CMTime.CMTimeSubtract(Project.End, Project.FramePeriod)
                            ) * PixelsPerSecond);
                    break;
                case Messages.Actions.Fit:
                    {
                        var updateMsg = new Messages.TimelineUpdate(this, true);
                        Messenger.Default.Send<Messages.TimelineUpdate>(updateMsg, Project);
                    }
                    TimelineZoomAdjust = 0;
                    positionPlayheadupdate = false;
                    {
                        var updateMsg = new Messages.TimelineUpdate(this, true);
                        Messenger.Default.Send<Messages.TimelineUpdate>(updateMsg, Project);
                    }
                    break;
            }
            if (positionPlayheadupdate)
            {
                if (newPosition < 0)
                    newPosition = 0;
                else if (newPosition > (FullWidthSeconds * PixelsPerSecond))
                    newPosition = (FullWidthSeconds * PixelsPerSecond);
                PlayheadPositionX = newPosition;
                ScrollToShowPlayHead();
            }
        }

        void HandleKeyPressed(Messages.KeyPressed msg)
        {
            // Either Alt key counts, and so does Key.System, which WPF reports for many Alt key
            // combinations; the flag follows the key's down or up state.
            if ((Key.System == msg.Key) ||
                (Key.LeftAlt == msg.Key) || 
                (Key.RightAlt == msg.Key)
                )
            { m_bAltPressed = msg.Down; }
        }

        /// <summary>
        /// Needs at least two tracks. Tracks are placed in an array by associatedBin.Index, so the
        /// indexes must be a permutation of 0 to Count − 1. All marks are cleared, then each
        /// segment is checked against the tracks below its own.
        /// </summary>
        void OverlapsMark()
        {
            if (1 >= Tracks.Count) return;
            var tracksSorted = new TimelineTrack[Tracks.Count];
            for (int iFill = 0; iFill < tracksSorted.Length; iFill++)
                tracksSorted[Tracks[iFill].associatedBin.Index] = Tracks[iFill];
            for (int iTrackTop = 0; iTrackTop < tracksSorted.Length; iTrackTop++)
            {
                var trackTop = tracksSorted[iTrackTop];
                foreach (var segment in trackTop.Segments)
                {
                    segment.OverlapsBottomClear();
                    segment.OverlapsTopClear();
                }
            }
            for (int iTrackTop = 0; iTrackTop < tracksSorted.Length; iTrackTop++)
            {
                var trackTop = tracksSorted[iTrackTop];
                foreach (var segment in trackTop.Segments)
                {
                    // A fresh range per segment, because findOverlapsBelowInRange trims the array
                    // it is given.
                    double[] rangeTop = new double[2];
                    rangeTop[0] = segment.OffsetSec;
                    rangeTop[1] = segment.OffsetSec + segment.DurationSec;
                    findOverlapsBelowInRange(segment, rangeTop, tracksSorted, iTrackTop + 1);
                }
            }
        }

        /// <summary>
        /// Walks down the tracks, shrinking the top segment's time range as lower segments cover
        /// it. A covered part is hidden from tracks further down, so only the nearest overlapping
        /// track counts for each part. A match is marked only when both segments belong to
        /// different synced clip groups, but covering trims the range either way.
        /// </summary>
        void findOverlapsBelowInRange(TimelineSegment segmentTop, double[] rangeTop, TimelineTrack[] sortedTracks, int binIndex)
        {
            for (int trackIterator = binIndex; trackIterator < sortedTracks.Length; trackIterator++)
            {
                var trackBottom = sortedTracks[trackIterator];
                foreach (var segmentBottom in trackBottom.Segments)
                {
                    double[] rangeBottom = new double[2];
                    rangeBottom[0] = segmentBottom.OffsetSec;
                    rangeBottom[1] = segmentBottom.OffsetSec + segmentBottom.DurationSec;
                    double max = Math.Min(rangeTop[1], rangeBottom[1]);
                    double min = Math.Max(rangeTop[0], rangeBottom[0]);
                    if (min >= max) continue;
                    var overlap = new double[2];
                    overlap[0] = min;
                    overlap[1] = max;
                    if ((segmentTop.AssociatedMedia.ClipGroup != segmentBottom.AssociatedMedia.ClipGroup) &&
                         (WELSATROClipGroupType.kClipGroupTypeSynced == segmentTop.AssociatedMedia.ClipGroup.ClipGroupType) &&
                         (WELSATROClipGroupType.kClipGroupTypeSynced == segmentBottom.AssociatedMedia.ClipGroup.ClipGroupType))
                    {
                        segmentTop.OverlapsBottomAdd(overlap);
                        segmentBottom.OverlapsTopAdd(overlap);
                    }
                    // The lower segment covers all of what remains, so nothing further down can be
                    // reached.
                    if ((min == rangeTop[0]) && (max == rangeTop[1])) return;
                    // Uncovered time before the overlap is searched from this same track with its
                    // own new array. Example: top 0–10 and bottom 2–4 mark 2–4, search 0–2 again,
                    // and continue with 4–10.
                    if (min > rangeTop[0])
                        findOverlapsBelowInRange(segmentTop,
                            new double[] { rangeTop[0], min }, sortedTracks, trackIterator);
                    if (max < rangeTop[1])
                        rangeTop[0] = max; else return;
                }
            }
        }

        void HandleSyncState(Messages.SyncStateChanged msg)
        {
            // Sync changes can alter what the position detail reports, so it is sent again, and
            // the mix mode is reset to its default.
            PostTimelinePositionDetail(PlayHeadPositionSeconds);
            MixAudioManually = MixAudioDefault();
        }
    }
}
