/*
 * Keeps the view-model for one clip placed on a timeline track. It reads the clip's start and
 * length in seconds from its media object and turns them into pixel margins and widths using the
 * parent track's pixels-per-second. It also renders the visible slice of the clip's waveform into
 * a bitmap, cached against every input that affects the drawing. It holds two lists of overlap
 * intervals in seconds that are converted to pixels each time they are read. Changes to scale,
 * scroll, viewport size, display size, gain and media state reach bindings only by raising
 * PropertyChanged on the derived properties, so callers must report them through the setters,
 * DisplayUpdate or OnChangePixelsPerSecond for the view to refresh.
 */
using CMTimeManaged;
using GalaSoft.MvvmLight;
using WELSATROModel.Interfaces;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using IXRERA.WaveformControl;
using System.Windows.Threading;

namespace TimelineControl
{
    /// <summary>
    /// Each instance is tied to one track and one media item, both set by the constructor; every
    /// pixel value here is computed on read from seconds and the track's scale.
    /// </summary>
    public class TimelineSegment : GalaSoft.MvvmLight.ViewModelBase
    {
        /// <summary>
        /// Top overlap intervals as (start, end) pairs in timeline seconds; storing seconds means a
        /// zoom or scroll needs no change to the stored data, only a new notification.
        /// </summary>
        private Collection<System.Tuple<double, double>> m_dOverlapsTopSeconds = new Collection<Tuple<double, double>>();
        /// <summary>
        /// Builds a new collection on every read, mapping each second value s to s *
        /// PixelsPerSecond - OffsetPixels, so results are relative to this segment's left edge.
        /// Example: at 100 px/s with OffsetSec 2, the pair (3, 4.5) becomes (100, 250). The
        /// returned collection is never updated in place, so bindings see changes only after an
        /// OverlapsTopPixels notification.
        /// </summary>
        public ObservableCollection<System.Tuple<double, double>> OverlapsTopPixels
        {
            get
            {
                ObservableCollection<System.Tuple<double, double>> collectionOfPixelOverlaps = new ObservableCollection<Tuple<double, double>>();
                foreach (System.Tuple<double, double> item in m_dOverlapsTopSeconds)
                {
                    double startPixel = (item.Item1 * (PixelsPerSecond)) - OffsetPixels;
                    double endPixel = (item.Item2 * (PixelsPerSecond)) - OffsetPixels;
                    System.Tuple<double, double> overlapInPixels = new Tuple<double, double>(startPixel, endPixel);
                    collectionOfPixelOverlaps.Add(overlapInPixels);
                }
                return collectionOfPixelOverlaps;
            }
        }

        /// <summary>
        /// Uses the first two elements of value as start and end seconds; an array with fewer than
        /// two elements throws IndexOutOfRangeException, extra elements are ignored, and duplicate
        /// intervals are kept.
        /// </summary>
        public void OverlapsTopAdd(double[] value) 
        {
            m_dOverlapsTopSeconds.Add(new Tuple<double, double>(value[0], value[1]));
            RaisePropertyChanged("OverlapsTopPixels");
        }

        /// <summary>
        /// Notifies only when something was actually removed, so clearing an empty list does not
        /// make bindings rebuild the pixel list.
        /// </summary>
        public void OverlapsTopClear()
        {
            if (m_dOverlapsTopSeconds.Count != 0)
            {
                m_dOverlapsTopSeconds.Clear();
                RaisePropertyChanged("OverlapsTopPixels");
            }
        }

        /// <summary>
        /// Bottom overlap intervals in timeline seconds, kept separately from the top list and
        /// handled the same way.
        /// </summary>
        Collection<System.Tuple<double, double>> m_dOverlapsBottomSeconds = new Collection<Tuple<double, double>>();
        /// <summary>
        /// Same seconds-to-pixels mapping as OverlapsTopPixels, relative to this segment's left
        /// edge and rebuilt on every read.
        /// </summary>
        public ObservableCollection<System.Tuple<double, double>> OverlapsBottomPixels
        {
            get
            {
                ObservableCollection<System.Tuple<double, double>> collectionOfPixelOverlaps = new ObservableCollection<Tuple<double, double>>();
                foreach (System.Tuple<double, double> item in m_dOverlapsBottomSeconds)
                {
                    double startPixel = (item.Item1 * (PixelsPerSecond)) - OffsetPixels;
                    double endPixel = (item.Item2 * (PixelsPerSecond)) - OffsetPixels;
                    System.Tuple<double, double> overlapInPixels = new Tuple<double, double>(startPixel, endPixel);
                    collectionOfPixelOverlaps.Add(overlapInPixels);
                }
                return collectionOfPixelOverlaps;
            }
        }

