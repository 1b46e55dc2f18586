/*
 * Turns the audio of the media in a media bin into waveform line drawings on WPF canvases, centred
 * on a playhead and spanning a time window. drawRect works out the visible time range from
 * playheadPosition and timeWindow, first snapping the playhead to a frame if asked.
 * drawWindowedWaveformforTimeRange then walks the bin's media in start order and gives each
 * overlapping item its own child canvas. drawWindowedWaveformforMedia maps that window slice onto
 * the media's own timeline, and drawWaveformInRect turns the LineSpec list built by
 * DrawLineInCollection into Line shapes. Decimated min/max buffers are cached per media position
 * in minMaxBufferArray, and assigning a new mediaBin resets that cache.
 */
using WELSATROModel;
using WELSATROModel.Interfaces;
using System;
using System.Linq;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;
using System.Collections.ObjectModel;

using GalaSoft.MvvmLight;

using CMTimeManaged;

namespace IXRERA.WaveformControl
{
	public class WELSATROWaveformView : ViewModelBase
	{
		WaveformItemModel waveformData;
		public WaveformItemModel WaveformData
		{
			get
			{
				return waveformData;
			}
			set
			{
				waveformData = value;
				// Assigning through the property setters means each copied value raises its own
				// change notification, and a different bin rebuilds the buffer cache.
				this.mediaBin = waveformData.mediaBin;
				this.playheadPosition = waveformData.playheadPosition;
				this.timeWindow = waveformData.timeWindow;
			}
		}
		
		
        /// <summary>
        /// The window currently drawn, recomputed by drawRect on each call: it starts half of
        /// timeWindow before playheadPosition and lasts timeWindow.
        /// </summary>
        protected CMTimeRange timeRange { get; set; }
        /// <summary>
        /// One cached min/max buffer per media slot, indexed by position in the sorted media set.
        /// It is sized from the bin's MediaSet count when mediaBin is assigned, and is null while
        /// mediaBin is null.
        /// </summary>
        IPDNMinMaxBuffer[] minMaxBufferArray { get; set; }

        #region Getter/Setters

