/*
 * Converts timecode text into an absolute frame count at a given timebase, applying a drop-frame
 * correction only for NTSC at exactly 30.
 */
using System;

namespace PrileFen
{
    public class PTextToFramesTransformer
    {
        private double Timebase { get; set; }
        private bool IsNTSC { get; set; }

        public PTextToFramesTransformer(double timebase, bool ntsc)
        {
            Timebase = timebase;
            IsNTSC = ntsc;
        }

        public long ToFrameIndex(string text)
        {
            long position = -1;
            int frames = 0;
            int seconds = 0;
            var minutes = 0;
            var hours = 0;
            bool parsed;

            // Fields may be split by colon, semicolon or dot; reversing puts frames first, so
            // shorter texts fill from frames upward, as "5:10" giving 5 seconds and 10 frames.
            // More than four fields, or any field that fails to parse, including an empty one,
            // returns -1.
            var values = text.Split(':',';','.');
            if (values.Length > 4)
            {
                return position;
            }
            Array.Reverse(values);
            for (int loopIndex = 0; loopIndex < values.Length; loopIndex++)
            {
                if (loopIndex == 3)
                {
                    parsed = Int32.TryParse(values[loopIndex], out hours);
                    if (parsed == false)
                    {
                        return -1;
                    }
                }
                else if (loopIndex == 2)
                {
                    parsed = Int32.TryParse(values[loopIndex], out minutes);
                    if (parsed == false)
                    {
                        return -1;
                    }
                }
                else if (loopIndex == 1)
                {
                    parsed = Int32.TryParse(values[loopIndex], out seconds);
                    if (parsed == false)
                    {
                        return -1;
                    }
                }
                else if (loopIndex == 0)
                {
                    parsed = Int32.TryParse(values[loopIndex], out frames);
                    if (parsed == false)
                    {
                        return -1;
                    }
                }
            }
            ConvertPosition(hours, minutes, seconds, frames, ref position);
            return position;
        }

        private void ConvertPosition(int hours, int minutes, int seconds, int frames, ref long position)
        {
            // Each unit is multiplied as a double and truncated toward zero; for example, timebase
            // 25 and 00:00:02:03 gives 50 + 3 = 53.
            position = (long)(hours * (Timebase * 60.0 * 60.0));
            position += (long)(minutes * (Timebase * 60.0));
            position += (long)(seconds * Timebase);
            position += frames;

            // DF TC Has to adjust
            if (IsNTSC && 30.0 == Timebase)
            {
                // A timebase of 29.97 does not match 30.0, so it skips this path. Ten minutes hold
                // 18000 - 18 = 17982 frames here: 00:10:00;00 gives 18000, mult 1 and rem 18, so
                // 18 is subtracted for 17982, while 00:01:00;00 gives 1800 and rem 1800, so
                // remOffset is 1 and 2 is subtracted for 1798.
                int framesPer10Minutes = (int)((Timebase * 60 * 10) - 18);
                var mult = position / framesPer10Minutes;
                var rem = position % framesPer10Minutes;
                int remOffset = 0;
                if (rem >= (Timebase * 60))
                {
                    remOffset = (int)(1 + ((rem - (Timebase * 60)) / ((Timebase * 60) - 2)));
                }
                position -= (2 * remOffset) + (18 * mult);
            }
        }
    }
}
