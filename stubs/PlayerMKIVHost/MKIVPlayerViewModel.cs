// Stand-in for the maker's GStreamer video timeline player (GESTimeLinePlayerMKIV.MKIVPlayerViewModel),
// a renderer. It plays nothing: it only keeps IsPlaying as playPause, pause and stop set it and
// shows no video.
using System.Windows;
using TimeLinePlayerViewModelBaseClass;
using WELSATROModel.Interfaces;

namespace GESTimeLinePlayerMKIV
{
    public class MKIVPlayerViewModel : TimeLinePlayerBase
    {
        bool m_bPlaying;

        public MKIVPlayerViewModel(IPDNProject project, string tempPath)
        {
        }

        public override bool IsPlaying { get { return m_bPlaying; } }

        public override void playPause() { m_bPlaying = !m_bPlaying; }
        public override void pause() { m_bPlaying = false; }
        public override void stop() { m_bPlaying = false; }

        public override void seekStart() { }
        public override void seekEnd() { }
        public override void playFaster() { }
        public override void playSlower() { }
        public override void seekNextFrame() { }
        public override void seekPreviousFrame() { }

        public override bool Video1HasPlayableVideo { get; set; }
        public override bool Video2HasPlayableVideo { get; set; }

        public override void StartBulkChange() { }
        public override void FinishBulkChange() { }

        protected override void Dispose(bool disposing) { }

        public override UIElement videoOutput1 { get { return null; } }
        public override UIElement videoOutput2 { get { return null; } }
    }
}
