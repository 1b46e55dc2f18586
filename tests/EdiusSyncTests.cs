using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Linq;
using MGDFCPOM;
using Xunit;

namespace Tests
{
    // The Edius program's sync job below its window (019 Window1.btnSync_Click / ShowProgressAsync):
    // an FCP 7 XML sequence with a camera clip item on a video track and a recorder clip item on an
    // audio track, both cut with ffmpeg from one 20 s noise track: the camera file from 2 s, the
    // recorder's from 5 s. The camera clip item starts 1 s (25 frames) into its file, so in sync
    // the recorder clip item starts 2 s (50 frames at 25 fps) after the camera's.
    public class EdiusSyncFixture : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "edius_" + Guid.NewGuid().ToString("N"));
        public string Xml { get { return Path.Combine(Dir, "cut.xml"); } }

        public EdiusSyncFixture()
        {
            Directory.CreateDirectory(Dir);
            string track = Path.Combine(Dir, "track.wav"), camera = Path.Combine(Dir, "camera.mov"), recorder = Path.Combine(Dir, "recorder.wav");
            FFmpeg("-f lavfi -i anoisesrc=d=20:c=pink:r=48000:a=0.5 -ac 1 \"" + track + "\"");
            FFmpeg("-f lavfi -i testsrc=size=64x48:rate=25 -ss 2 -t 12 -i \"" + track + "\" -map 0:v -map 1:a -t 12 -c:v mpeg4 -c:a pcm_s16le \"" + camera + "\"");
            FFmpeg("-ss 5 -t 12 -i \"" + track + "\" -c:a pcm_s16le \"" + recorder + "\"");
            new XDocument(new XElement("xmeml", new XAttribute("version", 5), new XElement("project", new XElement("name", "P"),
                new XElement("children", new XElement("sequence", new XAttribute("id", "sequence-1"), new XElement("name", "Seq"),
                    new XElement("duration", 500), new XElement("rate", new XElement("timebase", 25), new XElement("ntsc", "FALSE")),
                    new XElement("media",
                        new XElement("video", new XElement("track", Item("clipitem-1", 10, 25, 275, camera))),
                        new XElement("audio", new XElement("track", Item("clipitem-2", 200, 0, 300, recorder))))))))).Save(Xml);
        }

        static XElement Item(string id, int start, int inPoint, int outPoint, string path)
        {
            return new XElement("clipitem", new XAttribute("id", id), new XElement("name", Path.GetFileName(path)),
                new XElement("start", start), new XElement("end", start + outPoint - inPoint), new XElement("in", inPoint), new XElement("out", outPoint),
                new XElement("file", new XAttribute("id", "file-" + id), new XElement("name", Path.GetFileName(path)), new XElement("pathurl", new Uri(path).AbsoluteUri)));
        }

        static void FFmpeg(string arguments)
        {
            using (Process p = Process.Start(new ProcessStartInfo("ffmpeg", "-nostdin -v error -y " + arguments) { UseShellExecute = false }))
                p.WaitForExit();
        }

        public void Dispose() { Directory.Delete(Dir, true); }
    }

    public class EdiusSyncTests : IClassFixture<EdiusSyncFixture>
    {
        const int MSK_PROGRESS_TYPE = 0x0FFF0000, FLAG_ERROR = 0x00100000, FLAG_COMPLETE = 0x00200000, FLAG_FAILED = 0x00300000, HYDERR_CANCEL = 49;
        private readonly EdiusSyncFixture media;

        public EdiusSyncTests(EdiusSyncFixture media) { this.media = media; }

        // Runs the sync as Window1 does (cancel flag cleared, all options off, rename on); cancel
        // presses Cancel right after the start. Returns the final status and the messages.
        static int Sync(MGXmeml xmeml, bool cancel, out string messages)
        {
            int final = 0;
            string text = "";
            var done = new ManualResetEventSlim();
            MGprogressCallback callback = (p, q, szMsg) =>
            {
                if (szMsg != IntPtr.Zero)
                    text += Marshal.PtrToStringAnsi(szMsg) + "\n";
                int type = q & MSK_PROGRESS_TYPE;
                if (type == FLAG_ERROR || type == FLAG_COMPLETE || type == FLAG_FAILED)
                {
                    final = q;
                    done.Set();
                }
                return 0;
            };
            MGSequence sequence = xmeml.Projects().Project(0).Sequences().Sequence(0);
            xmeml.HydraCancel(false);
            sequence.SyncAsynchronous(0, 0, 0, 0, 0, 1, callback, false, string.Empty);
            if (cancel)
                xmeml.HydraCancel(true);
            Assert.True(done.Wait(TimeSpan.FromSeconds(120)), "the sync never finished");
            GC.KeepAlive(callback);
            messages = text;
            return final;
        }

        // Writes the file as Window1.Save does and reads the clip items' starts back.
        int[] WrittenStarts(MGXmeml xmeml)
        {
            string path = Path.Combine(media.Dir, "cut_synced.xml");
            xmeml.Write(path);
            MGXmeml.Read(path);
            return XDocument.Load(path).Descendants("clipitem").OrderBy(c => (string)c.Attribute("id")).Select(c => (int)c.Element("start")).ToArray();
        }

        [Fact]
        public void SyncMovesTheRecorderToTheCameraAndTheFileReadsBack()
        {
            MGXmeml xmeml = MGXmeml.Read(media.Xml);
            string messages;
            Assert.True(FLAG_COMPLETE == Sync(xmeml, false, out messages), messages);
            int[] starts = WrittenStarts(xmeml);
            Assert.Equal(10, starts[0]);
            Assert.InRange(starts[1] - starts[0], 49, 51);
        }

        [Fact]
        public void CancelEndsWithTheCancelErrorAndLeavesTheSequence()
        {
            MGXmeml xmeml = MGXmeml.Read(media.Xml);
            string messages;
            Assert.Equal(FLAG_ERROR | HYDERR_CANCEL, Sync(xmeml, true, out messages));
            Assert.Equal(new[] { 10, 200 }, WrittenStarts(xmeml));
        }
    }
}
