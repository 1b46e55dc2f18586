/*
 * Holds one MediaInfo handle for the path between Open and Close and answers each query through a
 * chain of private helpers. Get turns missing or empty text into null, and Number parses text with
 * the invariant culture. Long, Int, Double and Text write into the caller's ref only on success,
 * so the caller's default survives a miss. Open must come before any getter. Until then, or when
 * the library could not open the file, every bool getter returns false, and Producer and
 * MediaCreationDate return null.
 */
using System;
using System.Globalization;
using PrileFen.DotNetWrappers;

namespace PrileFen
{
    // Media properties read by the MediaInfo library: MediaProperties' fallback when FFmpeg has no answer.
    // Durations are in milliseconds (Timebase 1000). Each getter sets its value and returns true only when the file has it.
    public class MediaInfoProperties
    {
        private readonly string m_path;
        private MediaInfo m_mediaInfo;
        /// <summary>
        /// This is false when the native Open returned 0; Get checks it, so the handle is never
        /// queried after a failed or missing Open.
        /// </summary>
        private bool m_opened;

        public MediaInfoProperties(string path)
        {
            m_path = path;
        }

        public void Open()
        {
            m_mediaInfo = new MediaInfo();
            m_opened = m_mediaInfo.Open(m_path) != 0;
        }

        public void Close()
        {
            // The null check lets Close run before Open, or run twice, without throwing.
            if (m_mediaInfo != null)
                m_mediaInfo.Close();
            m_mediaInfo = null;
            m_opened = false;
        }

        private string Get(StreamKind kind, string parameter, int stream = 0)
        {
            if (!m_opened)
                return null;
            string text = m_mediaInfo.Get(kind, stream, parameter);
            // Empty text is mapped to null so that every helper treats "" the same way as a
            // missing value.
            return string.IsNullOrEmpty(text) ? null : text;
        }

