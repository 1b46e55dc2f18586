using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CMTimeManaged;
using IXRERA.WaveformControl;
using WELSATROModel;
using WELSATROModel.Interfaces;
using Xunit;

namespace Tests
{
    // The timeline draws each clip's waveform from its prepared media: WELSATROWaveformView.DrawLineInCollection,
    // called as TimelineSegment.WaveformLines_Make calls it (TimelineSegment itself needs WPF).
    public class TimelineTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "timeline_" + Guid.NewGuid().ToString("N"));
        private readonly UiThread ui = UiThread.Instance;

        public void Dispose() { Directory.Delete(dir, true); }

        // 4 s recording: 2 s of silence, then 2 s of a 440 Hz tone at half scale
        private IPDNMedia PreparedRecording()
        {
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "recorder.wav");
            using (Process p = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -y -f lavfi -i \"aevalsrc='if(gte(t,2),0.5*sin(2*PI*440*t),0)':d=4:s=48000\" -c:a pcm_s16le \"" + path + "\"") { UseShellExecute = false }))
                p.WaitForExit();
            IPDNMedia media = ui.Invoke(() =>
            {
                var project = new WELSATROProject();
                var bin = new WELSATROMediaBin(project, WELSATROMediaType.Audio, WELSATROMediaBin.BinNamePrefixType.Auto, null);
                IPDNMedia added = new WELSATROMedia(parentBin: bin, filepath: path);
                project.PrepareProject();
                return added;
            });
            Assert.True(ui.WaitUntil(() => media.Status == WELSATROMediaPreparationStatus.Ready, TimeSpan.FromMinutes(2)), "preparation: " + media.Status);
            return media;
        }

        [Fact]
        public void SegmentWaveformLinesFollowThePreparedAudio()
        {
            IPDNMedia media = PreparedRecording();
            Assert.NotNull(media.WaveformCache);

            const double width = 200, height = 100;
            var context = new WELSATROWaveformView.DrawLineContext { startX = 0, endX = (ulong)width };
            var range = new CMTimeRange(CMTime.kCMTimeZero, new CMTime(4, 1));
            var lines = new Collection<WELSATROWaveformView.LineSpec>();
            string progressText;
            IPDNMinMaxBuffer buffer = WELSATROWaveformView.DrawLineInCollection(width, height, media, 0, range, 30, 0, null,
                false, true, context, lines, out progressText);

            Assert.Equal((ulong)width, buffer.count);
            Assert.Null(progressText);
            // the centre line, then one vertical line per pixel (plus joins), then an empty progress bar
            WELSATROWaveformView.LineSpec centre = lines.First(), progress = lines.Last();
            Assert.Equal(new[] { 0, height / 2, width, height / 2 }, new[] { centre.X1, centre.Y1, centre.X2, centre.Y2 });
            Assert.Equal(WELSATROWaveformView.LineSpec.ColorSelection.Blue, progress.LineColor);
            Assert.Equal(progress.X1, progress.X2);

            var samples = lines.Skip(1).Take(lines.Count - 2).ToList();
            Assert.All(samples, l => Assert.Equal(WELSATROWaveformView.LineSpec.ColorSelection.Grey, l.LineColor));
            // 2 s of 4 s is pixel 100; half scale reaches a quarter of the height above and below the centre
            Assert.All(samples.Where(l => l.X1 < 99), l => Assert.InRange(Math.Abs(l.Y1 - l.Y2), 0, 1));
            Assert.All(samples.Where(l => l.X1 >= 100), l => Assert.InRange(Math.Abs(l.Y1 - l.Y2), 48, 51));
        }
    }
}