        IPDNMediaBin _mediaBin;
        /// <summary>
        /// Gets or sets the MediaBin.  This is the required initializing property for the WELSATROWaveformView control
        /// </summary>
        public IPDNMediaBin mediaBin
        {
            get
            {
                return _mediaBin;
            }
            set
            {
                // Assigning the same bin again keeps the cache and raises no notification.
                if (_mediaBin != value)
                {
                    _mediaBin = value;
                    RaisePropertyChanged("mediaBin");

                    if (mediaBin == null)
                    {
                        minMaxBufferArray = null;
                    }
                    else
                    {
                        // A fresh array drops the buffers computed for the previous bin, so its
                        // waveforms are not reused for the new one.
                        minMaxBufferArray = WELSATROMinMaxBuffer.makeArrayOfBuffers(mediaBin.MediaSet.Count);
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the timeWindow. This is the time width of the time range shown in the view
        /// </summary>
        CMTime _timeWindow;
        public CMTime timeWindow
        {
            get
            {
                return _timeWindow;
            }
            set
            {
                if (_timeWindow != value)
                {
                    _timeWindow = value;
                    RaisePropertyChanged("timeWindow");
                }
            }
        }

        /// <summary>
        /// Gets or sets the playheadPosition. This is the time at the center of the view, usually corresponding the the playhead position
        /// </summary>
        CMTime _playheadPosition;
        public CMTime playheadPosition
        {
            get
            {
                return _playheadPosition;
            }
            set
            {
                if (_playheadPosition != value)
                {
                    _playheadPosition = value;
                    RaisePropertyChanged("playheadPosition");
                }
            }
        }

        /// <summary>
        /// Gets or sets the nearestFrame, if the playheadPosition should be constrained to the nearest frame.
        /// </summary>
        bool _nearestFrame = false;
        /// <summary>
        /// Read only by drawRect; when true there, the playhead itself is rewritten to the nearest
        /// frame boundary.
        /// </summary>
        public bool nearestFrame
        { 
            get
            {
                return _nearestFrame;
            }
            set
            {
                if (_nearestFrame != value)
                {
                    _nearestFrame = value;
                    RaisePropertyChanged("nearestFrame");
                }
            }
        }
        
        #endregion
        
        

		#region Methods

        /// <summary>
        /// Describes one line segment without any WPF types, so DrawLineInCollection can build
        /// geometry on its own; drawWaveformInRect later maps each ColorSelection to a brush.
        /// </summary>
        public class LineSpec {
            public enum ColorSelection { Red, Blue, Grey };

            public LineSpec(double dX1, double dY1, double dX2, double dY2, ColorSelection cSelection, double width = 1)
            {
                X1 = dX1;
                Y1 = dY1;
                X2 = dX2;
                Y2 = dY2;
                LineColor = cSelection;
                Width = width;
            }

            public double X1 { get; set; }
            public double Y1 { get; set; }
            public double X2 { get; set; }
            public double Y2 { get; set; }
            public double Width { get; set; }
            public ColorSelection LineColor { get; set; }
        }

        /// <summary>
        /// Limits drawing to a horizontal slice: lineCounter counts the sample columns seen, and
        /// only the columns numbered startX through endX inclusive are drawn.
        /// </summary>
        public class DrawLineContext {
            public ulong startX;
            public ulong endX;
            public ulong lineCounter;

            // Counts every call and only allows the lines between startX and endX
            public bool ShouldDrawLine()
            {
                // Example: startX 5 and endX 10 let the calls with counter values 5 to 10 through.
                // The counter also advances on rejected calls, so it stays aligned with the sample
                // index.
                ulong current = lineCounter;
                lineCounter++;
                if (current < startX || current > endX)
                    return false;
                return true;
            }
        }

        static private void drawLine(Collection<LineSpec> buffer, double x1, double y1, double x2, double y2, LineSpec.ColorSelection cSelection, double width = 1)
        {
            LineSpec ls = new LineSpec(x1, y1, x2, y2, cSelection, width);
            buffer.Add(ls);
        }

        /// <summary>
        /// Returns the buffer that was drawn, which may be newly fetched, so the caller can cache
        /// it. The canvas Width and Height, not its ActualWidth and ActualHeight, set the drawing
        /// extent.
        /// </summary>
        static public IPDNMinMaxBuffer drawWaveformInRect(Canvas rect, IPDNMedia media, int audioTrackIndex, CMTimeRange timeRange, double frameRate, double gain_dB, IPDNMinMaxBuffer minMaxBuffer, bool drawFrameLines, DrawLineContext drawLineContext)
        {
            double pixelWidth = rect.Width;
            double pixelHeight = rect.Height;

            // Draw background
            LinearGradientBrush brush = new LinearGradientBrush();
            // A single stop at offset 0.5 gives a uniform Gainsboro fill.
            brush.GradientStops.Add(new GradientStop(Colors.Gainsboro, 0.5));
            rect.Background = brush;

            Collection<LineSpec> lineBuffer = new Collection<LineSpec>();
            string progressText;

            // The progress label is produced but not used by this method.
            minMaxBuffer = DrawLineInCollection(pixelWidth, pixelHeight, media, audioTrackIndex, timeRange, frameRate, gain_dB,
                                                minMaxBuffer, drawFrameLines, true, drawLineContext, lineBuffer, out progressText);
            // Draw on top of UI canvas contents
            Brush DarkGreyBrush = new SolidColorBrush(Color.FromRgb(101, 101, 101));
            Brush LightBlueBrush = new SolidColorBrush(Color.FromRgb(66, 138, 201));
            
            foreach (LineSpec line in lineBuffer)
            {
                Line l = new Line();
                l.StrokeThickness = line.Width;
                if (line.LineColor == LineSpec.ColorSelection.Red)
                {
                    l.Stroke = Brushes.Red;
                }
                else if (line.LineColor == LineSpec.ColorSelection.Blue)
                {
                    l.Stroke = LightBlueBrush;
                }
                else
                {
                    l.Stroke = DarkGreyBrush;
                }
                l.SnapsToDevicePixels = true;
                l.SetValue(RenderOptions.EdgeModeProperty, EdgeMode.Aliased);
                l.X1 = line.X1;
                l.X2 = line.X2;
                l.Y1 = line.Y1;
                l.Y2 = line.Y2;
                if (line.Y1 == line.Y2 && line.X1 == line.X2)
                {
                    // Expand single pixel magnitude samples 1 pixel so they are visible
                    l.Y2 = line.Y2+1;
                }
                // Lines are added on top of the canvas's existing children; nothing is cleared
                // here.
                rect.Children.Add(l);
            }
            
            return minMaxBuffer;
        }

        /// <summary>
        /// Fills buffer with LineSpecs for one media slice of dWidth by dHeight pixels: a grey
        /// centre line, one vertical min-to-max line per decimated sample column, a red marker
        /// where each silent run starts, and a blue progress line. progressText gets a label only
        /// when a media progress value lies strictly between 0 and 1.
        /// </summary>
        static public IPDNMinMaxBuffer DrawLineInCollection(double dWidth, double dHeight, IPDNMedia media, int audioTrackIndex, CMTimeRange timeRange, double frameRate, double gain_dB,
                                                        IPDNMinMaxBuffer minMaxBuffer, bool drawFrameLines, bool bSelected, DrawLineContext drawLineContext,
                                                        Collection<LineSpec> buffer, out string progressText)
        {
            double pixelWidth = dWidth;
            double pixelHeight = dHeight;

            double inSeconds = CMTime.CMTimeGetSeconds(timeRange.start);
            double durationInSeconds = CMTime.CMTimeGetSeconds(timeRange.duration);
            progressText = null;

            if (drawFrameLines)
            {
                // Get frame rate from arg, not media (since TransitionMedia may have different framerate)
                double frameRateLocal = frameRate;

                if (frameRateLocal > 0)
                {
                    // Example: 25 fps over a 2 s range is 50 frames, and 1000 px across that is 20
                    // px per frame, exactly the threshold.
                    double screenWidthInFrames = frameRateLocal * durationInSeconds;
                    double pixelsPerFrame = pixelWidth / screenWidthInFrames;

                    // Stop drawing frame lines if it gets too small
                    if (pixelsPerFrame >= 20)
                    {
                        double[] frameDash = new double[2];
                        frameDash[0] = 2.0;
                        frameDash[1] = 2.0;

                        double frameIndexOffset = inSeconds * frameRateLocal;
                        // Ceiling picks the first whole frame at or after the range start: at 1.3
                        // s and 25 fps the offset is 32.5, so frame 33 lies half a frame in.
                        int firstFrameIndex = (int)Math.Ceiling(frameIndexOffset);
                        int endFrameIndex = (int)Math.Ceiling((inSeconds + durationInSeconds) * frameRateLocal);
                        for (int i = firstFrameIndex; i < endFrameIndex; i++)
                        {
                            double xLine = (i - frameIndexOffset) * pixelsPerFrame;  // Adjust to seconds
                            if (xLine >= pixelWidth)
                                break;
                        }
                    }
                }
            }

            int origin = 0;

            // Make required fixup here for timeRange beginning before zero,
            // since the media starts later. Adjust the resulting
            // rect so the final part of it won't be drawn.
            CMTimeRange dRange = timeRange;

            if (inSeconds < 0)
            {
                // Example: a 10 s range starting at -2 s on 500 px gives origin ceil(500*2/10) =
                // 100 px and narrows dRange to 0 to 8 s, so the samples begin 100 px in.
                origin += (int)Math.Ceiling(pixelWidth * (-inSeconds) / durationInSeconds);
                dRange = new CMTimeRange(CMTime.kCMTimeZero, CMTime.CMTimeAdd(timeRange.start, timeRange.duration));
            }

            // Watch out for super short ranges (like .1 second zoomed in a lot)
            // which would result in a 0 width sample range.
            long samplesInRange = 0;

            if (timeRange.duration.value != 0)
            {
                // The pixel width is scaled by dRange's share of the full range, giving one sample
                // per pixel column; in the example above that is floor(500*8/10) = 400.
                samplesInRange = (long)Math.Floor(pixelWidth * CMTime.CMTimeGetSeconds(dRange.duration) / CMTime.CMTimeGetSeconds(timeRange.duration));
            }
            // When the range has zero length or rounds to under one column, nothing is fetched or
            // drawn, not even the progress line, and the incoming buffer is returned unchanged.
            if (samplesInRange <= 0)
                return minMaxBuffer;
                
            // Get the waveform for audio from media, as long as it contains sampleBuffer cache
            if (media.WaveformCache != null)
            {
                // A passed buffer is reused only if its range, track and sample count all match;
                // any change of zoom, scroll or width forces a new decimation. Media without a
                // waveform cache draws the passed buffer as it is.
                if (minMaxBuffer == null || !(CMTimeRange.CMTimeRangeEqual(dRange, minMaxBuffer.timeRange) && audioTrackIndex == minMaxBuffer.audioTrackIndex &&
                                              samplesInRange == (long)minMaxBuffer.count))
                {
                    minMaxBuffer = media.GetDecimatedMinMaxAudioSamplesForTimeRange(dRange, audioTrackIndex, samplesInRange);
                }
            }
            
            if (minMaxBuffer != null)
            {
                drawLine(buffer, 0.0, pixelHeight/2, pixelWidth, pixelHeight/2, LineSpec.ColorSelection.Grey, 1);

                TMinMax prevMinMax = new TMinMax();
                // Converts decibels to an amplitude factor: 0 dB gives 1, +6 dB about 2, and -20
                // dB gives 0.1.
                double gainScale = Math.Pow(10, gain_dB / 20.0);
                
                LineSpec.ColorSelection drawingColor = LineSpec.ColorSelection.Grey;
            
                bool silence = false;
                // Sample k becomes pixel column k + origin.
                for (ulong k = 0; k < minMaxBuffer.count; k++)
                {
                    if (drawLineContext != null)
                    {
                        if (!drawLineContext.ShouldDrawLine())
                        {
                            continue;
                        }
                    }
                    
                    // A min of float.MaxValue marks a column without audio. Only the first column
                    // of such a run gets a red line from the top to the centre, and prevMinMax is
                    // left untouched until audio resumes.
                    if (minMaxBuffer.data[k].min == float.MaxValue)
                    {
                        drawingColor = LineSpec.ColorSelection.Red;
                        if (!silence)
                        {
                            drawLine(buffer, (int)k + origin, 0, (int)k + origin, dHeight/2, drawingColor, 1);
                            silence = true;
                        }
                    }
                    else
                    {
                        if (silence)
                        {
                            drawingColor = LineSpec.ColorSelection.Grey;
                            silence = false;
                        }
                        
                        // Don't go outside the bounds of the screen
                        int minMag = (int) Math.Max(0, Math.Min(dHeight, (minMaxBuffer.data[k].min * gainScale + 1.0) / 2.0 * dHeight));
                        
                        int maxMag = (int) Math.Max(0, Math.Min(dHeight, (minMaxBuffer.data[k].max * gainScale + 1.0) / 2.0 * dHeight));
                        
                        drawLine(buffer, (int)k + origin, dHeight - minMag, (int)k + origin, dHeight - maxMag, drawingColor, 1);
                        // If we jump from one magnitude to the next, then connect them so we see a contigious line
                    if (k > 0)
                    {
                        // When this column's range does not overlap the previous one, a connector
                        // fills the gap, for example from a previous max of 40 up to a new min of
                        // 55. For k of 1 or more, (int)(k - 0.5) truncates to column k - 1.
                        if (minMag > prevMinMax.max)
                            drawLine(buffer, (int)(k - 0.5) + origin, dHeight - prevMinMax.max, (int)(k - 0.5) + origin, dHeight - prevMinMax.max - (minMag - prevMinMax.max), drawingColor, 1);
                        else if (maxMag < prevMinMax.min)
                            drawLine(buffer, (int)(k - 0.5) + origin, dHeight - maxMag, (int)(k - 0.5) + origin, dHeight - maxMag - (prevMinMax.min - maxMag), drawingColor, 1);
                    }

                        // Remember point for next time around loop
                        prevMinMax.min = minMag;
                        prevMinMax.max = maxMag;
                    }
                }
            }
                
            // Draw media is being extracted right now
            double pixelWidthForProgScale = Math.Min(drawLineContext.endX - drawLineContext.startX, pixelWidth);
            double drawProgress = 0.0;
            
            // The tasks are checked in a fixed order (transcode, drift correction, audio
            // extraction, levelling), and only the first one in progress is shown; values of
            // exactly 0 or 1 count as idle.
            if (media.TranscodeProgress > 0.0 && media.TranscodeProgress < 1.0)
            {
                drawProgress = media.TranscodeProgress;
                progressText = "Preparing audio for playback";
            }
            else if (media.DriftCorrectionProgress > 0.0 && media.DriftCorrectionProgress < 1.0)
            {
                drawProgress = media.DriftCorrectionProgress;
                progressText = "Correcting drift";
            }
            else if (media.ExtractAudioProgress > 0.0 && media.ExtractAudioProgress < 1.0)
            {
                drawProgress = media.ExtractAudioProgress;
                progressText = "Preparing waveform";
            }
            else if (media.LevelAudioProgress > 0.0 && media.LevelAudioProgress < 1.0)
            {
                drawProgress = media.LevelAudioProgress;
                progressText = "Levelling";
            }

            // Draw progress bar if partial
            double margin = 0;
            double progress_height = 2;
            // This line is always added. With no task in progress it has zero length at origin,
            // and drawWaveformInRect stretches it down by one pixel.
            drawLine(buffer, origin, (pixelHeight/2) + margin, origin + (drawProgress * pixelWidthForProgScale),
                         (pixelHeight/2) + margin, LineSpec.ColorSelection.Blue, progress_height);
            
            return minMaxBuffer;
        }

        /// <summary>
        /// Draws each media item whose range overlaps windowTimeRange into dirtyRect, each on its
        /// own child canvas placed at its pixel offset. The bin's project object stays locked for
        /// the whole walk, which holds off other code locking that same object.
        /// </summary>
        public void drawWindowedWaveformforTimeRange(CMTimeRange windowTimeRange, Canvas dirtyRect, double ptsPerSecond, double frameRate, double verticalMargin)
        {
            IPDNProject lockObjForProject = mediaBin.Project;
            lock (lockObjForProject)
            {
                ReadOnlyCollection<IPDNMedia> sorted_media = mediaBin.MediaSetSortedByStartUsingClipGroups;
                // i is the media's position in the sorted set and indexes minMaxBufferArray. It
                // also advances for media ending before the window, but the continue for media
                // starting right of the canvas skips the increment.
                int i = 0;
                foreach (var media in sorted_media)
                {
                    CMTimeRange media_range = media.TimeRangeUsingClipGroup;

                    // Stop once media starts after range to draw
                    if (CMTime.CMTimeCompare(CMTimeRange.CMTimeRangeGetEnd(windowTimeRange), media_range.start) <= 0)
                        break;
                    
                    // Only draw media within desired time range
                    if (CMTime.CMTimeCompare(CMTimeRange.CMTimeRangeGetEnd(media_range), windowTimeRange.start) > 0)
                    {
                        // Compute offset within window (scaled to pixels)
                        double media_position_offset = CMTime.CMTimeGetSeconds(CMTime.CMTimeSubtract(media_range.start, windowTimeRange.start)) * ptsPerSecond;
                        // Example: a window from 10 s at 50 px per second and media from 8 s to 14
                        // s give offsets of -100 and 200 px.
                        double media_end_offset = CMTime.CMTimeGetSeconds(CMTime.CMTimeSubtract(CMTimeRange.CMTimeRangeGetEnd(media_range), windowTimeRange.start)) * ptsPerSecond;
                        double rectSize_width = dirtyRect.ActualWidth;
                        double rectSize_height = dirtyRect.ActualHeight;

                        Canvas drawCanvas = new Canvas();
                        Canvas.SetLeft(drawCanvas, media_position_offset);

                        // Set width such that there is at least 3 pixels for each piece while not overlapping others
                        // -1 to try to make adjacent segments show as separate
                        drawCanvas.Width = Math.Max(3, media_end_offset - media_position_offset - 1);
                        drawCanvas.Height = dirtyRect.ActualHeight;

                        // Don't draw if it starts off screen to the right
                        if (media_position_offset > dirtyRect.ActualWidth)
                            continue;

                        dirtyRect.Children.Add(drawCanvas);

                        // Reuse the buffer from the previous draw, if there is one
                        IPDNMinMaxBuffer minMaxBuffer = null;
                        // Positions past the array's end get no cached buffer, and their result is
                        // not stored.
                        if (i < minMaxBufferArray.Length)
                            minMaxBuffer = minMaxBufferArray[i];

                        DrawLineContext drawLineContext = new DrawLineContext();
                        // Example: an offset of -100 px gives startX 100 and endX 100 plus the
                        // canvas width, so the first 100 columns, which lie left of the window,
                        // are skipped.
                        drawLineContext.startX = media_position_offset < 0 ? (ulong)Math.Abs(media_position_offset) : 0;
                        drawLineContext.endX = drawLineContext.startX + (ulong)dirtyRect.ActualWidth;
                        drawLineContext.lineCounter = 0;

                        // drawOnlyIfCached is true, so media without a waveform cache draws
                        // nothing here; frame lines are turned off.
                        minMaxBuffer = drawWindowedWaveformforMedia(media, media_range, drawCanvas, ptsPerSecond, verticalMargin,
                                                                  frameRate, mediaBin.Gain_dB, true, minMaxBuffer, false, drawLineContext);
                        
                        // Only a non-null result replaces the cached buffer.
                        if (i < minMaxBufferArray.Length  && minMaxBuffer != null)
                            minMaxBufferArray[i] = minMaxBuffer;
                    }
                    i++;
                }
            }
        }
        
        /// <summary>
        /// Converts a timeline range of a media item into the matching range of its source and
        /// draws it into rect_for_clip, always on audio track 0.
        /// </summary>
        static public IPDNMinMaxBuffer drawWindowedWaveformforMedia(IPDNMedia media, CMTimeRange timeRange, Canvas rect_for_clip, double ptsPerSecond,
                                                                    double margin, double frameRate, double gain, bool drawOnlyIfCached, IPDNMinMaxBuffer minMaxBuffer,
                                                                    bool drawForTimeline, DrawLineContext drawLineContext)
        {
            if (!drawOnlyIfCached || media.WaveformCache != null)
            {
                // Example: media placed at 8 s with In 2 s, ClipDuration 10 s and
                // EndUsingClipGroup 18 s, with range 10 to 14 s, gives relativeClipTime 2 s and
                // mediaStart 4 s. The duration is 10 - 2 = 8 s, then minus 18 - 14 = 4 s, leaving
                // 4 s.
                CMTime relativeClipTime = CMTime.CMTimeSubtract(timeRange.start, media.StartUsingClipGroup);
                CMTime mediaStart = CMTime.CMTimeAdd(relativeClipTime, media.In);
                CMTime mediaDuration = CMTime.CMTimeSubtract(media.ClipDuration, relativeClipTime);
                mediaDuration = CMTime.CMTimeSubtract(mediaDuration, CMTime.CMTimeSubtract(media.EndUsingClipGroup, CMTimeRange.CMTimeRangeGetEnd(timeRange)));

                minMaxBuffer = drawWaveformInRect(rect_for_clip, media, 0, new CMTimeRange(mediaStart,mediaDuration), frameRate, gain,
                                                      minMaxBuffer, drawForTimeline, drawLineContext);
            }
            return minMaxBuffer;
        }
        
        /// <summary>
        /// Entry point for a redraw: does nothing without a mediaBin, otherwise works out the frame
        /// rate, window and pixel scale and draws into dirtyRect.
        /// </summary>
        public void drawRect(Canvas dirtyRect)
        {
            if (mediaBin == null)
                return;

            // Adjust playhead to the nearest frame.  Since timerange and used by others to draw the waveform,
            // it cascades through the rest of this code.
            double frameRate;
            // A frame rate on the bin takes priority over the project's.
            if (mediaBin.FrameRate == null)
                frameRate = mediaBin.Project.FrameRate;
            else
                frameRate = (double)mediaBin.FrameRate;

            if (nearestFrame && frameRate > 0)
            {
                double playheadInSeconds = CMTime.CMTimeGetSeconds(playheadPosition);
                
                // Example: 3.43 s at 25 fps is frame 85.75, rounded to 86, which gives 3.44 s. The
                // snapped value is written back through playheadPosition, so it raises a change
                // notification whenever it moves.
                double playheadPositionInFrames = Math.Round(playheadInSeconds * frameRate);
                double adjustedPositionSeconds = playheadPositionInFrames / frameRate;
                playheadPosition = CMTime.CMTimeMakeWithSeconds(adjustedPositionSeconds, mediaBin.FramePeriod.timescale);
            }
            
            // The playHeadPosition is at the center of the screen, so have to offset from there
            CMTime halfTimeWindow = CMTime.CMTimeMultiplyByFloat64(timeWindow, 0.5);
            timeRange = new CMTimeRange(CMTime.CMTimeSubtract(playheadPosition, halfTimeWindow), timeWindow);

            // Pixels per second; a 700 px canvas with a 7 s window gives 100.
            double ptsPerSecond = dirtyRect.ActualWidth / CMTime.CMTimeGetSeconds(timeWindow);
            int margin = 4;
            drawWindowedWaveformforTimeRange(timeRange, dirtyRect, ptsPerSecond, frameRate, margin);
        }

        #endregion
    }
}
