using System.Linq;
using System.Globalization;
using System.IO;

using CMTimeManaged;

using WELSATROModel.Interfaces;

namespace PE3Export
{
    /// <summary>
    /// Creates a file containing a muxing with the unmodified video elementary stream of <see cref="m_videoSrcPath"/>
    /// with the audio elementary stream of <see cref="AudioExport"/>, using an external process (ffmpeg) to write
    /// the output in specified <see cref="DstFilename"/> in <see cref="MediaExport.DstPath"/>.
    /// 
    /// NOTE: On Windows MediaPlayer, WMV to M2TS muxing was not defined: M2TS was not muxable-to.  It may be promising to
    /// use this class to wrap an elementary video source parsed from WELSATROMedia to a M2TS container.
    /// 
    /// NOTE: On Mac QTPlayer, M2TS containers are filtered if they contain WMA or unsupported video stream types.
    /// </summary>
    public class VideoExport : MediaExport
    {
        private string m_videoSrcPath;
        private AudioExport m_audioExport;
        private string m_audioCodec;
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="videoSrcPath">a source file with video stream of type corresponding to <see cref="DstFilename"/></param>
        /// <param name="audioExport">an <see cref="AudioExport"/> instance to mux with <see cref="m_videoSrcPath"/></param>
        /// <param name="dstFilename">destination filename with file extension that determines output container type</param>
        /// <param name="duration">clip group duration</param>
        /// <param name="audioCodec">ffmpeg codec designation for the audio together with the extension and the video codec constrains these values...</param>
        /// <param name="exporter">An object of type MediaExporter for referecing project object.</param>
        public VideoExport(string videoSrcPath, AudioExport audioExport, string dstFilename, CMTime duration, string audioCodec, MediaExporter exporter)
            : base(dstFilename, duration, exporter)
        {
            this.m_videoSrcPath = videoSrcPath;
            this.m_audioExport = audioExport;
            this.m_audioCodec = audioCodec;
        }
        /// <summary>
        /// This implementation requires outputTempPath to have been created to a physical file, corresponding to
        /// a file extension that specifies the wrapper type.
        /// </summary>
        /// <param name="outputTempPath"></param>
        /// <param name="estimatedOutputSize"></param>
        /// <returns></returns>
        protected override string PrepareForExport(string outputTempPath, ref long estimatedOutputSize)
        {
            // NOTE: caller will null this out for clean failure
            if (outputTempPath == null)
            {
                return null;
            }

            string extraOptions = "";
            if (m_audioCodec == "aac")
            {
                extraOptions = "-strict -2 ";
            }

            // F6 format numbers are necessary for precision and consistency with any invariant culture's decimal separator
            // notably, the comma '`,' is the native decimal separator for du, aka Germany
            string ffmpegCommandLine = "-y -loglevel error -i \"" + m_videoSrcPath + "\" " +
                "-i \"" + m_audioExport.DstPath + "\" " +
                // We fool ffmpeg into clipping the output to the clipgroup duration by crunching it down to 1 PTS accurancy.
                // Ultimately we could clip output at muxing time by supplying an exclusion list for audio coded frames falling
                // outside the clipgroup time range.  Do this by exporting a video elementary stream with no audio, and then
                // muxing in the audio elementary stream (no duration corruption possible in this case).
                string.Format(CultureInfo.InvariantCulture, "-t {0:F6} ", CMTime.CMTimeGetSeconds(this.Duration)) +
                "-map 0:v -map 1:a -c:v copy -c:a " + m_audioCodec + " " + extraOptions +
                "\"" + outputTempPath + "\"";

            FileInfo finfo = new FileInfo(m_videoSrcPath);
            estimatedOutputSize = finfo.Length;

            return ffmpegCommandLine;
        }
    }
}