        private bool Number(StreamKind kind, string parameter, out double value)
        {
            // With the invariant culture, "29.970" parses as 29.97 even under a comma-decimal
            // locale; TryParse of a null string returns false.
            return double.TryParse(Get(kind, parameter), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        private bool Long(StreamKind kind, string parameter, ref long value)
        {
            double number;
            if (!Number(kind, parameter, out number))
                return false;
            // Math.Round rounds halves to even: "1920.0" gives 1920, "123456.7" gives 123457 and
            // "40.5" gives 40.
            value = (long)Math.Round(number);
            return true;
        }

        private bool Int(StreamKind kind, string parameter, ref int value)
        {
            long number = 0;
            if (!Long(kind, parameter, ref number))
                return false;
            value = (int)number;
            return true;
        }

        private bool Double(StreamKind kind, string parameter, ref double value)
        {
            double number;
            if (!Number(kind, parameter, out number))
                return false;
            value = number;
            return true;
        }

        private bool Text(StreamKind kind, string parameter, ref string value)
        {
            string text = Get(kind, parameter);
            if (text == null)
                return false;
            value = text;
            return true;
        }

        public bool Duration(ref long _value) { return Long(StreamKind.General, "Duration", ref _value); }
        public bool AudioDuration(ref long _value) { return Long(StreamKind.Audio, "Duration", ref _value); }
        public bool Timebase(ref double _value) { return Millisecond(StreamKind.General, ref _value); }
        public bool AudioTimebase(ref double _value) { return Millisecond(StreamKind.Audio, ref _value); }

        /// <summary>
        /// Reports 1000 whenever the stream has any Duration at all. For example, a General
        /// Duration of "5005" gives Timebase 1000 and Duration 5005, which is 5.005 seconds.
        /// </summary>
        private bool Millisecond(StreamKind kind, ref double _value)
        {
            if (Get(kind, "Duration") == null)
                return false;
            _value = 1000;
            return true;
        }

        public bool Width(ref long _value) { return Long(StreamKind.Video, "Width", ref _value); }
        public bool Height(ref long _value) { return Long(StreamKind.Video, "Height", ref _value); }
        public bool FrameRate(ref double _value) { return Double(StreamKind.Video, "FrameRate", ref _value); }
        public bool PixelAspectRatio(ref double _value) { return Double(StreamKind.Video, "PixelAspectRatio", ref _value); }

        public bool Anamorphic(ref bool _value)
        {
            double par = 0;
            if (!PixelAspectRatio(ref par))
                return false;
            // The ratio counts as square within 0.001: 1.0 and 0.9995 give false, while 1.333
            // gives true.
            _value = Math.Abs(par - 1.0) > 0.001;
            return true;
        }

        // 0 progressive, 1 top (odd) field first, 2 bottom (even) field first
        public bool FieldDominance(ref int _value)
        {
            // "Progressive" wins whatever ScanOrder says. An interlaced file with neither TFF nor
            // BFF returns false and leaves the value unchanged.
            string scanType = Get(StreamKind.Video, "ScanType");
            string scanOrder = Get(StreamKind.Video, "ScanOrder");
            if (scanType == "Progressive")
                _value = 0;
            else if (scanOrder == "TFF")
                _value = 1;
            else if (scanOrder == "BFF")
                _value = 2;
            else
                return false;
            return true;
        }

        public bool AudioSampleRate(ref int _value) { return Int(StreamKind.Audio, "SamplingRate", ref _value); }
        public bool AudioSampleDepth(ref int _value) { return Int(StreamKind.Audio, "BitDepth", ref _value); }
        public bool ChannelCount(ref int _value) { return Int(StreamKind.Audio, "Channels", ref _value); }
        public bool AudioTrackCount(ref int _value) { return Int(StreamKind.General, "AudioCount", ref _value); }

        // the channel count of each audio track
        public bool AudioTracks(ref int[] _value)
        {
            int count = 0;
            if (!AudioTrackCount(ref count))
                return false;
            // A count of 0 yields an empty array and true. A track whose Channels value is missing
            // or not a number gets 0, because TryParse sets its out value to 0 on failure; for
            // example, "2" and "" give [2, 0].
            var tracks = new int[count];
            for (int i = 0; i < count; i++)
                int.TryParse(Get(StreamKind.Audio, "Channels", i), NumberStyles.Integer, CultureInfo.InvariantCulture, out tracks[i]);
            _value = tracks;
            return true;
        }

        // MediaInfo names no channel-layout mask.
        public bool AudioLayout(ref int _value)
        {
            return false;
        }

        public bool TimeCode(ref string _value)
        {
            // The || stops at the first hit, so the Other stream's timecode is preferred and Video
            // is read only when Other has none.
            return Text(StreamKind.Other, "TimeCode_FirstFrame", ref _value) || Text(StreamKind.Video, "TimeCode_FirstFrame", ref _value);
        }

        public bool Format(ref string _value) { return Text(StreamKind.General, "Format", ref _value); }

        // 0 when the file has video, 1 when it only has audio (as the FFmpeg reader counts)
        public bool MediaType(ref int _value)
        {
            // Only the presence of VideoCount is tested, so a file with both video and audio gives
            // 0.
            if (Get(StreamKind.General, "VideoCount") != null)
                _value = 0;
            else if (Get(StreamKind.General, "AudioCount") != null)
                _value = 1;
            else
                return false;
            return true;
        }

        public string Producer()
        {
            // Falls back to Encoded_Application when Producer is absent, and returns null when
            // both are absent.
            return Get(StreamKind.General, "Producer") ?? Get(StreamKind.General, "Encoded_Application");
        }

        // The recording date as "yyyy-MM-dd HH:mm:ssZ" ("UTC" moved to the end as Z), or null.
        public string MediaCreationDate()
        {
            string date = Get(StreamKind.General, "Recorded_Date") ?? Get(StreamKind.General, "Encoded_Date");
            // A value carrying "UTC" has that text removed, the rest trimmed and "Z" appended; a
            // value without "UTC" is returned unchanged.
            if (date != null && date.Contains("UTC"))
                date = date.Replace("UTC", "").Trim() + "Z";
            return date;
        }
    }
}
