/*
 * Wraps native audio and video helpers behind one shared instance. It routes the qtax library's
 * log output into PLog, and it slices an audio file, optionally muxing the result into a video.
 * ReplaceAudioParams bundles the file paths, time range and flag bits that ReplaceAudio reads.
 * InitQtaxLogging installs the logging and CloseQtaxLogging removes it.
 */
using System;
using System.IO;
using PrileFen;
using PrileFen.DotNetWrappers;


namespace PE3Export
{
    public class ReplaceAudioParams
    {
        public string InputVideoFile { get; set; }
        public string InputAudioFile { get; set; }
        public string OutputFile { get; set; }
        public string OutputAudioFile { get; set; }

        public double Start { get; set; }
        public double End { get; set; }
        public double Total { get; set; }
        public double Padding { get; set; }

        public int Flags { get; set; }

        public ReplaceAudioParams(){}
    }

    public class DualEyesInterface
    {
        private static DualEyesInterface instance = new DualEyesInterface();

        private bool qtaxLogSetup = false;

        /// <summary>
        /// Held in a field so the delegate handed to native code stays referenced for as long as it
        /// is installed.
        /// </summary>
        private QtaxLogFunc LogQtax = new QtaxLogFunc((msg) => { PLogUtil.PLog(msg); });
        private static QtaxLogFunc d;

        // Singleton
        private DualEyesInterface()
        { }

        public static DualEyesInterface GetInstance()
        {
            return instance;
        }

        public void InitQtaxLogging()
        {
            // Guards against installing the log hook twice; CloseQtaxLogging resets this flag, so
            // logging can be set up again afterwards.
            if (!qtaxLogSetup)
            {
                QtaxWrapper.qtSetLogFunction(LogQtax);
                qtaxLogSetup = true;
            }
        }

        public void CloseQtaxLogging()
        {
            QtaxWrapper.qtSetLogFunction(null);
            qtaxLogSetup = false;
        }

            public int ReplaceAudio(
            ReplaceAudioParams replaceAudioParams
            )
        {
            int lResult = -1;
            string InputAudio = replaceAudioParams.InputAudioFile;
            string OutputAudio = replaceAudioParams.OutputAudioFile;
            string InputVideo = replaceAudioParams.InputVideoFile;
            string OutputFile = replaceAudioParams.OutputFile;
            int Flags = replaceAudioParams.Flags;
            double Start = replaceAudioParams.Start;
            double End = replaceAudioParams.End;
            double Total = replaceAudioParams.Total;
            double Padding = replaceAudioParams.Padding;
            int Stream = 1;

            // Bit 0x4 decides whether ReplaceAudioMov runs after slicing, and bit 0x2 keeps the
            // sliced audio file. For example, Flags 6 does both, while Flags 0 only slices and
            // then deletes the output audio.
            bool extractOnly = (0 != (Flags & 0x4));
            bool preserveAudioFile = (0 != (Flags & 0x2));

            PLogUtil.PLog("Call sliceAudio( {0}, {1}, {2}, {3}, {4}, {5} )",
                        InputAudio, Padding, OutputAudio, Start, End, Total);

            // Only a zero result lets the later steps run; any other value is returned unchanged.
            lResult = AudioExtractWrapper.sliceAudioWithPadding(InputAudio, Padding, OutputAudio, Start, End, Total, Stream);

            PLogUtil.PLog("{0} = sliceAudio", lResult);

            if (lResult == 0)
            {
                if (extractOnly)
                {
                    PLogUtil.PLog("Call ReplaceAudioMov( {0}, {1}, {2} )",
                                InputVideo, OutputAudio, OutputFile);

                    lResult = QtaxWrapper.ReplaceAudioMov(InputVideo, OutputAudio, OutputFile);

                    PLogUtil.PLog("{0} = ReplaceAudioMov", lResult);
                }

                // Unless bit 0x2 is set, the sliced audio is deleted even when ReplaceAudioMov
                // failed, and the mux result is still returned.
                if (!preserveAudioFile)
                {
                    File.Delete(OutputAudio);
                }
            }


            return lResult;
        }

    }
}
