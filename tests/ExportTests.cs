/*
 * Runs each export target on a project that has been prepared and synced from the shared fixture
 * media, then checks the files written to a per-test folder or the records in the export log.
 * Every test goes through SyncedProject, which prepares and syncs through a ModelSyncTests helper,
 * sets the project's name, import type, folder and export settings on the UI thread, and only
 * after that calls export. Tests about failures call ExportLog.Init again on the same path and
 * then look for the newest matching record in the log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using CMTimeManaged;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Xml.Linq;
using PE3Export;
using WELSATROModel;
using WELSATROModel.Interfaces;
using Xunit;

namespace Tests
{
    // Each export target of a synced project, through WELSATROExport.export as the project's export worker runs it.
    public class ExportTests : IClassFixture<SyncMediaFixture>, IDisposable
    {
        private readonly SyncMediaFixture media;
        /// <summary>
        /// A ModelSyncTests built over the same fixture, used only as a helper for preparing,
        /// syncing and looking up media by path.
        /// </summary>
        private readonly ModelSyncTests model;
        private readonly UiThread ui = UiThread.Instance;
        private readonly string exportFolder;
        private readonly string logPath;

        public ExportTests(SyncMediaFixture media)
        {
            this.media = media;
            model = new ModelSyncTests(media);
            // A fresh GUID-named folder for each test instance, so files from one test never
            // satisfy another's checks; Dispose deletes it recursively.
            exportFolder = Path.Combine(media.Dir, "export_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(exportFolder);
            logPath = Path.Combine(media.Dir, "Export.Logs"); // the log is the program's one, kept for its whole run
            ExportLog.Init(logPath);
        }

        public void Dispose() { Directory.Delete(exportFolder, true); }

        /// <summary>
        /// Sync must return an empty string (no error) before anything is configured. postExport,
        /// when given, is wrapped into a parameterless Action bound to this project; otherwise
        /// export gets null. The name "Show" is the prefix of every file name the tests expect,
        /// such as Show_FCP_Premiere.xml.
        /// </summary>
        private WELSATROProject SyncedProject(Action<IPDNExportSettings> configure, int importType = 0, Action<IPDNProject> postExport = null)
        {
            WELSATROProject project = model.PreparedProject();
            Assert.Equal("", model.Sync(project));
            ui.Invoke(() =>
            {
                project.Name = "Show";
                project.ImportType = importType;
                project.ExportFolderPath = exportFolder;
                configure(project.ExportSettings);
            });
            ui.Invoke(() => WELSATROExport.GetInstance().export(project, postExport == null ? (Action)null : () => postExport(project), new ModelSyncTests.StatusMonitor()));
            return project;
        }

        /// <summary>
        /// The explicit int conversion of the element's text throws if the named child is missing,
        /// which fails the test rather than reading zero.
        /// </summary>
        private static int Frames(XElement clipItem, string name) { return (int)clipItem.Element(name); }

        [Fact]
        public void PremiereXmlHoldsTheClipsAtTheirSyncedOffsets()
        {
            WELSATROProject project = SyncedProject(s => s.configureForPremiere());
            string recorder = model.Media(project, media.Recorder).UUID, camera2 = model.Media(project, media.Camera2).UUID;

            Assert.Equal(Path.Combine(exportFolder, "Show_FCP_Premiere.xml"), project.ExportPath);
            // The clip items are searched from the sequence under the project's children; each
            // one's id attribute is the media UUID.
            XElement sequence = XDocument.Load(project.ExportPath).Root.Element("project").Element("children").Element("sequence");
            var clipItems = sequence.Descendants("clipitem").ToList();
            XElement recorderItem = clipItems.First(c => (string)c.Attribute("id") == recorder);
            XElement camera2Item = clipItems.First(c => (string)c.Attribute("id") == camera2);
            // Camera 2 is cut 450 frames into the recorder's track, so its start frame minus the
            // recorder's start frame must land in 449..451.
            Assert.InRange(Frames(camera2Item, "start") - Frames(recorderItem, "start"), SyncMediaFixture.Camera2Frame - 1, SyncMediaFixture.Camera2Frame + 1);
            // Media paths are written as file URLs with a localhost host, ending in the camera's
            // file name.
            Assert.Contains(sequence.Descendants("pathurl"), p => ((string)p).StartsWith("file://localhost") && ((string)p).EndsWith("camera2.mov"));
        }

        [Fact]
        public void EdiusXmlHasNoBinsAndTagsEveryClipItem()
        {
            // The Edius import type is set on the project as well as the Edius export settings.
            WELSATROProject project = SyncedProject(s => s.configureForEdius(), (int)WELSATROImportType.kWELSATROImportEdius);

            Assert.Equal(Path.Combine(exportFolder, "Show_Edius_PE_synced.xml"), project.ExportPath);
            XElement root = XDocument.Load(project.ExportPath).Root;
            // The project's children hold no bin elements; the clips are looked for under the
            // sequence instead.
            Assert.Empty(root.Element("project").Element("children").Elements("bin"));
            var clipItems = root.Descendants("sequence").Descendants("clipitem").ToList();
            Assert.NotEmpty(clipItems);
            Assert.All(clipItems, c =>
            {
                // In every clip item the first child element is named aldano1 and its text equals
                // the item's id attribute, and the aldano2 child reads "0".
                Assert.Equal((string)c.Attribute("id"), (string)c.Elements().First());
                Assert.Equal("aldano1", c.Elements().First().Name.LocalName);
                Assert.Equal("0", (string)c.Element("aldano2"));
            });
        }

        [Fact]
        public void AnEdiusXmlExportThatCannotBeWrittenEndsLoggedAsFailed()
        {
            // the export folder is gone when the XML is written
            WELSATROProject project = SyncedProject(s => { s.configureForEdius(); Directory.Delete(exportFolder); }, (int)WELSATROImportType.kWELSATROImportEdius);
            // Recreated so that Dispose's recursive delete still finds the folder.
            Directory.CreateDirectory(exportFolder);

            ExportLog.Init(logPath);
            // The newest record of the Premiere XML type is taken even though this is an Edius
            // export; Last picks the most recent because the log spans the whole run.
            ExportRecord record = ExportLog.GetInstance().exportRecords.Last(r => r.type == ExportRecordType.ExportRecordXMLPremiere);
            Assert.Equal("Show_Edius_PE_synced.xml", record.title);
            Assert.True(record.InError);
        }

        [Fact]
        public void VegasTextListsTheGroupsWithOffsetsInMilliseconds()
        {
            WELSATROProject project = SyncedProject(s => s.configureForVegas());
            // Vegas output is a plain text file named from the project name.
            string[] lines = File.ReadAllLines(Path.Combine(exportFolder, "Show_synced.txt"));

            // group count, then per group its clip count and 6 lines a clip: uuid, path, 0, bin, start in ms, 0
            int line = 1;
            // lines[0] holds the group count; line is the cursor into the following lines.
            for (int group = 0; group < int.Parse(lines[0]); group++)
            {
                int count = int.Parse(lines[line++]);
                var clips = Enumerable.Range(0, count).Select(i => lines.Skip(line + 6 * i).Take(6).ToArray()).ToList();
                line += 6 * count;
                // Groups without the recorder are skipped, but their lines have already been
                // stepped over.
                if (!clips.Any(c => c[1] == media.Recorder))
                    continue;
                // Parsed with the en-US culture so that a '.' decimal point reads the same on any
                // machine.
                double recorderMs = double.Parse(clips.Single(c => c[1] == media.Recorder)[4], CultureInfo.GetCultureInfo("en-US"));
                string[] camera2 = clips.Single(c => c[1] == media.Camera2);
                Assert.Equal(model.Media(project, media.Camera2).UUID, camera2[0]);
                double offsetMs = double.Parse(camera2[4], CultureInfo.GetCultureInfo("en-US")) - recorderMs;
                // 450 frames of 1001/30000 s is 15015 ms, so the camera 2 offset must fall between
                // 449 and 451 frames' worth, about 14981.7 to 15048.4 ms.
                Assert.InRange(offsetMs, (SyncMediaFixture.Camera2Frame - 1) * 1001 / 30.0, (SyncMediaFixture.Camera2Frame + 1) * 1001 / 30.0);
                // Only the first group holding the recorder is checked.
                return;
            }
            Assert.Fail("no group holds the recorder");
        }

        [Fact]
        public void MediaFileExportCopiesTheRecorderAudioUnderACameraClip()
        {
            // The ffmpeg step of the media files export, as MediaExporter builds it for camera 2, run while
            // the export runs (MediaExporter's own loop asks through a WPF message box, which Mono cannot load).
            ExportError result = ExportError.ExportFailed;
            // The ffmpeg step runs inside the export's post-export callback, on the project the
            // export has just processed.
            SyncedProject(s => { }, 0, project =>
            {
                IPDNMedia recorder = model.Media(project, media.Recorder), camera2 = model.Media(project, media.Camera2);
                // Camera 2's clip-group start minus the recorder's gives the point in the recorder
                // where camera 2 begins, about 450 frames in.
                CMTime inPt = CMTime.CMTimeSubtract(camera2.StartUsingClipGroup, recorder.StartUsingClipGroup);
                var clips = new List<AudioClipRange> { new AudioClipRange(media.Recorder, inPt, camera2.MediaDuration, recorder.MediaDuration, 16, 48000, 2) };
                var export = new AudioExport(clips, "camera2_with_recorder.wav", camera2.MediaDuration, new MediaExporter(project, new ModelSyncTests.StatusMonitor()));
                result = export.DoExport(exportFolder);
            });

            // result starts as ExportFailed, so the assert also fails if the callback never ran.
            Assert.Equal(ExportError.Success, result);
            string audio = Path.Combine(exportFolder, "camera2_with_recorder.wav");
            // 44 bytes of WAV header are removed and the rest divided by 192000 bytes per second,
            // which is 48000 samples × 2 channels × 2 bytes.
            double seconds = (new FileInfo(audio).Length - 44) / (48000.0 * 4);
            // The copied audio must last as long as camera 2's 240 frames, 8.008 s, within 0.05 s.
            Assert.InRange(seconds, SyncMediaFixture.ClipFrames * 1001 / 30000.0 - 0.05, SyncMediaFixture.ClipFrames * 1001 / 30000.0 + 0.05);
        }

        [Fact]
        public void AMediaFileExportStoppedByTheUserIsNoSuccess()
        {
            // the user has stopped the export when the ffmpeg step completes
            WELSATROExport.GetInstance().Stop();
            // 96000 units at a timescale of 48000 is 2 s.
            CMTime duration = new CMTime(2 * 48000, 48000);
            var clips = new List<AudioClipRange> { new AudioClipRange(media.Recorder, CMTime.kCMTimeZero, duration, duration, 16, 48000, 2) };
            var export = new AudioExport(clips, "recorder_copy.wav", duration, new MediaExporter(null, new ModelSyncTests.StatusMonitor()));

            // A stopped export reports ExportFailed and leaves no output file behind.
            Assert.Equal(ExportError.ExportFailed, export.DoExport(exportFolder));
            Assert.False(File.Exists(Path.Combine(exportFolder, "recorder_copy.wav")));
        }

        [Fact]
        public void AnFfmpegStepWhoseOutputStopsGrowingIsStopped()
        {
            // ffmpeg waits on a pipe that nothing writes: it neither writes its output nor exits
            string pipe = Path.Combine(exportFolder, "stalled"), output = Path.Combine(exportFolder, "stalled.wav");
            // mkfifo makes a named pipe; with no writer, ffmpeg's open of it as input blocks.
            Process.Start("mkfifo", "\"" + pipe + "\"").WaitForExit();
            // The output file exists but never grows past zero bytes.
            File.WriteAllText(output, "");
            var exporter = new MediaExporter(null, new ModelSyncTests.StatusMonitor());
            // Run on a pool thread so that the test can bound its wait and unblock ffmpeg if it
            // was not stopped.
            Task<bool> run = Task.Run(() => exporter.RunFFmpeg("-y -loglevel error -f s16le -i \"" + pipe + "\" \"" + output + "\"", output, 1000));

            bool ended = run.Wait(TimeSpan.FromMinutes(1));
            if (!ended)
                using (File.OpenWrite(pipe)) { } // lets ffmpeg end
            Assert.True(ended, "ffmpeg was not stopped");
            // RunFFmpeg gives false when the step was stopped.
            Assert.False(run.Result);
        }

        [Fact]
        public void MediaComposerExportReachesTheConverterAndItsFailureIsInTheSavedLog()
        {
            // The engine input is rewritten media by media (each track index read from its media id) before
            // the converter gets it; the converter here is a stand-in that always fails with its own message.
            model.AafMediaIds = true;
            // The conversion error is thrown out of the export and through ui.Invoke to the test.
            Exception thrown = Assert.ThrowsAny<Exception>(() => SyncedProject(s => s.AAFMediaComposer = true, (int)WELSATROImportType.kWELSATROImportAAF));
            Assert.Equal("Export AAF - AAF conversion not available", thrown.Message);

            ExportLog.Init(logPath);
            // The newest AAF Media Composer record in the log is the one this export left.
            ExportRecord record = ExportLog.GetInstance().exportRecords.Last(r => r.type == ExportRecordType.ExportRecordXMLAAFMC);
            Assert.Equal("Show_synced.aaf", record.title);
            Assert.True(record.InError);
            // The record holds an error event carrying the same message as the thrown exception.
            Assert.Contains(record.events, e => e.type == ExportEventType.ExportEventError && e.message == thrown.Message);
        }
    }
}
