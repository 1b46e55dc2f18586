// Stand-in for the maker's native sync engine (its HydraNativeMethods wrapper), which can't be had:
// a managed engine that reads the to-hydra text, matches the clips' sync audio pairwise
// (AudioMatcher), groups the matches and writes the from-hydra text; plus the drift corrector.
// Drift: each matched clip gets a slope against the clip it was first joined with, from the lag of their
// audio near the start and near the end of their overlap (stretched by 1 + slope it runs with that clip);
// the groups with their slopes go to the clip-group-universe callback before the final text, where the
// caller may cancel the sync to correct a drifting audio bin. The creation-time hints that Use Green Day
// adds to the input (the clips' metadata triples) are skipped: they play no part in the matching.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace PrileFen.DotNetWrappers
{
    // Callback of CorrectDrift.
    public delegate void CorrectDriftProgressDelegate(float progress, IntPtr context);

    public static class HydraNativeMethods
    {
        const int RESULT_SUCCESS = 0;
        const int RESULT_ERROR = 1;
        const int RESULT_EMPTY = 2;
        const int RESULT_CANCELLED = 3;

        const double ACCEPT_CONFIDENCE = 1.8;           // unrelated audio scores about 1 (AudioMatcher.Result)
        const double ACCEPT_CONFIDENCE_HARD = 1.4;      // second pass ("try really hard")
        const double SNAP_WINDOW_SECONDS = 3.0;         // snap mode: search this far around the current relative position
        const double ORDER_OVERLAP_SECONDS = 0.5;       // preserve clip order: clips of one bin may overlap this much
        const double DRIFT_PIECE_SECONDS = 2.0;         // drift: the lag is measured on this much audio at each end of an overlap
        const double DRIFT_WINDOW_SECONDS = 0.5;        // drift: ... within this far of the match's lag

        static int m_cancelled;
        static int m_preserveClipOrder, m_levelAudio, m_snap, m_tryReallyHard;
        static int m_returnBestMatch;
        static ProgressStartPassDelegate m_startPass;
        static ProgressStartMatchingDelegate m_startMatching;
        static ProgressDoneMatchingDelegate m_doneMatching;
        static ProgressUpdateClipGroupUniverseDelegate m_updateClipGroupUniverse;

        public static void SetHydraGlobals(int preserveClipOrder, int levelAudio, int snap, int tryReallyHard, int global5, int multiprocessing, int multiprocessing2)
        {
            m_preserveClipOrder = preserveClipOrder;
            m_levelAudio = levelAudio;
            m_snap = snap;
            m_tryReallyHard = tryReallyHard;
        }

        public static void SetReturnBestMatch(int returnBestMatch) { m_returnBestMatch = returnBestMatch; }

        public static void SetGreenDay(int greenDay) { }

        public static void SetProgressUpdates(ProgressStartPassDelegate startPass, ProgressStartMatchingDelegate startMatching,
            ProgressDoneMatchingDelegate doneMatching, ProgressUpdateClipGroupUniverseDelegate updateClipGroupUniverse)
        {
            m_startPass = startPass;
            m_startMatching = startMatching;
            m_doneMatching = doneMatching;
            m_updateClipGroupUniverse = updateClipGroupUniverse;
        }

        public static bool IsHydraCancelled() { return Volatile.Read(ref m_cancelled) != 0; }

        public static void SetHydraCancelled(int cancelled) { Volatile.Write(ref m_cancelled, cancelled); }

        class Clip
        {
            public string Uuid, AudioPath;
            public int In, Out, Start, Bin, Index;
            public AudioMatcher.Signal Audio;
            public int Group;
            public double Offset;               // start of the clip's file (its WAV) within its group, in seconds
            public double? Slope;               // drift against the clip it was first joined with: stretched by (1 + Slope) it runs with it
            public double TimelineStart(double rate) { return Offset + In / rate; }
            public double TimelineEnd(double rate) { return Offset + Out / rate; }
        }

        class Match
        {
            public Clip A, B;
            public AudioMatcher.Result Result;
        }

        // input: the to-hydra text; output: receives the from-hydra text; both UTF-8, NUL-terminated.
        public static int Hydra2Main(byte[] input, byte[] output, byte[] logPath, ProgressDelegate progress, IntPtr context, byte[] error)
        {
            SetHydraCancelled(0);
            WriteText(output, "0\n");
            StreamWriter log = null;
            try
            {
                string logFile = ReadText(logPath);
                if (!String.IsNullOrEmpty(logFile))
                    log = new StreamWriter(logFile, false, new UTF8Encoding(false));

                double rate;
                List<Clip> clips = Parse(ReadText(input), out rate);
                Log(log, "{0} clips, {1} frames/s, preserve order {2}, level audio {3}, snap {4}, try really hard {5}, best match {6}",
                    clips.Count, rate, m_preserveClipOrder, m_levelAudio, m_snap, m_tryReallyHard, m_returnBestMatch);
                if (clips.Count == 0)
                    return RESULT_EMPTY;

                foreach (Clip clip in clips)
                {
                    string levelled = Path.ChangeExtension(clip.AudioPath, ".sb.wav");
                    string path = (m_levelAudio != 0 && File.Exists(levelled)) ? levelled : clip.AudioPath;
                    clip.Audio = AudioMatcher.Load(path);
                    Log(log, "{0}: {1} ({2:F2} s)", clip.Uuid, path, clip.Audio.Seconds);
                    if (IsHydraCancelled())
                        return RESULT_CANCELLED;
                }

                for (int i = 0; i < clips.Count; i++)
                    clips[i].Group = i;

                List<Match> matches = new List<Match>();
                for (int i = 0; i < clips.Count; i++)
                    for (int j = i + 1; j < clips.Count; j++)
                        if (clips[i].Bin != clips[j].Bin)
                            matches.Add(new Match { A = clips[i], B = clips[j] });

                // pass 1 matches every pair; pass 2 ("try really hard") looks again, with a lower bar,
                // at the pairs whose clips pass 1 left in different groups
                int passes = m_tryReallyHard != 0 ? 2 : 1;
                for (int pass = 1; pass <= passes; pass++)
                {
                    List<Match> todo = matches.Where(m => m.A.Group != m.B.Group).ToList();
                    if (todo.Count == 0)
                        break;
                    m_startPass?.Invoke(pass);
                    for (int k = 0; k < todo.Count; k++)
                    {
                        Match m = todo[k];
                        IntPtr guid1 = Marshal.StringToHGlobalAnsi(m.A.Uuid);
                        IntPtr guid2 = Marshal.StringToHGlobalAnsi(m.B.Uuid);
                        try
                        {
                            m_startMatching?.Invoke(guid1, guid2);
                            if (m.Result == null)
                            {
                                double? expected = null;
                                if (m_snap != 0)
                                    expected = ((m.B.Start - m.B.In) - (m.A.Start - m.A.In)) / rate;
                                m.Result = AudioMatcher.Match(m.A.Audio, m.B.Audio, expected, SNAP_WINDOW_SECONDS);
                                Log(log, "{0} ~ {1}: lag {2:F4} s, confidence {3:F2}", m.A.Uuid, m.B.Uuid, m.Result.Lag, m.Result.Confidence);
                            }
                            progress?.Invoke((float)(k + 1) / todo.Count, context);
                            m_doneMatching?.Invoke();
                        }
                        finally
                        {
                            Marshal.FreeHGlobal(guid1);
                            Marshal.FreeHGlobal(guid2);
                        }
                        if (IsHydraCancelled())
                        {
                            Log(log, "cancelled");
                            return RESULT_CANCELLED;
                        }
                    }

                    double threshold = pass == 1 ? ACCEPT_CONFIDENCE : ACCEPT_CONFIDENCE_HARD;
                    foreach (Match m in todo.Where(m => m.Result.Found).OrderByDescending(m => m.Result.Confidence))
                    {
                        if (m.Result.Confidence < threshold && m_returnBestMatch == 0)
                            break;
                        if (Join(clips, m, rate))
                        {
                            double slope = Slope(m);
                            m.A.Slope = m.A.Slope ?? -slope / (1 + slope);
                            m.B.Slope = m.B.Slope ?? slope;
                            Log(log, "pass {0}: joined {1} and {2}, drift slope {3:E3}", pass, m.A.Uuid, m.B.Uuid, slope);
                        }
                    }
                }

                if (m_updateClipGroupUniverse != null)
                {
                    IntPtr universe = Marshal.StringToHGlobalAnsi(Format(clips, rate, true));
                    try
                    {
                        m_updateClipGroupUniverse(universe);
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(universe);
                    }
                    if (IsHydraCancelled())
                    {
                        Log(log, "cancelled");
                        return RESULT_CANCELLED;
                    }
                }

                string result = Format(clips, rate, false);
                Log(log, "result:\n{0}", result);
                if (!WriteText(output, result))
                    throw new InvalidOperationException("sync result exceeds the output buffer");
                return RESULT_SUCCESS;
            }
            catch (Exception e)
            {
                Log(log, "error: {0}", e);
                WriteText(error, e.Message);
                return RESULT_ERROR;
            }
            finally
            {
                if (log != null)
                    log.Dispose();
            }
        }

        static List<Clip> Parse(string text, out double rate)
        {
            string[] lines = text.Split('\n');
            // header: environment, algorithm, temp folder, NTSC, timebase
            int timebase = Int(lines[4]);
            rate = lines[3].Trim() == "TRUE" ? timebase * 1000.0 / 1001.0 : timebase;
            List<Clip> clips = new List<Clip>();
            int idx = 5;
            while (idx < lines.Length && lines[idx].Trim().Length > 0)
            {
                // uuid, sync audio, media path, NTSC, timebase, in, out, start, end, colour, flags, bin, index in bin, k
                Clip clip = new Clip
                {
                    Uuid = lines[idx].Trim(),
                    AudioPath = lines[idx + 1].Trim(),
                    In = Int(lines[idx + 5]),
                    Out = Int(lines[idx + 6]),
                    Start = Int(lines[idx + 7]),
                    Bin = Int(lines[idx + 11]) % 10000,
                    Index = Int(lines[idx + 12]),
                };
                idx += 14 + 3 * Int(lines[idx + 13]);   // metadata triples: name, seconds since 1970, 1
                clips.Add(clip);
            }
            return clips;
        }

        static int Int(string s) { return Int32.Parse(s.Trim(), CultureInfo.InvariantCulture); }

        // Puts m.B's group into m.A's group at the matched lag; false if they were already one group,
        // or the join would break the order of a bin's clips (preserve clip order).
        static bool Join(List<Clip> clips, Match m, double rate)
        {
            if (m.A.Group == m.B.Group)
                return false;
            double shift = m.A.Offset + m.Result.Lag - m.B.Offset;
            List<Clip> joined = clips.Where(c => c.Group == m.B.Group).ToList();
            if (m_preserveClipOrder != 0)
            {
                foreach (Clip a in clips.Where(c => c.Group == m.A.Group))
                    foreach (Clip b in joined.Where(c => c.Bin == a.Bin))
                    {
                        Clip first = a.Index < b.Index ? a : b, second = a.Index < b.Index ? b : a;
                        double firstEnd = first.TimelineEnd(rate) + (first == b ? shift : 0);
                        double secondStart = second.TimelineStart(rate) + (second == b ? shift : 0);
                        if (secondStart < firstEnd - ORDER_OVERLAP_SECONDS)
                            return false;
                    }
            }
            foreach (Clip b in joined)
            {
                b.Offset += shift;
                b.Group = m.A.Group;
            }
            return true;
        }

        // m.B's drift against m.A: the change of their lag from near the start to near the end of their overlap,
        // over the time between (in m.B's seconds); 0 if either end's audio doesn't match
        static double Slope(Match m)
        {
            AudioMatcher.Signal a = m.A.Audio, b = m.B.Audio;
            double from = Math.Max(0, -m.Result.Lag), to = Math.Min(b.Seconds, a.Seconds - m.Result.Lag);
            double piece = Math.Min(DRIFT_PIECE_SECONDS, (to - from) / 3);
            AudioMatcher.Result first = AudioMatcher.LagAt(a, b, m.Result.Lag, from, piece, DRIFT_WINDOW_SECONDS);
            AudioMatcher.Result last = AudioMatcher.LagAt(a, b, m.Result.Lag, to - piece, piece, DRIFT_WINDOW_SECONDS);
            if (!first.Found || !last.Found || Math.Min(first.Confidence, last.Confidence) < ACCEPT_CONFIDENCE_HARD)
                return 0;
            return (last.Lag - first.Lag) / (to - from - piece);
        }

        // group count, then per group its member count (and with groupTypes its type, synced) and per member
        // uuid, start, end (frames, earliest at 0), slope
        static string Format(List<Clip> clips, double rate, bool groupTypes)
        {
            List<List<Clip>> groups = clips.GroupBy(c => c.Group).Select(g => g.ToList()).Where(g => g.Count > 1).ToList();
            StringBuilder text = new StringBuilder();
            text.Append(groups.Count.ToString(CultureInfo.InvariantCulture)).Append('\n');
            foreach (List<Clip> group in groups)
            {
                text.Append(group.Count.ToString(CultureInfo.InvariantCulture)).Append('\n');
                if (groupTypes)
                    text.Append("0\n");
                int[] starts = group.Select(c => (int)Math.Round(c.Offset * rate) + c.In).ToArray();
                int first = starts.Min();
                for (int i = 0; i < group.Count; i++)
                {
                    int start = starts[i] - first;
                    text.Append(group[i].Uuid).Append('\n');
                    text.Append(start.ToString(CultureInfo.InvariantCulture)).Append('\n');
                    text.Append((start + group[i].Out - group[i].In).ToString(CultureInfo.InvariantCulture)).Append('\n');
                    text.Append((group[i].Slope ?? 0).ToString("R", CultureInfo.InvariantCulture)).Append('\n');
                }
            }
            return text.ToString();
        }

        internal static string ReadText(byte[] buffer)
        {
            if (buffer == null)
                return null;
            int length = Array.IndexOf(buffer, (byte)0);
            return Encoding.UTF8.GetString(buffer, 0, length < 0 ? buffer.Length : length);
        }

        // UTF-8, NUL-terminated; false (and nothing written) if it doesn't fit
        internal static bool WriteText(byte[] buffer, string text)
        {
            if (buffer == null)
                return false;
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            if (bytes.Length + 1 > buffer.Length)
                return false;
            Array.Clear(buffer, 0, buffer.Length);
            Array.Copy(bytes, buffer, bytes.Length);
            return true;
        }

        static void Log(StreamWriter log, string format, params object[] args)
        {
            if (log != null)
                log.WriteLine(String.Format(CultureInfo.InvariantCulture, format, args));
        }

        // Writes to dst a copy of src stretched by (1 + slope), i.e. with the drift removed; 1 when
        // the drift over the file is under one frame (2 * maxShiftMs), 0 when written, 2 on error.
        public static int CorrectDrift(string src, string dst, double slope, double maxShiftMs, byte[] log,
            CorrectDriftProgressDelegate progress, IntPtr context)
        {
            try
            {
                double seconds = FFmpeg.Duration(src);
                if (Math.Abs(slope) * seconds * 1000.0 < 2.0 * maxShiftMs)
                    return 1;
                double stretch = 1.0 + slope;
                string filters = String.Format(CultureInfo.InvariantCulture,
                    "-filter:v setpts={0:R}*PTS -filter:a atempo={1:R}", stretch, 1.0 / stretch);
                FFmpeg.Convert(src, dst, Path.GetExtension(src), filters, seconds * stretch, p => progress?.Invoke(p, context));
                return 0;
            }
            catch (Exception e)
            {
                WriteText(log, e.Message);
                return 2;
            }
        }
    }
}
