// Stand-in for the maker's FCP 7 XML ("xmeml") object model (MGDFCPOM), which can't be had:
// the sync of a sequence (PluralEyesEdius) on a worker thread: each clip item's audio is extracted with the
// ffmpeg program (found on the PATH), matched by the sync engine's replacement (one bin per track)
// and the clip items are moved as MGHydraProcessor applies a sync result.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using PrileFen.DotNetWrappers;

namespace MGDFCPOM
{
    public partial class MGSequence
    {
        // status: a type flag OR'd with an error code or stage
        const int FLAG_ERROR = 0x00100000;
        const int FLAG_COMPLETE = 0x00200000;
        const int FLAG_FAILED = 0x00300000;
        const int FLAG_STAGE = 0x00400000;
        const int FLAG_PROCESSING_AUDIO = 0x00500000;
        const int HYDERR_CANCEL = 49;
        const int STAGE_ANALYZE = 1;
        const int STAGE_LEVEL_AUDIO = 2;
        const int STAGE_PROCESSING = 3;

        const int HYDRA_RESULT_SUCCESS = 0;
        const int HYDRA_RESULT_CANCELLED = 3;
        const int HYDRA_OUT_BUFFER_SIZE = 0x00100000;
        const int SYNC_AUDIO_RATE = 3000;

        class SyncClip
        {
            public string Id, MediaPath, AudioPath;
            public int In, Out, Start, Bin, Index;
        }

        class CancelledException : Exception { }

        // Returns at once; the result comes only through callback, which is called on the worker thread.
        // useMarkers, rename, addTimeStamp and suffix change nothing here (the caller renames the sequence).
        public void SyncAsynchronous(int chronological, int levelAudio, int useMarkers, int tryHard, int replaceAudio, int rename,
            MGprogressCallback callback, bool addTimeStamp, string suffix)
        {
            Thread worker = new Thread(() => Sync(chronological, levelAudio, tryHard, replaceAudio, callback));
            worker.IsBackground = true;
            worker.Start();
        }

        void Sync(int chronological, int levelAudio, int tryHard, int replaceAudio, MGprogressCallback callback)
        {
            MGXmeml xmeml = E.Document.Annotation<MGXmeml>();
            string temp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "MGDFCPOM-" + Guid.NewGuid().ToString("N"));
            try
            {
                XElement rate = E.Element("rate");
                int timebase = X.GetInt(rate, "timebase");
                bool ntsc = X.Get(rate, "ntsc") == "TRUE";
                double frameRate = ntsc ? timebase * 1000.0 / 1001.0 : timebase;
                Directory.CreateDirectory(temp);

                List<SyncClip> clips = SyncClips();
                Report(callback, 0.0f, FLAG_PROCESSING_AUDIO, null);
                for (int i = 0; i < clips.Count; i++)
                {
                    ThrowIfCancelled(xmeml);
                    clips[i].AudioPath = System.IO.Path.Combine(temp, i + ".wav");
                    string error = ExtractAudio(clips[i], frameRate);
                    if (error != null)
                        Report(callback, -1.0f, FLAG_PROCESSING_AUDIO, "No audio from clip " + clips[i].Id + ", it is left out: " + error);
                    Report(callback, 0.3f * (i + 1) / clips.Count, FLAG_PROCESSING_AUDIO, null);
                }
                clips.RemoveAll(c => !File.Exists(c.AudioPath));

                if (levelAudio != 0)
                {
                    Report(callback, 0.3f, FLAG_STAGE | STAGE_LEVEL_AUDIO, null);
                    foreach (SyncClip clip in clips)
                    {
                        ThrowIfCancelled(xmeml);
                        LevelAudioWrapper.level(Utf8(clip.AudioPath), Utf8(System.IO.Path.ChangeExtension(clip.AudioPath, ".sb.wav")), null);
                    }
                }

                ThrowIfCancelled(xmeml);
                Report(callback, 0.4f, FLAG_STAGE | STAGE_ANALYZE, null);
                HydraNativeMethods.SetHydraGlobals(chronological, levelAudio, 0, tryHard, 0, 0, 0);
                HydraNativeMethods.SetReturnBestMatch(0);
                HydraNativeMethods.SetProgressUpdates(null, null, null, null);
                byte[] output = new byte[HYDRA_OUT_BUFFER_SIZE];
                byte[] errorText = new byte[1024];
                ProgressDelegate progress = (p, context) =>
                {
                    if (xmeml.HydraCancelled)
                        HydraNativeMethods.SetHydraCancelled(1);
                    Report(callback, 0.4f + 0.55f * p, FLAG_STAGE | STAGE_ANALYZE, null);
                    return 0;
                };
                int err = HydraNativeMethods.Hydra2Main(Utf8(HydraInput(clips, temp, ntsc, timebase)), output, null, progress, IntPtr.Zero, errorText);
                GC.KeepAlive(progress);
                if (err == HYDRA_RESULT_CANCELLED)
                    throw new CancelledException();
                if (err != HYDRA_RESULT_SUCCESS)
                {
                    string message = Text(errorText);
                    Report(callback, -1.0f, FLAG_FAILED, "Sync failed" + (message.Length > 0 ? ": " + message : " (" + err + ")"));
                    return;
                }

                string fromHydra = Text(output);
                if (int.Parse(fromHydra.Split('\n')[0].Trim(), CultureInfo.InvariantCulture) == 0)
                {
                    Report(callback, -1.0f, FLAG_FAILED, "No clips of the sequence could be synced.");
                    return;
                }
                Report(callback, 0.95f, FLAG_STAGE | STAGE_PROCESSING, null);
                MGHydraProcessor processor = MGHydraProcessor.CreateInstance(this);
                processor.AssignGUIDResolver(MGFCPOMGUIDResolver.CreateInstance(xmeml));
                processor.ProcessHydraOutput(fromHydra, 0);
                if (replaceAudio != 0)
                {
                    MGSequence mergedClips;
                    processor.ReplaceAudio(out mergedClips);
                }
                Report(callback, 1.0f, FLAG_COMPLETE, null);
            }
            catch (CancelledException)
            {
                Report(callback, -1.0f, FLAG_ERROR | HYDERR_CANCEL, "Sync cancelled.");
            }
            catch (Exception e)
            {
                Report(callback, -1.0f, FLAG_FAILED, e.Message);
            }
            finally
            {
                try { Directory.Delete(temp, true); } catch (Exception) { }
            }
        }

