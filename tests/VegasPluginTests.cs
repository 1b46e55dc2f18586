/*
 * Tests drive the Vegas sync module the way the host does: build an in-memory 25 fps project, load
 * the module through its entry class, take its single Tools command and invoke it. Each run writes
 * a "<project>_pe3.txt" events file beside the project and tags events with ids stored under a
 * fixed custom-data key. The tests check that this file goes through the converter, that an
 * upper-case project extension keeps the project file intact, that large output from the main
 * program doesn't hang the command, and that a user's selection is kept.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using PE3Vegas8;
using Sony.Vegas;
using Xunit;

namespace Tests
{
    public class VegasPluginTests : IDisposable
    {
        /// <summary>
        /// The Guid makes the folder unique to each test instance, and Dispose deletes it with
        /// everything the command wrote.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "vegasplugin_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Key under which the command stores each event's id bytes; Id reads them back with it.
        /// </summary>
        private static readonly Guid IdKey = new Guid("61DAC80D-F776-4C80-B88A-E2360760D413");
        /// <summary>
        /// Set by BuildProject, so Id on these is only meaningful after a project has been built
        /// and the command invoked.
        /// </summary>
        private TrackEvent cameraVideo, cameraAudio, recorder;

        public VegasPluginTests()
        {
            // project and media one level down: the module's Windows-style "\..." folders land beside them, in dir
            Directory.CreateDirectory(Path.Combine(dir, "project"));
        }

        public void Dispose() { Directory.Delete(dir, true); }

        // A 25 fps project: a camera file (video and audio events, grouped) at 2 s on tracks 0 and 1,
        // and a recorder file on track 2 at 7 s, trimmed to 8 s from 1 s into its 10 s.
        private Project BuildProject(string fileName)
        {
            Project project = new Project { FilePath = Path.Combine(dir, "project", fileName) };
            project.Video.FrameRate = 25;
            // Camera media is 6 s at 25 fps; the recorder wav is 10 s with rate 0, that is, audio
            // only.
            Media camera = new Media(Path.Combine(dir, "media", "camera.mov"), Timecode.FromMilliseconds(6000), 25);
            Media wav = new Media(Path.Combine(dir, "media", "recorder.wav"), Timecode.FromMilliseconds(10000), 0);
            Track video = new VideoTrack(0, "Camera"), audio = new AudioTrack(1, "Camera audio"), rec = new AudioTrack(2, "Recorder");
            foreach (Track t in new[] { video, audio, rec }) project.Tracks.Add(t);
            cameraVideo = AddEvent(video, new VideoEvent(Timecode.FromMilliseconds(2000), camera.Length), camera, 0);
            cameraAudio = AddEvent(audio, new AudioEvent(Timecode.FromMilliseconds(2000), camera.Length), camera, 0);
            // The group object itself is discarded; the test relies on the initializer's Add calls
            // linking the two camera events, which is what makes the camera come out with
            // subTrackType "0".
            new TrackEventGroup { cameraVideo, cameraAudio };
            // Take offset 1000 ms with an 8 s event: the recorder plays source 1 s to 9 s,
            // starting at 7 s on the timeline.
            recorder = AddEvent(rec, new AudioEvent(Timecode.FromMilliseconds(7000), Timecode.FromMilliseconds(8000)), wav, 1000);
            return project;
        }

        private static TrackEvent AddEvent(Track track, TrackEvent evnt, Media media, double offsetMs)
        {
            evnt.Takes.Add(new Take(media, Timecode.FromMilliseconds(offsetMs), true));
            track.Events.Add(evnt);
            return evnt;
        }

        // What the host does: load the module through its entry class and take its Tools command.
        // IXRERA.EXE is not beside the module here, so each run ends after writing the events file.
        private static CustomCommand ToolsCommand(Project project)
        {
            ICustomCommandModule module = new SyncEventsCommandModule();
            module.InitializeModule(new Vegas(project));
            // Single throws unless the module offers exactly one Tools command.
            return module.GetCustomCommands().Cast<CustomCommand>().Single(c => c.Category == CommandCategory.Tools);
        }

        /// <summary>
        /// The Guid constructor needs the stored value to be exactly 16 bytes.
        /// </summary>
        private static string Id(TrackEvent evnt) => new Guid(evnt.CustomData.GetBytes(IdKey)).ToString();

        [Fact]
        public void TheConverterReadsTheCommandsEventsFileBackWithTheSameEventsBinsAndTimes()
        {
            ToolsCommand(BuildProject("Show.veg")).Invoke();

            // as the main program's import does: drop the first line (the project path), then convert
            string events = Path.Combine(dir, "project", "Show_pe3.txt");
            string converterInput = Path.Combine(dir, "events.txt"), output = Path.Combine(dir, "welsatro.xml");
            File.WriteAllLines(converterInput, File.ReadAllLines(events).Skip(1));
            WELSATROVegasConverter.WELSATROVegasConverter.ConvertVegas2WELSATRO(converterInput, output);

            XElement root = XDocument.Load(output).Root;
            // ToDictionary throws on a repeated uuid, so this also checks that each media entry is
            // unique.
            var media = root.Elements("media").ToDictionary(m => (string)m.Attribute("uuid"));
            // Only two media entries are expected: the grouped camera video adds no entry of its
            // own, and the camera is keyed by its audio event's id.
            Assert.Equal(new[] { Id(cameraAudio), Id(recorder) }.OrderBy(s => s), media.Keys.OrderBy(s => s));

            XElement camera = media[Id(cameraAudio)];
            Assert.Equal(Path.Combine(dir, "media", "camera.mov"), (string)camera.Element("subtrack").Element("subclip").Element("path"));
            Assert.Equal("0", (string)camera.Element("subtrack").Element("subTrackType")); // grouped with video
            // Frames at 25 fps: start 2 s = 50, duration 6 s = 150, in 0, out 0 + 150 = 150.
            Assert.Equal(new long[] { 50, 150, 0, 150, 25 }, new[] { "startValue", "durationValue", "inValue", "outValue", "startTimeScale" }
                .Select(n => (long)camera.Element(n)));

            XElement wav = media[Id(recorder)];
            Assert.Equal("2", (string)wav.Element("subtrack").Element("subTrackType"));
            // Start 7 s = 175, duration 8 s = 200, in 1 s = 25, out 25 + 200 = 225.
            Assert.Equal(new long[] { 175, 200, 25, 225, 25 }, new[] { "startValue", "durationValue", "inValue", "outValue", "startTimeScale" }
                .Select(n => (long)wav.Element(n)));

            var bins = root.Element("project").Elements("mediabin").ToDictionary(b => (string)b.Attribute("index"));
            Assert.Equal(new[] { "1", "2" }, bins.Keys.OrderBy(k => k));
            Assert.Equal("Camera", (string)bins["1"].Element("mediaType"));
            Assert.Equal("AudioRec", (string)bins["2"].Element("mediaType"));
            Assert.Equal("25", (string)bins["2"].Element("frameRate"));
            Assert.Equal(Id(recorder), bins["2"].Element("mediaref").Value);
        }

        [Fact]
        public void AnUpperCaseProjectNameKeepsTheProjectFile()
        {
            Project project = BuildProject("Show.VEG");
            // Gives the project file known content so that any overwrite by the run shows up.
            File.WriteAllText(project.FilePath, "project");

            ToolsCommand(project).Invoke();

            // The project file must survive unchanged, and the events file still gets the
            // lower-case "_pe3.txt" name.
            Assert.Equal("project", File.ReadAllText(project.FilePath));
            Assert.True(File.Exists(Path.Combine(dir, "project", "Show_pe3.txt")));
        }

        [Fact]
        public void TheCommandEndsWhenTheMainProgramWritesMoreOutputThanAPipeHolds()
        {
            // a main program beside the module that writes 200 kB and exits
            string tool = Path.Combine(Path.GetDirectoryName(typeof(SyncEventsModule).Assembly.Location), "IXRERA.EXE");
            // 200 kB is more than a typical OS pipe buffer, so a command that waited for exit
            // before reading the child's output would block forever.
            File.WriteAllText(tool, "#!/bin/sh\nhead -c 200000 /dev/zero | tr '\\0' x\n");
            try
            {
                // The shell script needs the execute bit before it can be started as a program.
                Process.Start("chmod", "+x \"" + tool + "\"").WaitForExit();
                // Runs on a background thread so a hung command can't keep the test process alive
                // after the join times out.
                Thread run = new Thread(ToolsCommand(BuildProject("Show.veg")).Invoke) { IsBackground = true };
                run.Start();

                Assert.True(run.Join(TimeSpan.FromMinutes(1)), "the command still waits on the main program");
            }
            finally
            {
                File.Delete(tool);
            }
        }

        [Fact]
        public void AfterARunOnAllEventsALaterRunKeepsTheUsersSelection()
        {
            CustomCommand command = ToolsCommand(BuildProject("Show.veg"));
            command.Invoke(); // nothing selected: the command selects all, then clears the selection again
            Assert.False(recorder.Selected);

            // After the first run has cleared the selection, the user now selects two events; the
            // second run must leave exactly this selection as it found it.
            cameraAudio.Selected = recorder.Selected = true;
            command.Invoke();

            Assert.True(cameraAudio.Selected && recorder.Selected);
        }
    }
}