        /// <summary>
        /// Same two-element contract as OverlapsTopAdd: value[0] is the start and value[1] the end,
        /// in seconds.
        /// </summary>
        public void OverlapsBottomAdd(double[] value)
        {
            m_dOverlapsBottomSeconds.Add(new Tuple<double, double>(value[0], value[1]));
            RaisePropertyChanged("OverlapsBottomPixels");
        }

        /// <summary>
        /// Notifies OverlapsBottomPixels only when the list held items before clearing.
        /// </summary>
        public void OverlapsBottomClear()
        {
            if (m_dOverlapsBottomSeconds.Count != 0)
            {
                m_dOverlapsBottomSeconds.Clear();
                RaisePropertyChanged("OverlapsBottomPixels");
            }
        }

        // internal things
        private TimelineTrack m_trackParent;
        private double m_dOffset; // starting point in seconds
        private double m_dDuration; // size (will be different on the very left because of In point)

        /// <summary>
        /// Starts at MediaReady and is changed only through EdgeState.
        /// </summary>
        private ClipEdgeState _edgeState = ClipEdgeState.MediaReady;
        private WELSATROClipGroupType _syncState;

        //
        // MediaBin control bindings
        //
        public IPDNMedia AssociatedMedia { get; set; }

        /// <summary>
        /// Read through the parent track, which reads it from the timeline view-model, so all
        /// segments share one scale; this segment learns of a change only when
        /// OnChangePixelsPerSecond is called.
        /// </summary>
        public double PixelsPerSecond
        {
            get
            {
                return m_trackParent.PixelsPerSecond;
            }
        }

        /// <summary>
        /// Also delegated to the track, which divides its pixels-per-second by the bin's frame
        /// rate.
        /// </summary>
        public double PixelsPerFrame
        {
            get
            {
                return m_trackParent.PixelsPerFrame;
            }
        }

        /// <summary>
        /// Must be called after the timeline scale changes, because Margin, WidthPixels and
        /// MarginBitmap are computed on read and nothing else tells bindings. WaveformLines is
        /// re-raised because its cache stores the scale it was drawn at and redraws on a mismatch.
        /// </summary>
        public void OnChangePixelsPerSecond()
        {
            RaisePropertyChanged("Margin");
            RaisePropertyChanged("WidthPixels");
            
            // redo these bad boys
            RaisePropertyChanged("WaveformLines");
            RaisePropertyChanged("MarginBitmap");
        }

        public double MouseMovePosition { get; set; }

        public bool DidMove { get; set; }

        /// <summary>
        /// The media must be non-null with a ClipGroup, since initFromMedia reads both immediately.
        /// The media's changes are subscribed through PropertyChangedEventManager with an empty
        /// property name, which in WPF delivers every property change through a weak reference.
        /// </summary>
        public TimelineSegment(TimelineTrack track, IPDNMedia media)
        {
            this.AssociatedMedia = media;
            this.m_trackParent = track;
            this.initFromMedia();
            
            PropertyChangedEventManager.AddHandler(AssociatedMedia, OnMediaPropertyChanged, String.Empty);
        }
        public TimelineTrack Parent { 
            get { return m_trackParent; }
        }
        /// <summary>
        /// Copies name, sync grouping, offset and duration from the media, then resets both sync
        /// indicators to collapsed before making at most one visible, chosen by the media's
        /// OverlayIcon; any other icon leaves both hidden.
        /// </summary>
        private void initFromMedia()
        {
            this.Name = AssociatedMedia.Name;
            this.SyncState = AssociatedMedia.ClipGroup.ClipGroupType;
            this.RefreshSegmentOffsetAndDuration();

            SyncIndicatorBottom = Visibility.Collapsed;
            SyncIndicatorTop = Visibility.Collapsed;

            switch (AssociatedMedia.OverlayIcon)
            {
                case WELSATROIcons.kWELSATROIconSyncIndicatorBottom:   SyncIndicatorBottom = Visibility.Visible;   break;
                case WELSATROIcons.kWELSATROIconSyncIndicatorTop: SyncIndicatorTop = Visibility.Visible;      break;
                default: break;
            }
        }
        ~TimelineSegment()
        {
            AssociatedMedia.PropertyChanged -= OnMediaPropertyChanged;
        }