        static void ThrowIfCancelled(MGXmeml xmeml)
        {
            if (xmeml.HydraCancelled)
                throw new CancelledException();
        }

        // Per track (video tracks, then audio tracks) a bin: its clip items with a media file, in
        // order of start; a clip item linked to one already taken (its own audio) is left out.
        List<SyncClip> SyncClips()
        {
            List<SyncClip> clips = new List<SyncClip>();
            HashSet<XElement> taken = new HashSet<XElement>();
            XElement media = E.Element("media");
            List<XElement> tracks = media == null ? new List<XElement>()
                : media.Elements("video").Elements("track").Concat(media.Elements("audio").Elements("track")).ToList();
            for (int bin = 0; bin < tracks.Count; bin++)
            {
                int index = 0;
                foreach (XElement item in tracks[bin].Elements("clipitem").OrderBy(c => X.GetInt(c, "start")))
                {
                    XElement file = item.Element("file") == null ? null : FileDefinition(item.Element("file"));
                    string path = file == null || X.Get(file, "pathurl") == null ? null : X.LocalPath(X.Get(file, "pathurl"));
                    if (path == null || X.Id(item) == null || MGClipItem.Linked(item).Any(taken.Contains))
                        continue;
                    taken.Add(item);
                    int inPoint = X.GetInt(item, "in"), outPoint = X.GetInt(item, "out"), start = X.GetInt(item, "start");
                    clips.Add(new SyncClip { Id = X.Id(item), MediaPath = path, In = inPoint, Out = outPoint, Start = start, Bin = bin, Index = index++ });
                }
            }
            return clips;
        }

        // The clip item's part of its file (in to out) as 3000 Hz mono 16-bit WAV; null, or else
        // ffmpeg's error text.
        static string ExtractAudio(SyncClip clip, double frameRate)
        {
            string arguments = string.Format(CultureInfo.InvariantCulture,
                "-nostdin -v error -y -ss {0:R} -i \"{1}\" -t {2:R} -vn -ac 1 -ar {3} -c:a pcm_s16le \"{4}\"",
                clip.In / frameRate, clip.MediaPath, (clip.Out - clip.In) / frameRate, SYNC_AUDIO_RATE, clip.AudioPath);
            ProcessStartInfo info = new ProcessStartInfo("ffmpeg", arguments)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                CreateNoWindow = true,
            };
            using (Process process = Process.Start(info))
            {
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode == 0 && File.Exists(clip.AudioPath))
                    return null;
                File.Delete(clip.AudioPath);
                return errors.Trim();
            }
        }

        // The engine's input as PE3Hydra writes it: a header, then per clip its id, sync audio, media,
        // rate, in/out (of the extracted audio: it starts at the clip item's in), start/end, colour,
        // flags, bin, index in bin and no metadata.
        static string HydraInput(List<SyncClip> clips, string temp, bool ntsc, int timebase)
        {
            StringBuilder text = new StringBuilder();
            Action<object> line = v => text.Append(Convert.ToString(v, CultureInfo.InvariantCulture)).Append('\n');
            line("FCP_SEQUENCE");
            line("smel");
            line(temp);
            line(ntsc ? "TRUE" : "FALSE");
            line(timebase);
            foreach (SyncClip clip in clips)
            {
                line(clip.Id);
                line(clip.AudioPath);
                line(clip.MediaPath);
                line(ntsc ? "TRUE" : "FALSE");
                line(timebase);
                line(0);
                line(clip.Out - clip.In);
                line(clip.Start);
                line(clip.Start + clip.Out - clip.In);
                line(0);
                line(0);
                line(clip.Bin);
                line(clip.Index);
                line(0);
            }
            return text.ToString();
        }

        // The message goes as NUL-terminated UTF-8, valid during the call.
        static void Report(MGprogressCallback callback, float progress, int status, string message)
        {
            IntPtr text = IntPtr.Zero;
            try
            {
                if (message != null)
                {
                    byte[] bytes = Utf8(message);
                    text = Marshal.AllocHGlobal(bytes.Length);
                    Marshal.Copy(bytes, 0, text, bytes.Length);
                }
                callback(progress, status, text);
            }
            finally
            {
                if (text != IntPtr.Zero)
                    Marshal.FreeHGlobal(text);
            }
        }

        static byte[] Utf8(string s) { return Encoding.UTF8.GetBytes(s + "\0"); }

        static string Text(byte[] buffer)
        {
            int length = Array.IndexOf(buffer, (byte)0);
            return Encoding.UTF8.GetString(buffer, 0, length < 0 ? buffer.Length : length);
        }
    }
}
