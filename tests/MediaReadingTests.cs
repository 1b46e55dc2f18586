/*
 * Generates four short media files with ffmpeg into a GUID-named temp folder shared by the class,
 * then reads them through the media-property reader, the asset builder and sample reader, and the
 * audio extractor. The remaining tests cover small utilities on their own: zipping a file given by
 * a relative path, turning a frame index into timecode text and back, and the numbered log files.
 * The fixture's Dispose deletes the folder with everything the tests added to it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DorteNia;
using PrileFen;
using PrileFen.AVFoundation;
using Xunit;

namespace Tests
{
    // Media made with ffmpeg: a 3 s 320x240 29.97 fps video with a 48 kHz stereo tone, a 2 s 48 kHz stereo WAV,
    // a 1 s video without sound and a 1 s AAC tone.
    public class MediaReadingFixture : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "mediareading_" + Guid.NewGuid().ToString("N"));
        public string Video { get { return Path.Combine(Dir, "clip.mov"); } }
        public string Wav { get { return Path.Combine(Dir, "tone.wav"); } }
        public string Silent { get { return Path.Combine(Dir, "silent.mov"); } }
        public string Aac { get { return Path.Combine(Dir, "tone.m4a"); } }

        public MediaReadingFixture()
        {
            Directory.CreateDirectory(Dir);
            FFmpeg("-f lavfi -i testsrc=size=320x240:rate=30000/1001 -f lavfi -i sine=frequency=440:sample_rate=48000 -t 3 "
                   + "-c:v libx264 -pix_fmt yuv420p -c:a pcm_s16le -ac 2 \"" + Video + "\"");
            FFmpeg("-f lavfi -i sine=frequency=1000:sample_rate=48000 -t 2 -ac 2 -c:a pcm_s16le \"" + Wav + "\"");
            FFmpeg("-f lavfi -i testsrc=size=320x240:rate=30000/1001 -t 1 -c:v libx264 -pix_fmt yuv420p \"" + Silent + "\"");
            FFmpeg("-f lavfi -i sine=frequency=440:sample_rate=48000 -t 1 -c:a aac \"" + Aac + "\"");
        }

        /// <summary>
        /// -y lets ffmpeg overwrite and -v error limits its output to errors; waiting for exit
        /// means each file is complete before the tests start.
        /// </summary>
        private static void FFmpeg(string arguments)
        {
            using (Process p = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -y " + arguments) { UseShellExecute = false }))
                p.WaitForExit();
        }

        public void Dispose() { Directory.Delete(Dir, true); }
    }

    public class MediaReadingTests : IClassFixture<MediaReadingFixture>
    {
        private readonly MediaReadingFixture media;

        public MediaReadingTests(MediaReadingFixture media) { this.media = media; }

        [Theory]
        [InlineData(true, 3.0, 2)]
        [InlineData(false, 2.0, 2)]
        public void MediaPropertiesReadsVideoAndWav(bool video, double seconds, int channels)
        {
            using (var props = new MediaProperties())
            {
                // The second argument is true only when the WAV is opened.
                props.openFile(video ? media.Video : media.Wav, !video, false);
                long duration = 0, width = 0, height = 0;
                double timebase = 0, fps = 0;
                int rate = 0, count = 0, tracks = 0, codec = 0;
                Assert.True(props.Duration(ref duration) && props.Timebase(ref timebase));
                // Duration divided by the timebase gives seconds, compared to one decimal place:
                // 3.0 for the video and 2.0 for the WAV.
                Assert.Equal(seconds, duration / timebase, 1);
                Assert.True(props.AudioSampleRate(ref rate) && props.ChannelCount(ref count) && props.AudioTrackCount(ref tracks));
                // Both files must report 48 kHz, two channels and a single audio track.
                Assert.Equal(new[] { 48000, channels, 1 }, new[] { rate, count, tracks });
                Assert.True(props.AudioCodecID(ref codec));
                // The codec id must fall in the PCM range that starts at 16-bit little-endian.
                Assert.InRange(codec, MediaPropertiesFFMPeg.CodecID_PCM_S16LE, MediaPropertiesFFMPeg.CodecID_PCM_max);
                // A frame rate, and likewise a width and height, are found only for the video.
                Assert.Equal(video, props.FrameRate(ref fps));
                Assert.Equal(video, props.Width(ref width) && props.Height(ref height));
                if (video)
                {
                    // 30000/1001 is 29.970 to three places.
                    Assert.Equal(30000.0 / 1001, fps, 3);
                    Assert.Equal(new long[] { 320, 240 }, new[] { width, height });
                }
            }
        }

        [Fact]
        public void AssetBuilderKeepsVideoTracksAndReportsMissingFields()
        {
            AVAsset silent = AVBuilderFactory.GetAVAssetBuilder().BuildAVAsset(media.Silent);
            // The silent clip still yields its one video track and no audio track.
            Assert.Single(silent.tracks(AVMediaType.AVMediaTypeVideo));
            Assert.Empty(silent.tracks(AVMediaType.AVMediaTypeAudio));
            // compressed audio has no bit depth
            Assert.Throws<FormatException>(() => AVBuilderFactory.GetAVAssetBuilder().BuildAVAsset(media.Aac));
        }

        [Fact]
        public void AssetReaderReadsEveryChannelOfStereoAudio()
        {
            AVAssetTrack track = AVBuilderFactory.GetAVAssetBuilder().BuildAVAsset(media.Wav).tracks(AVMediaType.AVMediaTypeAudio).Single();
            CMSampleBufferRef samples = AVAssetReaderTrackOutput.assetReaderTrackOutputWithTrack(track).copyNextSampleBuffer();
            // One buffer holds the whole 2 s of stereo: 2 × 48000 frames × 2 channels gives 192000
            // samples, so every channel's samples are counted.
            Assert.Equal(2 * 48000 * 2, CMSampleBufferRef.CMSampleBufferGetNumSamples(samples));
        }

        [Fact]
        public void MissingOrUnreadableFilesAreRefused()
        {
            string missing = Path.Combine(media.Dir, "missing.mov");
            string text = Path.Combine(media.Dir, "notes.mov");
            File.WriteAllText(text, "not a movie");

            // Assert.Throws needs the exact Exception type, both for a missing path and for a text
            // file named like a movie.
            Assert.Throws<Exception>(() => new MediaProperties().openFile(missing, false, false));
            Assert.Throws<Exception>(() => new MediaProperties().openFile(text, false, false));
            // One unreadable file in the list is enough for the extractor to return a nonzero
            // result.
            Assert.NotEqual(0, new AudioExtracter().Extract(new List<string> { media.Wav, text }, Path.Combine(media.Dir, "x.wav"), 3000, false, null));
        }

        [Fact]
        public void ZipTakesAFileGivenByARelativePath()
        {
            string zip = Path.Combine(media.Dir, "report.zip");
            // The relative path from the current directory to the WAV is unescaped so that
            // characters such as spaces are plain in the path handed to the zipper.
            string relative = Uri.UnescapeDataString(new Uri(Environment.CurrentDirectory + "/").MakeRelativeUri(new Uri(media.Wav)).ToString());
            Assert.True(CompressionUtil.ZipFiles(new[] { relative }, zip));
            using (var archive = new ICSharpCode.SharpZipLib.Zip.ZipFile(zip))
                Assert.Equal("tone.wav", archive[0].Name);
        }

        [Fact]
        public void NtscTimecodeAt24FpsParsesBackToItsFrame()
        {
            // 14400 frames at 24 fps is 600 s; the text must parse back to exactly that frame.
            string text = new PFramesToTextTransformer(24, true, false).ToString(14400);
            Assert.Equal(14400, new PTextToFramesTransformer(24, true).ToFrameIndex(text));
        }

        [Fact]
        public void LogWritesRawTextAndRotatesNumberedFiles()
        {
            string dir = Path.Combine(media.Dir, "logs");
            // PLogInit returns the path of the file it opened; at most two numbered files are
            // expected.
            string first = PLogUtil.PLogInit(dir, "test_log_", 2);
            // The dated log keeps braces as they are, while PLog formats its arguments.
            PLogUtil.PDatedLog("raw {text}");
            PLogUtil.PLog("value {0}", 5);
            PLogUtil.PLogClose();
            string log = File.ReadAllText(first);
            // Making the first file a minute older is followed by two more inits, and the expected
            // names are 002 and then 001 again.
            File.SetLastWriteTimeUtc(first, DateTime.UtcNow.AddMinutes(-1));
            string second = PLogUtil.PLogInit(dir, "test_log_", 2);
            string third = PLogUtil.PLogInit(dir, "test_log_", 2);
            PLogUtil.PLogClose();

            Assert.Contains("raw {text}", log);
            Assert.Contains("value 5", log);
            Assert.Equal(new[] { "test_log_001.txt", "test_log_002.txt", "test_log_001.txt" },
                         new[] { Path.GetFileName(first), Path.GetFileName(second), Path.GetFileName(third) });
        }
    }
}