        /// <summary>
        /// Maps media property names to this segment's bindings: a new waveform cache or refresh
        /// progress asks the view to reread WaveformLines, and a drift-correction change
        /// re-notifies MediaName.
        /// </summary>
        private void OnMediaPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "WaveformCache"  || e.PropertyName == "RefreshProgress")
            {
                RaisePropertyChanged("WaveformLines");
            }
            if ( e.PropertyName == "IsDriftCorrected" )
            {
                RaisePropertyChanged("MediaName");
            }
        }

        //
        // MediaBin -> Timeline
        //

        // start-point
        public double OffsetSec {
            get
            {
                return m_dOffset;
            }
            // Notifies the left margin, the bitmap margin and the waveform, since all three are
            // derived from the offset; the waveform cache also compares OffsetSec and redraws when
            // it differs.
            set
            {
                m_dOffset = value;
                RaisePropertyChanged("Margin");
                RaisePropertyChanged("MarginBitmap");
                RaisePropertyChanged("WaveformLines");
            }
        }
        /// <summary>
        /// Example: OffsetSec 2.5 at 40 px/s gives 100 px from the track start.
        /// </summary>
        public double OffsetPixels
        {
            get
            {
                return OffsetSec * PixelsPerSecond; 
            }
        }
        /// <summary>
        /// Places the segment at its offset from the track start, with fixed 4 px insets at top and
        /// bottom and none at the right.
        /// </summary>
        public Thickness Margin
        {
            get
            {
                return new Thickness(OffsetPixels, 4, 0, 4);
            }
        }

        // clip duration
        public double DurationSec
        {
            get
            {
                return m_dDuration;
            }
            // Notifies WidthPixels, which is derived from the stored duration.
            set
            {
                m_dDuration = value;
                RaisePropertyChanged("WidthPixels");
            }
        }
        /// <summary>
        /// Example: a duration of 3.5 s at 40 px/s gives 140 px.
        /// </summary>
        public double WidthPixels
        {
            get
            {
                return m_dDuration * PixelsPerSecond;
            }
        }

        // name
        public string Name { get; set; }
        public WELSATROClipGroupType SyncState
        {
            get
            {
                return _syncState;
            }
            // Always notifies SyncState, even when the value is unchanged.
            set
            {
                _syncState = value;
                RaisePropertyChanged("SyncState");
            }
        }
        public ClipEdgeState EdgeState
        {
            get
            {
                return _edgeState;
            }
            // Always notifies EdgeState, even when the value is unchanged.
            set
            {
                _edgeState = value;
                RaisePropertyChanged("EdgeState");
            }
        }

        // helpers
        public void RefreshSegmentOffsetAndDuration()
        {
            // The start uses the media's clip-group-based start seconds, not its raw start; each
            // setter raises its own notifications.
            OffsetSec = AssociatedMedia.StartSecondsUsingClipGroup;
            DurationSec = AssociatedMedia.ClipDurationSeconds;
        }

        // media has changed, update everything
        public void RefreshLayout()
        {
            // Rerunning initFromMedia refreshes name, sync state, position, size and indicators;
            // the overlap lists are left untouched.
            initFromMedia();
        }

        /// <summary>
        /// Set by initFromMedia from the media's OverlayIcon; collapsed unless that icon is the top
        /// sync indicator.
        /// </summary>
        Visibility mSyncIndicatorTop = Visibility.Collapsed;
        public Visibility SyncIndicatorTop
        {
            get { return mSyncIndicatorTop; }
            set { 
                mSyncIndicatorTop = value;
                RaisePropertyChanged("SyncIndicatorTop");
            }
        }

        /// <summary>
        /// Set by initFromMedia; collapsed unless the media's OverlayIcon is the bottom sync
        /// indicator.
        /// </summary>
        Visibility mSyncIndicatorBottom = Visibility.Collapsed;
        public Visibility SyncIndicatorBottom
        {
            get { return mSyncIndicatorBottom; }
            set { 
                mSyncIndicatorBottom = value;
                RaisePropertyChanged("SyncIndicatorBottom");
            }
        }

        #region MultiselectLog
        // only used to set the selection border right now. SelecteClips() from TimelineViewModel is the main method.
        bool m_bIsMultiSelected;
        /// <summary>
        /// Notifies StrokeThickness only on a real change, since the border width is derived from
        /// this flag.
        /// </summary>
        public bool IsMultiSelected
        {
            get
            {
                return m_bIsMultiSelected;    
            }
            set
            {
                if (value != m_bIsMultiSelected)
                {
                    m_bIsMultiSelected = value;
                    RaisePropertyChanged("StrokeThickness");
                }
            }
        }

        /// <summary>
        /// A 4 px border when multi-selected and 1 px otherwise.
        /// </summary>
        public double StrokeThickness
        {
            get
            {
                if (IsMultiSelected)
                {
                    return 4;
                }
                return 1;
            }
        }
        #endregion

        /// <summary>
        /// Re-notified when the media reports IsDriftCorrected, so bindings reread the media's
        /// name.
        /// </summary>
        public string MediaName
        {
            get
            {
                return AssociatedMedia.Name;
            }
        }

        //
        // Waveform display.
        //
        WELSATROModel.Interfaces.IPDNMinMaxBuffer m_MinMaxBuffer = null;
        /// <summary>
        /// The setter assigns under a lock on this segment while the getter reads without one.
        /// WaveformLines_Make passes the current buffer to the drawing routine and stores whatever
        /// it returns here, so each draw receives the buffer produced by the previous one.
        /// </summary>
        public WELSATROModel.Interfaces.IPDNMinMaxBuffer MinMaxBuffer    
        { 
            get
            {
                return m_MinMaxBuffer; 
            }
            set
            {
                lock (this)
                {
                    m_MinMaxBuffer = value;
                }
            }
        }

        /// <summary>
        /// Last gain written through this segment's setter; the getter ignores it and reads the
        /// bin's gain.
        /// </summary>
        double m_dGain_dB = 0;

        public double Gain_dB
        {
            get
            {
                return AssociatedMedia.MediaBin.Gain_dB;
            }
            // Writes the value through to the media bin, which the waveform drawing reads, and
            // requests a redraw. The write happens when the value differs from either the last
            // value set here or the bin's current gain.
            set
            {
                if (value != m_dGain_dB || value != AssociatedMedia.MediaBin.Gain_dB)
                {
                    m_dGain_dB = value;
                    AssociatedMedia.MediaBin.Gain_dB = value;
                    RaisePropertyChanged("WaveformLines");
                }
            }
        }

        


        // display the cached waveform, if available.
        public Thickness MarginBitmap
        {
            // When the timeline is scrolled past the segment's left edge, the bitmap is shifted
            // right by the hidden amount so it lines up with the visible slice WaveformLines
            // renders; otherwise the margin is 0. Example: scroll 500 and offset 300 give a 200 px
            // margin.
            get
            {
                double scaledBitmapMargin = Math.Max(0, ScrollHorizonalOffset - OffsetPixels);
                return new Thickness(scaledBitmapMargin, 0, 0, 0);
            }
        }

        /// <summary>
        /// Last rendered waveform bitmap, returned again while every captured input below still
        /// matches.
        /// </summary>
        private RenderTargetBitmap m_bmpWaveform = null;

        /// <summary>
        /// Inputs captured at the last render; WaveformLines compares each with its current value
        /// and renders again on any difference.
        /// </summary>
        double m_dCachedWidth = 0;
        double m_dCachedHeight = 0;
        double m_dCachedPixelsPerSecond = 0;
        double m_dCachedOffset = 0;
        double m_dCachedScrollHorizonalOffset = 0;
        double m_dCachedViewPortWidth = 0;
        double m_dCachedGain_dB = 0;
        /// <summary>
        /// Line count of the last render; zero forces a new render, so a drawing that produced no
        /// lines is never served from the cache.
        /// </summary>
        double m_dLineCount = 0;
        
        /// <summary>
        /// Media progress values and whether a waveform cache exists are part of the cache key,
        /// because they change what the drawing routine produces and the progress text it returns.
        /// </summary>
        double m_transcodeProgress = 0;
        double m_driftCorrectionProgress = 0;
        double m_extractAudioProgress = 0;
        double m_levelAudioProgress = 0;
        bool m_waveformCacheReady = false;
        public BitmapSource WaveformLines
        {
            // Returns null until DisplayUpdate has supplied a non-zero size, when the segment lies
            // wholly outside the viewport, or when the visible slice is one pixel wide or less.
            // Otherwise it renders only the visible part, from max(scroll, offset) to min(scroll +
            // viewport, offset + width). Example: offset 300, width 1000, scroll 500 and viewport
            // 600 give 500 to 1100, a 600 px wide bitmap.
            get
            {
                // draw lines from minmaxbuffer here...
                if (0 != m_dDisplayHeight &&  0 != m_dDisplayWidth)
                {
                    // Cull out cases that aren't in view
                    if (OffsetPixels + WidthPixels < ScrollHorizonalOffset)
                        return null;

                    if (ScrollHorizonalOffset + this.ViewPortWidth < OffsetPixels)
                        return null;

                    double startPixel = Math.Max(ScrollHorizonalOffset, OffsetPixels);
                    double endPixel = Math.Min(ScrollHorizonalOffset + this.ViewPortWidth, OffsetPixels + WidthPixels);

                    // Rounded to whole pixels because the bitmap needs an integer width.
                    int bitmapWidth = (int)(Math.Round(endPixel - startPixel));
                    if (1 >= bitmapWidth)
                    {
                        return null;
                    }

                    // Serves the cached bitmap only when an earlier render produced lines and
                    // every input, including gain and each media progress value, still equals the
                    // captured value; the doubles are compared exactly.
                    if (0 != m_dLineCount && null != m_bmpWaveform && 
                        m_dCachedWidth == m_dDisplayWidth && 
                        m_dCachedHeight == m_dDisplayHeight && 
                        m_dCachedPixelsPerSecond == PixelsPerSecond && 
                        m_dCachedOffset == OffsetSec &&
                        m_dCachedScrollHorizonalOffset == ScrollHorizonalOffset &&
                        m_dCachedViewPortWidth == ViewPortWidth &&
                        m_dCachedGain_dB == AssociatedMedia.MediaBin.Gain_dB &&
                        m_transcodeProgress             == AssociatedMedia.TranscodeProgress &&
                        m_driftCorrectionProgress       == AssociatedMedia.DriftCorrectionProgress &&
                        m_extractAudioProgress          == AssociatedMedia.ExtractAudioProgress &&
                        m_levelAudioProgress            == AssociatedMedia.LevelAudioProgress &&
                        m_waveformCacheReady            == (AssociatedMedia.WaveformCache != null) )
                    {
                        return m_bmpWaveform;
                    }

                    // Captures the key before drawing, so the next read compares against the state
                    // this render used.
                    m_waveformCacheReady            = AssociatedMedia.WaveformCache != null;
                    m_dCachedWidth                  = m_dDisplayWidth;
                    m_dCachedHeight                 = m_dDisplayHeight;
                    m_dCachedPixelsPerSecond        = PixelsPerSecond;
                    m_dCachedOffset                 = OffsetSec;
                    m_dCachedScrollHorizonalOffset  = ScrollHorizonalOffset;
                    m_dCachedViewPortWidth          = ViewPortWidth;
                    m_dCachedGain_dB                = AssociatedMedia.MediaBin.Gain_dB;
                    m_transcodeProgress             = AssociatedMedia.TranscodeProgress;
                    m_driftCorrectionProgress       = AssociatedMedia.DriftCorrectionProgress;
                    m_extractAudioProgress          = AssociatedMedia.ExtractAudioProgress;
                    m_levelAudioProgress            = AssociatedMedia.LevelAudioProgress;


                    // Add lines to the collection that might make up the waveform
                    Collection<WELSATROWaveformView.LineSpec> lines = new Collection<WELSATROWaveformView.LineSpec>();
                    string progressText = null;
                    // Fills lines with waveform geometry local to the visible slice and may set
                    // progressText, which is drawn afterwards when it is non-null.
                    WaveformLines_Make(ref lines, out progressText);

                    

                    // DRAW LINES INTO DRAWING VISUAL (this will be used to create a bitmap)
                    DrawingVisual drawingVisual = new DrawingVisual();
                    
                    DrawingContext drawingContext = drawingVisual.RenderOpen();

                    // Brushes and pens are built fresh on every render: a 1 px red pen, a 2 px pen
                    // from the blue brush, and a 1 px pen from the offWhite brush.
                    Brush offWhite = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x65, 0x65, 0x65));
                    Brush blue     = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x42, 0x8A, 0xC9));
                    Pen redPen  = new Pen(Brushes.Red, 1);
                    Pen bluePen = new Pen(blue, 2);
                    Pen offWhitePen = new Pen(offWhite, 1);
                    Point start = new Point();
                    Point end = new Point();
                    foreach (WELSATROWaveformView.LineSpec line in lines)
                    {
                        start.X = line.X1;
                        start.Y = line.Y1;

                        end.X = line.X2;
                        end.Y = line.Y2;

                        // draw a minimum sized line
                        if (line.Y1 == line.Y2 && line.X1 == line.X2)
                            end.Y = line.Y2 + 1;

                        // Picks the pen by the line's color selection; any selection other than
                        // Red or Blue is drawn with the offWhite pen.
                        if (line.LineColor == WELSATROWaveformView.LineSpec.ColorSelection.Red)
                        {
                            drawingContext.DrawLine(redPen, start, end);
                        }
                        else if (line.LineColor == WELSATROWaveformView.LineSpec.ColorSelection.Blue)
                        {
                            drawingContext.DrawLine(bluePen, start, end);
                        }
                        else
                            drawingContext.DrawLine(offWhitePen, start, end);
                    }

                    if (null != progressText)
                    {
                        // Progress text uses Calibri at size 11, placed 4 px from the left and 15
                        // px above the vertical middle, formatted with the en-US culture whatever
                        // the user's culture is.
                        Typeface font = new Typeface("Calibri");
                        FormattedText formattedText = new FormattedText(progressText, System.Globalization.CultureInfo.GetCultureInfo("en-us"), System.Windows.FlowDirection.LeftToRight, font, 11, Brushes.Black);

                        drawingContext.DrawText(formattedText, new Point(4,(m_dDisplayHeight/2) - 15));
                    }

                    // save RenderTargetBitmap to member variable for cacheing
                    drawingContext.Close();
                    // The drawing context is closed before this so the visual holds the finished
                    // drawing when rendered; the height is rounded and kept at least 1 pixel
                    // because the bitmap needs a positive size.
                    int height = (int)Math.Max(1, Math.Round(m_dDisplayHeight));
                    // At 96 dpi one bitmap pixel equals one device-independent unit, matching the
                    // pixel values used for layout.
                    m_bmpWaveform = new RenderTargetBitmap(bitmapWidth, height, 96, 96, PixelFormats.Default);
                    m_bmpWaveform.Render(drawingVisual);

                    // Stored so the cache check can tell an empty render from a usable one.
                    m_dLineCount = lines.Count;
                    return m_bmpWaveform;
                }
                else 
                {
                    return null;
                }
             
            }
        }

        double m_dDisplayWidth = 0;
        double m_dDisplayHeight = 0;
        /// <summary>
        /// Called with the control's size; a redraw is requested only when the size actually
        /// changes. Both values must be non-zero before WaveformLines renders anything.
        /// </summary>
        public void DisplayUpdate(double dWidth, double dHeight)
        {
            if (dWidth != m_dDisplayWidth || dHeight != m_dDisplayHeight)
            {
                m_dDisplayWidth = dWidth;
                m_dDisplayHeight = dHeight;
                RaisePropertyChanged("WaveformLines");
            }
        }

        // makes a collection of lines from members of the minmaxbuffer
        //  only for the part of the clip that is within the visible viewport,
        //  scaled to the height of the control
        //
        // OUT: collection of Linespecs for drawing.
        //
        protected void WaveformLines_Make(ref Collection<WELSATROWaveformView.LineSpec> lines, out string progressText)
        {
            // Read once into a local so the rest of the method uses a single media reference.
            IPDNMedia associatedMedia = AssociatedMedia;

            WELSATROWaveformView.DrawLineContext drawLineContext = new WELSATROWaveformView.DrawLineContext();
            ulong defaultDrawLineOffsetPixels = 1; // appears to be a border
            // Visible range in segment-local pixels, from the hidden left part up to the end of
            // the viewport, capped at the segment width. Example: offset 300, width 1000, scroll
            // 500 and viewport 600 give 200 to 800.
            double startPixel = Math.Max(0, ScrollHorizonalOffset - OffsetPixels);
            double endPixel = Math.Min(WidthPixels, ScrollHorizonalOffset + this.ViewPortWidth - OffsetPixels);
            // When the segment is wholly right or wholly left of the viewport, startX and endX are
            // both set to 0.
            if (ScrollHorizonalOffset + this.ViewPortWidth <= OffsetPixels)
            {
                drawLineContext.startX = 0;
                drawLineContext.endX = 0;
            }
            else if (ScrollHorizonalOffset >= OffsetPixels + WidthPixels)
            {
                drawLineContext.startX = 0;
                drawLineContext.endX = 0;
            }
            else
            {
                // These outer lines which determine the boundaries of the waveform will not be drawn.
                // Set them to 1 px from the edges, both start and end, so they don't get drawn
                drawLineContext.startX = defaultDrawLineOffsetPixels;
                // The segment width is truncated to whole pixels by the cast before the 1 px
                // border is subtracted.
                drawLineContext.endX = (ulong)(WidthPixels) - defaultDrawLineOffsetPixels;
            }

            drawLineContext.lineCounter = 0;

            //
            // Convert pixels to time (start, end) for passing into DrawLineInCollection
            // 
            int timeScale = Math.Max(1, (int)(Math.Ceiling(this.PixelsPerSecond)));
            CMTime cmStart = new CMTime((long)(timeScale * (startPixel / PixelsPerSecond)), timeScale);
            // account for in point
            cmStart = CMTimeManaged.CMTime.CMTimeAdd(cmStart, AssociatedMedia.In);
            // A negative pixel span is clamped so the duration is never below 0.
            CMTime cmduration = new CMTime((long)(Math.Max(0, timeScale * ((endPixel - startPixel) / PixelsPerSecond))), timeScale);
            CMTimeRange cmTimeRange = new CMTimeRange(cmStart, cmduration); 
            // draw these into the bitmap
            double fps = associatedMedia.MediaBin.FrameRate == null ? associatedMedia.MediaBin.Project.FrameRate : (double)associatedMedia.MediaBin.FrameRate;
            double gain_dB = associatedMedia.MediaBin.Gain_dB;
            double pixelWidth = endPixel - startPixel;
            double viewHeight = m_dDisplayHeight;
            {
                // The current buffer is passed in and the returned one replaces it in
                // MinMaxBuffer.
                MinMaxBuffer = WELSATROWaveformView.DrawLineInCollection(pixelWidth, viewHeight,
                                                                    associatedMedia,
                                                                    0,
                                                                    cmTimeRange,
                                                                    fps, // fps, fallback to project fps
                                                                    gain_dB,
                                                                    MinMaxBuffer,
                                                                    false,
                                                                    true,
                                                                    drawLineContext, lines, out progressText);
            }
        }

        double m_dScrollHorizonalOffset = 0;
        public double ScrollHorizonalOffset
        {
            get
            {
                return m_dScrollHorizonalOffset;
            }
            // Ignores unchanged values; a change requests both a redraw and a bitmap margin
            // update, since the visible slice and its position both depend on the scroll.
            set
            {
                if (value != m_dScrollHorizonalOffset)
                {
                    m_dScrollHorizonalOffset = value;
                    RaisePropertyChanged("WaveformLines");
                    RaisePropertyChanged("MarginBitmap");
                }
            }
        }

        /// <summary>
        /// Defaults to 2500 px until the view sets its real width; a change notifies only
        /// WaveformLines, not MarginBitmap.
        /// </summary>
        double m_dViewPortWidth = 2500;
        public double ViewPortWidth
        {
            get
            {
                return m_dViewPortWidth;
            }
            set
            {
                if (value != m_dViewPortWidth)
                {
                    m_dViewPortWidth = value;
                    RaisePropertyChanged("WaveformLines");
                }
            }
        }
    }
}
