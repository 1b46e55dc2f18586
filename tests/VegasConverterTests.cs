/*
 * Runs the Vegas converter end to end on event lists written to a temporary directory and checks
 * the XML it produces or the exception it raises. EventRecord and Header build the plug-in's
 * line-per-field text, so each input is just concatenated strings. The first test covers one media
 * element per event, NTSC timing and bins grouped by track; the second corrupts one field and
 * expects failure with no output file.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    public class VegasConverterTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a fresh instance per test, so each test gets its own uniquely named
        /// directory.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "vegasconv_" + Guid.NewGuid().ToString("N"));

        public VegasConverterTests() { Directory.CreateDirectory(dir); }

        public void Dispose() { Directory.Delete(dir, true); }

        // One event record as the Vegas plug-in writes it: id, 0 = video / 1 = audio, render path,
        // media path, NTSC, timebase, in, out, start, end, track, event, marker count (+3 lines a marker).
        internal static string EventRecord(string id, bool audio, string path, bool ntsc, int timebase,
            long inFrame, long outFrame, long start, long end, int track, int eventIndex, int markers = 0)
        {
            // The trailing newline lets records be appended one after another; numbers go through
            // their default ToString.
            string record = string.Join("\n", id, audio ? "1" : "0", path + ".render", path, ntsc ? "True" : "False",
                timebase, inFrame, outFrame, start, end, track, eventIndex, markers) + "\n";
            // Each marker adds three lines (a name and two values), matching the count written
            // just above.
            for (int i = 0; i < markers; i++) record += "marker" + i + "\n5\n5\n";
            return record;
        }

        // The plug-in's header less its first line (the project path), which the importer drops.
        internal const string Header = "VEGAS\nsmel\n/base/\nTrue\n30\n";

        [Fact]
        public void ConvertsEventsIntoOneMediaEachAndOneBinPerTrack()
        {
            string events = Path.Combine(dir, "events.txt");
            string output = Path.Combine(dir, "welsatro.xml");
            // Records are written out of start order: cam2 (start 400) precedes cam1 (start 0) in
            // the file.
            File.WriteAllText(events, Header
                + EventRecord("uuid-cam2", false, "/m/cam2.mov", true, 30, 0, 300, 400, 700, 0, 1, 1)
                + EventRecord("uuid-cam1", false, "/m/cam1.mov", true, 30, 30, 330, 0, 300, 0, 0)
                + EventRecord("uuid-rec", true, "/m/rec.wav", false, 25, 0, 250, 10, 260, 1, 0));

            WELSATROVegasConverter.WELSATROVegasConverter.ConvertVegas2WELSATRO(events, output);

            XElement root = XDocument.Load(output).Root;
            Assert.Equal("welsatro", root.Name.LocalName);
            var media = root.Elements("media").ToDictionary(m => (string)m.Attribute("uuid"));
            Assert.Equal(3, media.Count);

            XElement cam1 = media["uuid-cam1"];
            Assert.Equal("/m/cam1.mov", (string)cam1.Element("subtrack").Element("subclip").Element("path"));
            Assert.Equal("0", (string)cam1.Element("subtrack").Element("subTrackType"));
            // NTSC scales frames by 1001 over timescale 30000: cam1 lasts 300 frames, so
            // 300300/30000 = 10.01 s, and its in point of 30 frames becomes 30030.
            Assert.Equal(300 * 1001, (long)cam1.Element("durationValue"));
            Assert.Equal(30000, (long)cam1.Element("durationTimeScale"));
            Assert.Equal(0, (long)cam1.Element("startValue"));
            Assert.Equal(30 * 1001, (long)cam1.Element("inValue"));
            Assert.Equal(330 * 1001, (long)cam1.Element("outValue"));
            Assert.Equal(400 * 1001, (long)media["uuid-cam2"].Element("startValue"));

            XElement rec = media["uuid-rec"];
            Assert.Equal("2", (string)rec.Element("subtrack").Element("subTrackType"));
            // Without NTSC the frame count and timebase pass through unchanged: start 10 at 25
            // stays 10/25 = 0.4 s.
            Assert.Equal(10, (long)rec.Element("startValue"));
            Assert.Equal(25, (long)rec.Element("startTimeScale"));

            var bins = root.Element("project").Elements("mediabin").ToList();
            Assert.Equal(2, bins.Count);
            XElement cameraBin = bins.Single(b => (string)b.Attribute("index") == "0");
            Assert.Equal("Camera", (string)cameraBin.Element("mediaType"));
            // the bin lists its media in event order
            Assert.Equal(new[] { "uuid-cam1", "uuid-cam2" }, cameraBin.Elements("mediaref").Select(r => r.Value));
            XElement audioBin = bins.Single(b => (string)b.Attribute("index") == "1");
            Assert.Equal("AudioRec", (string)audioBin.Element("mediaType"));
            Assert.Equal("25", (string)audioBin.Element("frameRate"));
        }

        [Fact]
        public void RefusesARecordWithABadNumber()
        {
            string events = Path.Combine(dir, "events.txt");
            // The replaced sequence is out, start and end (300, 0, 300), so only the out field
            // becomes "lots".
            File.WriteAllText(events, Header
                + EventRecord("uuid-1", false, "/m/a.mov", true, 30, 0, 300, 0, 300, 0, 0).Replace("\n300\n0\n300\n", "\nlots\n0\n300\n"));

            // Assert.Throws matches the exact type, so a subclass of Exception would fail this
            // test.
            Exception e = Assert.Throws<Exception>(() =>
                WELSATROVegasConverter.WELSATROVegasConverter.ConvertVegas2WELSATRO(events, Path.Combine(dir, "out.xml")));
            // The message is expected to name the failing field, here "out".
            Assert.Contains("out", e.Message);
            Assert.False(File.Exists(Path.Combine(dir, "out.xml")));
        }
    }
}
