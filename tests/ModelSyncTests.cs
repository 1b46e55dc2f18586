/*
 * Builds noise media with ffmpeg whose sync offsets are known in frames, then drives the model and
 * sync engine the way the UI commands and sync worker do. Projects are created and changed through
 * ui.Invoke, preparation is waited for with AssertPrepared, and Sync marks every media unexamined
 * before it runs the engine. Tests then check clip groups and offsets within a frame, the bin
 * layout, saving and reopening, bin ordering, drift correction and its re-sync, proxy renewal,
 * take consolidation, Vegas import and failing media. ExportTests creates this class as a helper
 * and reaches PreparedProject, Sync, Media and AafMediaIds as internal members.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using CMTimeManaged;
using PE3Hydra;
using WELSATROModel;
using WELSATROModel.Interfaces;
using Xunit;

namespace Tests
{
    // Media cut with ffmpeg from one 24 s track of bursty noise: the sound recorder's WAV covers the
    // whole track, two camera clips (29.97 fps video + 8.008 s of the track) start 60 and 450 frames
    // into it; a third camera clip carries unrelated noise, and a second recorder take other noise.
    // Drift: a 66 s camera clip of another track, and a recorder WAV of 60.06 s of it from 90 frames in,
    // resampled to run 0.2 % fast (59.94 s long). An AAC recorder take of other noise.
    public class SyncMediaFixture : IDisposable
    {
        /// <summary>
        /// Offsets and lengths in frames of 1001/30000 s: camera 1 starts 60 frames into the track,
        /// camera 2 450 frames in, and each clip is 240 frames (8.008 s) long.
        /// </summary>
        public const int Camera1Frame = 60, Camera2Frame = 450, ClipFrames = 240;
        /// <summary>
        /// The drift recorder starts 90 frames into the drift track and is 1800 frames (60.06 s)
        /// long before it is sped up by DriftRate, 0.2 %.
        /// </summary>
        public const int DriftFrame = 90, DriftFrames = 1800;
        public const double DriftRate = 0.002;
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "modelsync_" + Guid.NewGuid().ToString("N"));
        public string Recorder { get { return Path.Combine(Dir, "recorder.wav"); } }
        public string Camera1 { get { return Path.Combine(Dir, "camera1.mov"); } }
        public string Camera2 { get { return Path.Combine(Dir, "camera2.mov"); } }
        public string Unrelated { get { return Path.Combine(Dir, "unrelated.mov"); } }
        public string SecondTake { get { return Path.Combine(Dir, "take2.wav"); } }
        public string DriftCamera { get { return Path.Combine(Dir, "driftcamera.mov"); } }
        public string DriftRecorder { get { return Path.Combine(Dir, "driftrecorder.wav"); } }
        public string AacTake { get { return Path.Combine(Dir, "take3.m4a"); } }

        public SyncMediaFixture()
        {
            Directory.CreateDirectory(Dir);
            string track = Path.Combine(Dir, "track.wav");
            // The shared 24 s mono track; seed 7 makes it repeatable, and the cameras and the
            // recorder are all cut from it.
            FFmpeg(Noise(24, 7) + " -ac 1 \"" + track + "\"");
            FFmpeg("-i \"" + track + "\" -ac 2 -c:a pcm_s16le \"" + Recorder + "\"");
            Camera(Camera1, "-i \"" + track + "\"", Camera1Frame);
            Camera(Camera2, "-i \"" + track + "\"", Camera2Frame);
            // Noise from another seed, so this clip matches nothing else in the project.
            Camera(Unrelated, Noise(24, 99), 0);
            FFmpeg(Noise(6, 5) + " -ac 2 -c:a pcm_s16le \"" + SecondTake + "\"");
            FFmpeg(Noise(4, 13) + " -ac 2 -c:a aac \"" + AacTake + "\"");
            string driftTrack = Path.Combine(Dir, "drifttrack.wav");
            FFmpeg(Noise(66, 11) + " -ac 1 \"" + driftTrack + "\"");
            // 1970 frames is about 65.73 s, just inside the 66 s drift track.
            Camera(DriftCamera, "-i \"" + driftTrack + "\"", 0, 1970);
            // Trims samples 144144 to 3027024 (frames 90 to 1890), relabels the rate as 48096 Hz
            // and resamples to 48000, so 60.06 s of audio plays in 60.06 / 1.002 = 59.94 s.
            FFmpeg("-i \"" + driftTrack + "\" -af \"atrim=start_sample=" + DriftFrame * 48048L / 30 + ":end_sample=" + (DriftFrame + DriftFrames) * 48048L / 30
                 + ",asetpts=N/SR/TB,asetrate=" + Math.Round(48000 * (1 + DriftRate)) + ",aresample=48000\" -ac 2 -c:a pcm_s16le \"" + DriftRecorder + "\"");
        }

        /// <summary>
        /// Pink noise whose volume is drawn again for each audio frame, 0.1 or 1 with equal odds,
        /// which gives bursty sound rather than a steady hiss.
        /// </summary>
        private static string Noise(int seconds, int seed)
        {
            return "-f lavfi -i \"anoisesrc=d=" + seconds + ":c=pink:r=48000:a=0.5:seed=" + seed
                 + ",volume='if(lt(random(0),0.5),0.1,1)':eval=frame\"";
        }

        // video + the audio from startFrame on (whole samples: a frame is 1601.6 samples at 48 kHz)
        private static void Camera(string path, string audioInput, int startFrame, int frames = ClipFrames)
        {
            // Integer samples at 1601.6 a frame: camera 2's start, frame 450, is sample 720720,
            // and 240 frames are 384384 samples (8.008 s).
            long first = startFrame * 48048L / 30, count = frames * 48048L / 30;
            // asetpts restarts the trimmed audio at time zero, and -frames:v ends the video after
            // the same number of frames the audio covers.
            FFmpeg("-f lavfi -i testsrc=size=160x120:rate=30000/1001 " + audioInput
                 + " -filter_complex \"[1:a]atrim=start_sample=" + first + ":end_sample=" + (first + count) + ",asetpts=N/SR/TB[a]\""
                 + " -map 0:v -map \"[a]\" -frames:v " + frames + " -c:v mpeg4 -c:a pcm_s16le -ar 48000 -ac 2 \"" + path + "\"");
        }

        private static void FFmpeg(string arguments)
        {
            using (Process p = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -y " + arguments) { UseShellExecute = false }))
                p.WaitForExit();
        }

        public void Dispose() { Directory.Delete(Dir, true); }
    }

    public class ModelSyncTests : IClassFixture<SyncMediaFixture>
    {
        /// <summary>
        /// A plain property bag that the sync and export code write into; tests start it paused and
        /// read ProgressText back.
        /// </summary>
        internal class StatusMonitor : IPDNStatusMonitor
        {
            public string ProgressText { get; set; }
            public double ProgressValue { get; set; }
            public bool IsSynchronizingPaused { get; set; }
            public DateTime SyncStartTime { get; set; }
        }

        private static readonly TimeSpan PrepTimeout = TimeSpan.FromMinutes(3);
        /// <summary>
        /// One frame at 29.97 fps, about 0.0334 s, the tolerance used by the offset checks.
        /// </summary>
        private static readonly double Frame = 1001.0 / 30000;
        private readonly SyncMediaFixture media;
        private readonly UiThread ui = UiThread.Instance;

        public ModelSyncTests(SyncMediaFixture media) { this.media = media; }

        // New project, a camera bin and an audio bin, media added as the Add Media command does.
        private WELSATROProject NewProject(string recorder, params string[] cameraClips)
        {
            return ui.Invoke(() =>
            {
                var project = new WELSATROProject();
                var cameras = new WELSATROMediaBin(project, WELSATROMediaType.Video, WELSATROMediaBin.BinNamePrefixType.Auto, null);
                var recorders = new WELSATROMediaBin(project, WELSATROMediaType.Audio, WELSATROMediaBin.BinNamePrefixType.Auto, null);
                foreach (string path in cameraClips)
                    AddMedia(cameras, path);
                AddMedia(recorders, recorder);
                return project;
            });
        }

        // Media ids as an AAF import gives them: the track index, then the id in braces.
        internal bool AafMediaIds;

        /// <summary>
        /// A null uuid leaves the id to the model; with AafMediaIds the id is bin.Index + 1
        /// followed by a GUID in braces, so media in the first bin get "1 {…}". Preparation is
        /// started only when no preparation callback is already pending.
        /// </summary>
        private IPDNMedia AddMedia(IPDNMediaBin bin, string path, int? index = null)
        {
            string uuid = AafMediaIds ? String.Format("{0} {{{1}}}", bin.Index + 1, Guid.NewGuid()) : null;
            IPDNMedia added = new WELSATROMedia(parentBin: bin, uuid: uuid, index: index, filepath: path,
                isImported: false, clipGroup: null, start: null);
            if (bin.Project.MediaPrepCallbackPending == false)
                bin.Project.PrepareProject();
            return added;
        }

        internal WELSATROProject PreparedProject()
        {
            // the unrelated clip is added last, at the top of the camera bin
            WELSATROProject project = NewProject(media.Recorder, media.Camera1, media.Camera2);
            ui.Invoke(() => AddMedia(project.MediaBins[0], media.Unrelated, 0));
            AssertPrepared(project);
            return project;
        }

        /// <summary>
        /// Waits for either Ready or Error so that a failed preparation ends the wait early, then
        /// reports each media's name, status and error when the project is not Ready.
        /// </summary>
        private void AssertPrepared(IPDNProject project)
        {
            ui.WaitUntil(() => project.Status == WELSATROMediaPreparationStatus.Ready || project.Status == WELSATROMediaPreparationStatus.Error, PrepTimeout);
            Assert.True(project.Status == WELSATROMediaPreparationStatus.Ready, "preparation: " + String.Join(", ",
                project.MediaBins.SelectMany(b => b.MediaSet).Select(m => m.Name + " " + m.Status + " " + m.Error)));
        }

        internal IPDNMedia Media(IPDNProject project, string path)
        {
            // Single throws unless exactly one media in the project has this path.
            return project.MediaBins.SelectMany(b => b.MediaSet).Single(m => m.FirstMediaPath == path);
        }

        private static double Seconds(CMTime t) { return CMTime.CMTimeGetSeconds(t); }

        /// <summary>
        /// Clips sorted by start may touch but not overlap: each one's end must be at or before the
        /// next one's start.
        /// </summary>
        private static void AssertNoOverlapsInBins(IPDNProject project)
        {
            foreach (IPDNMediaBin bin in project.MediaBins)
            {
                var clips = bin.MediaSetSortedByStartUsingClipGroups;
                for (int i = 1; i < clips.Count; i++)
                    Assert.True(CMTime.CMTimeCompare(clips[i - 1].EndUsingClipGroup, clips[i].StartUsingClipGroup) <= 0,
                        clips[i - 1].Name + " overlaps " + clips[i].Name);
            }
        }

        /// <summary>
        /// The order media were added to a bin must equal their order by start time.
        /// </summary>
        private static void AssertClipOrderKept(IPDNProject project)
        {
            foreach (IPDNMediaBin bin in project.MediaBins)
                Assert.Equal(bin.MediaSet.Select(m => m.UUID), bin.MediaSetSortedByStartUsingClipGroups.Select(m => m.UUID));
        }

        private static void AssertOffset(IPDNMedia reference, IPDNMedia clip, int frames)
        {
            Assert.Same(reference.ClipGroup, clip.ClipGroup);
            double offset = Seconds(clip.StartUsingClipGroup) - Seconds(reference.StartUsingClipGroup);
            // The offset must be within one frame of the expected count; 450 frames gives 14.982
            // to 15.048 s.
            Assert.InRange(offset, (frames - 1) * Frame, (frames + 1) * Frame);
        }

        /// <summary>
        /// An empty string means the sync succeeded; the drift results are dropped.
        /// </summary>
        internal string Sync(IPDNProject project)
        {
            bool driftDetected;
            int driftBinIndex;
            return Sync(project, out driftDetected, out driftBinIndex);
        }

        /// <summary>
        /// Out parameters cannot be captured by a lambda, so the results go through locals and are
        /// copied out after the UI call returns.
        /// </summary>
        private string Sync(IPDNProject project, out bool driftDetected, out int driftBinIndex)
        {
            // as the Sync Project command's worker: unexamine, then sync the prepared project
            bool detected = false;
            int binIndex = 0;
            string error = ui.Invoke(() =>
            {
                project.MarkAllAsUnexamined();
                return WELSATROHydraInterface.GetInstance().Sync(project, new StatusMonitor(), out detected, out binIndex);
            });
            driftDetected = detected;
            driftBinIndex = binIndex;
            return error;
        }

        [Fact]
        public void AddedMediaIsPreparedWithSyncAudioAndWaveform()
        {
            WELSATROProject project = PreparedProject();

            Assert.Equal(new[] { WELSATROMediaType.Video, WELSATROMediaType.Audio }, project.MediaBins.Select(b => b.MediaType).ToArray());
            // The camera bin takes the clips' 29.97 fps frame rate.
            Assert.Equal(30000.0 / 1001, project.MediaBins[0].FrameRate.Value, 3);
            foreach (IPDNMedia m in project.MediaBins.SelectMany(b => b.MediaSet))
            {
                Assert.Equal(WELSATROMediaPreparationStatus.Ready, m.Status);
                // The recorder lasts 24 s and every camera clip 240 frames, 8.008 s.
                double seconds = m.FirstMediaPath == media.Recorder ? 24 : SyncMediaFixture.ClipFrames * Frame;
                Assert.InRange(m.MediaDurationSeconds, seconds - Frame, seconds + Frame);

                string syncAudio = m.AudioPathForDecimationFactor(project.AudioDecimationFactor);
                using (var reader = new BinaryReader(File.OpenRead(syncAudio)))
                {
                    // Skips the WAV header up to its channel count field at byte 22; the sample
                    // rate follows at byte 24.
                    reader.ReadBytes(22);
                    Assert.Equal(1, reader.ReadInt16());       // mono
                    Assert.Equal(3000, reader.ReadInt32());    // 48 kHz decimated by 16
                }
                // Mono 16-bit at 3000 Hz is 6000 bytes a second: the recorder's 24 s gives 144000
                // bytes, allowed from 1 % short up to 4096 bytes over for the header.
                Assert.InRange(new FileInfo(syncAudio).Length, seconds * 3000 * 2 * 0.99, seconds * 3000 * 2 + 4096);
                Assert.Single(m.WaveformCache);
                // One waveform entry at about 100 points a second, so 2400 ± 1 for the recorder.
                Assert.InRange(m.WaveformCache[0].count, (ulong)(seconds * 100) - 1, (ulong)(seconds * 100) + 1);
            }
        }

        [Fact]
        public void SyncProjectGroupsTheMatchingClipsAtTheirOffsets()
        {
            WELSATROProject project = PreparedProject();
            IPDNMedia recorder = Media(project, media.Recorder), camera1 = Media(project, media.Camera1),
                camera2 = Media(project, media.Camera2), unrelated = Media(project, media.Unrelated);

            Assert.Equal("", Sync(project));

            Assert.Equal(WELSATROClipGroupType.kClipGroupTypeSynced, recorder.ClipGroup.ClipGroupType);
            AssertOffset(recorder, camera1, SyncMediaFixture.Camera1Frame);
            AssertOffset(recorder, camera2, SyncMediaFixture.Camera2Frame);
            // The unrelated clip stays in a group of its own that is not marked synced.
            Assert.NotSame(recorder.ClipGroup, unrelated.ClipGroup);
            Assert.NotEqual(WELSATROClipGroupType.kClipGroupTypeSynced, unrelated.ClipGroup.ClipGroupType);
            AssertNoOverlapsInBins(project);
            AssertClipOrderKept(project);

            // the packing layout keeps the synced offsets too
            ui.Invoke(() => { project.PreserveClipOrder = false; project.RefreshTimelineLayout(); });
            // The synced offset must hold under the packed layout as well as under the
            // order-keeping one.
            AssertOffset(recorder, camera2, SyncMediaFixture.Camera2Frame);
            AssertNoOverlapsInBins(project);
        }

        [Fact]
        public void SyncPairSnapsTwoSelectedClipsTogether()
        {
            WELSATROProject project = PreparedProject();
            IPDNMedia recorder = Media(project, media.Recorder), camera1 = Media(project, media.Camera1),
                camera2 = Media(project, media.Camera2);
            var sync = WELSATROHydraInterface.GetInstance();
            string error = null;

            // the user nudges camera 2 near its place under the recorder, selects both and syncs the pair
            ui.Invoke(() => camera2.ClipGroup.Start = new CMTime(14 * 30000, 30000));
            // Camera 2 was moved to 14 s, near its true offset of 15.015 s; SyncPair is given
            // camera 2 first and the recorder second, and its error text becomes the assert
            // message.
            Assert.True(ui.Invoke(() => sync.SyncPair(project, new StatusMonitor(), camera2, recorder, out error, true)), error);

            AssertOffset(recorder, camera2, SyncMediaFixture.Camera2Frame);
            Assert.Equal(WELSATROClipGroupType.kClipGroupTypeSynced, camera2.ClipGroup.ClipGroupType);
            // Only the selected pair is grouped; camera 1 keeps its own group.
            Assert.NotSame(camera1.ClipGroup, camera2.ClipGroup);
            AssertNoOverlapsInBins(project);
            AssertClipOrderKept(project);

            // Camera 1 and camera 2 share the camera bin, so the pair is refused with this error.
            Assert.False(ui.Invoke(() => sync.SyncPair(project, new StatusMonitor(), camera1, camera2, out error, true)));
            Assert.Equal("Pair of clips must be in different bins", error);
        }

        [Fact]
        public void APairSyncStoppedWhileTheEngineRunsEndsWithoutAResult()
        {
            WELSATROProject project = PreparedProject();
            IPDNMedia recorder = Media(project, media.Recorder), camera2 = Media(project, media.Camera2);
            // The monitor reports paused from the start, so the engine pauses right away.
            var monitor = new StatusMonitor { IsSynchronizingPaused = true };
            string error = null;

            // the user pauses the pair sync, then stops it
            Task<bool> run = Task.Run(() => ui.Invoke(() => WELSATROHydraInterface.GetInstance().SyncPair(project, monitor, camera2, recorder, out error, true)));
            bool paused = SpinWait.SpinUntil(() => monitor.ProgressText == "Sync paused", TimeSpan.FromMinutes(1));
            // Sets the engine's cancel flag to 1 while it is paused.
            PrileFen.DotNetWrappers.HydraNativeMethods.SetHydraCancelled(1);

            Assert.True(paused);
            Assert.False(run.Result);
            // A cancelled pair sync gives false with an empty error, and the progress text reads
            // "Sync cancelled".
            Assert.Equal("", error);
            Assert.Equal("Sync cancelled", monitor.ProgressText);
        }

        [Fact]
        public void SavedSyncedProjectReopensWithItsBinsMediaGroupsAndTimes()
        {
            WELSATROProject project = PreparedProject();
            Assert.Equal("", Sync(project));
            var formatter = new BinaryFormatter();
            var stream = new MemoryStream();
            // The whole synced project graph, bins, media and clip groups, is serialised on the UI
            // thread.
            ui.Invoke(() => formatter.Serialize(stream, project));
            stream.Position = 0;
            // read back with the binder that opening a project file uses
            formatter.Binder = (SerializationBinder)Activator.CreateInstance(typeof(IXRERAViewModel.MRUViewModel).Assembly.GetType("IXRERAViewModel.ProjectFileBinder"), true);
            var reopened = ui.Invoke(() => (WELSATROProject)formatter.Deserialize(stream));

            Assert.Equal(project.MediaBins.Select(b => b.Name + b.MediaType), reopened.MediaBins.Select(b => b.Name + b.MediaType));
            // Both bins come back with 16 bits per audio channel.
            Assert.Equal(new uint?[] { 16, 16 }, reopened.MediaBins.Select(b => b.AudioBitsPerChannel));
            for (int i = 0; i < project.MediaBins.Count; i++)
            {
                var before = project.MediaBins[i].MediaSet;
                var after = reopened.MediaBins[i].MediaSet;
                Assert.Equal(before.Select(m => m.UUID + m.FirstMediaPath), after.Select(m => m.UUID + m.FirstMediaPath));
                for (int j = 0; j < before.Count; j++)
                {
                    // CMTimeCompare gives 0 only for equal times, so starts and durations must
                    // survive the round trip exactly.
                    Assert.Equal(0, CMTime.CMTimeCompare(before[j].StartUsingClipGroup, after[j].StartUsingClipGroup));
                    Assert.Equal(0, CMTime.CMTimeCompare(before[j].ClipDuration, after[j].ClipDuration));
                    Assert.Equal(before[j].ClipGroup.ClipGroupType, after[j].ClipGroup.ClipGroupType);
                    // Each media's group must hold the same media UUIDs, in the same order, after
                    // reopening.
                    Assert.Equal(before[j].ClipGroup.MediaSet.Select(m => m.UUID), after[j].ClipGroup.MediaSet.Select(m => m.UUID));
                }
            }
            Assert.Equal(project.ClipGroups.Count, reopened.ClipGroups.Count);

            // reopening prepares the media again (from the sync temp files) until the project is ready to sync
            ui.Invoke(() => reopened.PrepareProject());
            AssertPrepared(reopened);
        }

        [Fact]
        public void BinAddedBeforeOthersIsReportedAtItsSortedIndex()
        {
            var indexes = new List<int>();
            ui.Invoke(() =>
            {
                var project = new WELSATROProject();
                // The audio bin exists before the handler is attached, so only the second bin's
                // event is recorded.
                new WELSATROMediaBin(project, WELSATROMediaType.Audio, WELSATROMediaBin.BinNamePrefixType.Auto, null);
                project.CollectionChanged += (sender, e) => indexes.Add(e.NewStartingIndex);
                new WELSATROMediaBin(project, WELSATROMediaType.Video, WELSATROMediaBin.BinNamePrefixType.Auto, null);
            });
            // The video bin is reported at index 0, ahead of the audio bin added before it.
            Assert.Equal(new[] { 0 }, indexes);
        }

        [Fact]
        public void ExportPathSetAfterTheCheckpointIsAChange()
        {
            var settings = new WELSATROExportSettings();
            settings.checkpoint();
            settings.MediaFiles_ExportPath = Path.Combine(media.Dir, "export");
            // A path set after checkpoint must count as a change.
            Assert.True(settings.changedFromCheckpoint());
        }

        [Fact]
        public void PreparationRestartedFromTheSyncWorkerGoesOnOnTheUiThread()
        {
            WELSATROProject project = PreparedProject();
            var startedOffUi = new List<string>();
            foreach (IPDNMedia m in project.MediaBins[0].MediaSet)
                m.PropertyChanged += (sender, e) =>
                {
                    // Records each camera bin media that turned Preparing on a thread other than
                    // the UI thread.
                    if (e.PropertyName == "Status" && m.Status == WELSATROMediaPreparationStatus.Preparing && !ui.IsCurrent)
                        lock (startedOffUi) startedOffUi.Add(m.Name);
                };

            // as the sync worker does after drift was detected: restart a bin's preparation from that thread
            var worker = new Thread(() =>
            {
                project.MediaBins[0].RestartMediaPrepWithSubClipAction(SubClipPreparationAction.Start);
                project.PrepareProject();
            });
            worker.Start();
            // Joined before waiting, so every start the worker makes has happened by then.
            worker.Join();

            AssertPrepared(project);
            // the worker starts the first media itself; the next ones are started on the UI thread
            Assert.Single(startedOffUi);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RecorderDriftIsCorrectedAndSyncedAgainWhenCorrectDriftIsOn(bool correctDrift)
        {
            // The drift recorder and camera go in the usual two bins; CorrectDrift is set before
            // preparation is awaited.
            WELSATROProject project = NewProject(media.DriftRecorder, media.DriftCamera);
            ui.Invoke(() => project.CorrectDrift = correctDrift);
            AssertPrepared(project);
            IPDNMedia camera = Media(project, media.DriftCamera), recorder = Media(project, media.DriftRecorder);
            bool driftDetected;
            int driftBinIndex;

            Assert.Equal("", Sync(project, out driftDetected, out driftBinIndex));

            // Drift is reported only when CorrectDrift is on.
            Assert.Equal(correctDrift, driftDetected);
            if (!correctDrift)
            {
                // Without correction there is no slope, the audio is not corrected, and the two
                // clips still end up in one group.
                Assert.Null(recorder.MediaBin.DriftSlope);
                Assert.False(recorder.IsDriftCorrected);
                Assert.Same(camera.ClipGroup, recorder.ClipGroup);
                return;
            }
            Assert.Equal(recorder.MediaBin.Index, driftBinIndex);
            // The measured slope must lie within 5 % of 0.002, that is 0.0019 to 0.0021.
            Assert.InRange(recorder.MediaBin.DriftSlope.Value, SyncMediaFixture.DriftRate * 0.95, SyncMediaFixture.DriftRate * 1.05);

            // as the sync worker's retry: clear the cancel flag, prepare the bin again (correcting its audio), sync again
            var worker = new Thread(() =>
            {
                PrileFen.DotNetWrappers.HydraNativeMethods.SetHydraCancelled(0);
                project.MediaBins[driftBinIndex].RestartMediaPrepWithSubClipAction(SubClipPreparationAction.Start);
                project.PrepareProject();
            });
            worker.Start();
            worker.Join();
            AssertPrepared(project);
            // The bin's new preparation has corrected the recorder's audio.
            Assert.True(recorder.IsDriftCorrected);
            Assert.Equal("", Sync(project, out driftDetected, out driftBinIndex));

            Assert.False(driftDetected);
            AssertOffset(camera, recorder, SyncMediaFixture.DriftFrame);
            // Corrected audio spans 1800 frames again, so the recorder must end 1890 frames after
            // the camera starts; left at 59.94 s it would end about 3.6 frames early, outside the
            // one-frame tolerance.
            int endFrame = SyncMediaFixture.DriftFrame + SyncMediaFixture.DriftFrames;
            double end = Seconds(recorder.EndUsingClipGroup) - Seconds(camera.StartUsingClipGroup);
            Assert.InRange(end, (endFrame - 1) * Frame, (endFrame + 1) * Frame);
        }

        [Fact]
        public void StaleProxyIsReplacedWhenTheMediaIsTranscodedAgain()
        {
            // a bin with drift has its AAC media transcoded to a WAV proxy
            WELSATROProject project = ui.Invoke(() =>
            {
                var p = new WELSATROProject();
                var bin = new WELSATROMediaBin(p, WELSATROMediaType.Audio, WELSATROMediaBin.BinNamePrefixType.Auto, null);
                // The drift slope is set before the AAC take is added, so its preparation makes a
                // WAV proxy.
                bin.DriftSlope = SyncMediaFixture.DriftRate;
                AddMedia(bin, media.AacTake);
                return p;
            });
            AssertPrepared(project);
            string proxy = project.MediaBins[0].MediaSet[0].SubTracks[0].SubClips[0].ProxyPath;
            // The proxy is made an hour older than its source so that it counts as stale.
            File.SetLastWriteTimeUtc(proxy, File.GetLastWriteTimeUtc(media.AacTake).AddHours(-1));

            ui.Invoke(() =>
            {
                project.MediaBins[0].RestartMediaPrepWithSubClipAction(SubClipPreparationAction.Start);
                project.PrepareProject();
            });
            AssertPrepared(project);
            // After the restart the proxy has been written again and is newer than the source.
            Assert.True(File.GetLastWriteTimeUtc(proxy) > File.GetLastWriteTimeUtc(media.AacTake));
        }

        [Fact]
        public void ConsolidatedTakesEndInOneReadyTakeSet()
        {
            WELSATROProject project = ui.Invoke(() =>
            {
                var p = new WELSATROProject();
                // Two separate take bins, each holding one recording.
                AddMedia(new WELSATROMediaBin(p, WELSATROMediaType.Audio, WELSATROMediaBin.BinNamePrefixType.Take, null), media.Recorder);
                AddMedia(new WELSATROMediaBin(p, WELSATROMediaType.Audio, WELSATROMediaBin.BinNamePrefixType.Take, null), media.SecondTake);
                return p;
            });
            AssertPrepared(project);
            // the second take was recorded after the first
            ui.Invoke(() => project.MediaBins[1].MediaSet[0].ClipGroup.Start = new CMTime(25 * 30000, 30000));

            // The audio takes are merged into one bin; the second argument is null.
            ui.Invoke(() => project.ConsolidateTakesForMediaType(WELSATROMediaType.Audio, null));

            IPDNMediaBin takeSet = project.MediaBins.Single();
            Assert.StartsWith("Take Set ", takeSet.Name);
            Assert.Equal(2, takeSet.MediaSet.Count);
            // The single remaining take set and the project are both Ready, with both media kept.
            Assert.Equal(WELSATROMediaPreparationStatus.Ready, takeSet.Status);
            Assert.Equal(WELSATROMediaPreparationStatus.Ready, project.Status);
        }

        [Fact]
        public void ImportedVegasEventsBecomeAProject()
        {
            string events = Path.Combine(media.Dir, "events.txt"), xml = Path.Combine(media.Dir, "events_welsatro.xml");
            File.WriteAllText(events, VegasConverterTests.Header
                + VegasConverterTests.EventRecord("uuid-cam2", false, media.Camera2, true, 30, 0, 240, 500, 740, 0, 1)
                + VegasConverterTests.EventRecord("uuid-cam1", false, media.Camera1, true, 30, 30, 240, 0, 210, 0, 0)
                + VegasConverterTests.EventRecord("uuid-rec", true, media.Recorder, true, 30, 0, 719, 10, 729, 1, 0));
            // The Vegas event text becomes an XML file, which is then read back and converted into
            // model projects.
            WELSATROVegasConverter.WELSATROVegasConverter.ConvertVegas2WELSATRO(events, xml);

            WELSATROXml.WELSATRORoot root;
            using (var reader = new StreamReader(xml))
                root = (WELSATROXml.WELSATRORoot)new XmlSerializer(typeof(WELSATROXml.WELSATRORoot)).Deserialize(reader);
            List<WELSATROProject> projects = ui.Invoke(() => WELSATROXml.ConvertWELSATROXmlToWELSATROModel(root, WELSATROImportType.kWELSATROImportVegas));

            WELSATROProject project = Assert.Single(projects);
            Assert.Equal((int)WELSATROImportType.kWELSATROImportVegas, project.ImportType);
            Assert.Equal(new[] { WELSATROMediaType.Video, WELSATROMediaType.Audio }, project.MediaBins.Select(b => b.MediaType).ToArray());
            // Camera 1 comes first although camera 2's record was written first; camera 1 starts
            // at frame 0 and camera 2 at 500.
            Assert.Equal(new[] { "uuid-cam1", "uuid-cam2" }, project.MediaBins[0].MediaSet.Select(m => m.UUID));
            Assert.Equal(30000.0 / 1001, project.MediaBins[0].FrameRate.Value, 6);

            // times in frames of 1001/30000 s: start, in, clip duration
            foreach (var expected in new[] { Tuple.Create("uuid-cam1", media.Camera1, 0, 30, 210, WELSATROSubTrackType.VideoAndAudio),
                                             Tuple.Create("uuid-cam2", media.Camera2, 500, 0, 240, WELSATROSubTrackType.VideoAndAudio),
                                             Tuple.Create("uuid-rec", media.Recorder, 10, 0, 719, WELSATROSubTrackType.AudioOnly) })
            {
                IPDNMedia m = project.GetMediaByUUID(expected.Item1);
                Assert.Equal(expected.Item2, m.FirstMediaPath);
                // Frame counts become seconds: camera 2's start of 500 frames is 16.683 s, checked
                // to six places.
                Assert.Equal(expected.Item3 * Frame, Seconds(m.StartUsingClipGroup), 6);
                Assert.Equal(expected.Item4 * Frame, Seconds(m.In), 6);
                Assert.Equal(expected.Item5 * Frame, m.ClipDurationSeconds, 6);
                // The recorder gets an audio-only sub track, the cameras one with video and audio.
                Assert.Equal(expected.Item6, m.SubTracks.Single().SubTrackType);
            }
        }

        [Fact]
        public void MissingAndUnsupportedFilesFailAndTheProjectIsNotSynced()
        {
            string notes = Path.Combine(media.Dir, "notes.txt");
            File.WriteAllText(notes, "not media");
            // A text file is added as a camera clip next to a real one.
            WELSATROProject project = NewProject(media.Recorder, media.Camera1, notes);
            IPDNMedia missing = ui.Invoke(() => AddMedia(project.MediaBins[0], Path.Combine(media.Dir, "gone.mov")));

            // Waits until the project is in Error and no media is still preparing, so every media
            // has reached its final state.
            Assert.True(ui.WaitUntil(() => project.Status == WELSATROMediaPreparationStatus.Error && !project.IsAnyMediaPreparing, PrepTimeout), "project: " + project.Status);
            Assert.Equal(WELSATROMediaError.FileNotFound, missing.Error);
            IPDNMedia unsupported = Media(project, notes);
            Assert.Equal(WELSATROMediaPreparationStatus.Error, unsupported.Status);
            // The text file fails at its first sub clip with an unsupported format.
            Assert.Equal(SubClipPreparationError.UnsupportedFormat, unsupported.SubTracks[0].SubClips[0].Error);
            // A failing media leaves the others in the bin Ready.
            Assert.Equal(WELSATROMediaPreparationStatus.Ready, Media(project, media.Camera1).Status);

            // With media in error the engine refuses the project and returns this message instead
            // of an empty string.
            Assert.Equal("Project is not ready to sync", Sync(project));
        }
    }
}
