using System;
using System.IO;

namespace PrileFen.DotNetWrappers
{
    public class MediaHelper
    {
        /// <remarks>
        /// This function does not return the true media length for video files. The true media length for video files
        /// are computed after QtaxWrapper.Qtax_Extraction.
        /// </remarks>
        static long GetMediaLengthHelper(string mediaFilePath)
        {
            LibSndFileWrapper.SF_INFO info = new LibSndFileWrapper.SF_INFO();

            // read only
            IntPtr soundHandle = LibSndFileWrapper.SFNativeMethods.wchar_open(
                mediaFilePath,
                LibSndFileWrapper.SFConstants.SFM_READ,
                ref info
                );

            try
            {
                // A non-positive frame count is passed straight back, and callers treat any length
                // of zero or less as unreadable.
                if (info.frames <= 0)
                {
                    return info.frames;
                }

                // for some reason it gets one more milisecond
                long lengthMiliseconds = (long)Math.Floor((double)info.frames / (info.samplerate / 1000.0));

                // Frames divided by samples per millisecond, rounded down: 441000 frames at 44100
                // Hz gives 10000 ms.
                return lengthMiliseconds;
            }
            finally
            {
                // Close errors are swallowed so they never replace the computed length.
                try
                {
                    LibSndFileWrapper.SFNativeMethods.close(soundHandle);
                }
                catch(Exception) { }
            }
        }

        /// <param name="newMediaFilePath">
        /// This new media file path is an optimized media file, required by PVideoSync.dll
        /// </param>
        public static long GetMediaLength(string mediaFilePath, out string newMediaFilePath, QtaxCallBack QtaxCallBack)
        {
            long length = GetMediaLengthHelper(mediaFilePath);

            // Stays the original path unless the extracted copy yields a positive length.
            newMediaFilePath = mediaFilePath;

            if (length <= 0)
            {
                string temp;

                if (Path.HasExtension(mediaFilePath))
                {
                    string ext = Path.GetExtension(mediaFilePath);
                    // The suffix goes before the extension, so clip.mov becomes clip_synctemp.mov.
                    temp = mediaFilePath.Substring(0, mediaFilePath.Length - ext.Length);
                    temp += "_synctemp"; // PVideoSync needs to rename the file back to the original name after the operation is finished
                    temp += ext;
                }
                else
                {
                    temp = mediaFilePath + "_synctemp";
                }

                // Success is judged by measuring the output file next, not by the returned code.
                QtaxWrapper.Qtax_Extraction(mediaFilePath, temp, QtaxCallBack);

                length = GetMediaLengthHelper(temp);

                if (length > 0)
                {
                    newMediaFilePath = temp;
                }
            }

            return length;
        }
    }
}
