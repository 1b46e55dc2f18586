/*
 * Holds settable values for a waveform display (track choice, frame timing, visible time span,
 * playhead and media source) in an MvvmLight view model.
 */
using GalaSoft.MvvmLight;
using CMTimeManaged;
using WELSATROModel.Interfaces;

namespace IXRERA.WaveformControl
{
    public class WaveformItemModel : ViewModelBase
    {
        public WaveformItemModel()
        {

        }

        /// <summary>
        /// These are auto-properties, so assigning any of them raises no PropertyChanged event.
        /// </summary>
        public int audioTrackIndex { get; set; }
        public bool drawFrameLines { get; set; }
        public double frameRate { get; set; }
        public CMTime timeWindow { get; set; }
        public CMTime playheadPosition { get; set; }
        public IPDNMediaBin mediaBin { get; set; }
    }
}
