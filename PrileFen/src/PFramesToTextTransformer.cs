/*
 * Turns a frame index into timecode text or plain frame-number text. The constructors set the
 * frames-per-second Timebase and the display mode. ToString calls ConvertFrame to split the index
 * into hour, minute, second and frame, then formats them with the mode's separator: ';' for drop
 * frame, ':' for non-drop, and '.' with three digits for decimal.
 */
using System;

namespace PrileFen
{
	public class PFramesToTextTransformer
	{
		public enum TFrameType
		{
			DropFrame = 0,
			NonDropFrame,
			DecimalFrame,
			FrameNumber,
		}

		public double Timebase;
		public TFrameType FrameType;

		public PFramesToTextTransformer(double timebase, bool ntsc, bool displayFrameNumber)
		{
			if (displayFrameNumber)
				FrameType = TFrameType.FrameNumber;
			else
				FrameType = ntsc ? TFrameType.DropFrame : TFrameType.NonDropFrame;

			Timebase = timebase;
		}

		/// <summary>
		/// Decimal mode with Timebase 1000 treats the index as milliseconds, so 3723004 formats as
		/// 1:02:03.004.
		/// </summary>
		public PFramesToTextTransformer()
		{
			Timebase = 1000;
			FrameType = TFrameType.DecimalFrame;
		}

		public string ToString(long frameIndex)
		{
			int frame, sec, min, hour;

			frame = sec = min = hour = 0;

			if (FrameType != TFrameType.FrameNumber)
				ConvertFrame(frameIndex, out hour, out min, out sec, out frame);

			String szResult = null;

			switch (FrameType)
			{
				case TFrameType.DropFrame:
					szResult = String.Format("{0}:{1:00}:{2:00};{3:00}", hour, min, sec, frame);
					break;
				case TFrameType.NonDropFrame:
					szResult = String.Format("{0}:{1:00}:{2:00}:{3:00}", hour, min, sec, frame);
					break;
				case TFrameType.DecimalFrame:
					szResult = String.Format("{0}:{1:00}:{2:00}.{3:000}", hour, min, sec, frame);
					break;
				case TFrameType.FrameNumber:
				default:
					szResult = frameIndex.ToString();
					break;
			}

			return szResult;
		}

		/// <summary>
		/// Drop-frame correction runs only when Timebase is exactly 30.0. Each full block of 17982
		/// frames adds 18 skipped numbers, and within a block each minute past the first adds 2.
		/// For index 1800, one minute is skipped, so the index becomes 1802 and reads 0:01:00;02.
		/// Other timebases are split as non-drop.
		/// </summary>
		private void ConvertFrame(long position, out int hours, out int minutes, out int seconds, out int frames)
		{
			// Frame conversion settings
			if (FrameType == TFrameType.DropFrame && 30.0 == Timebase)
			{
				// Get 10 mins count
				int nFramesPerTenMins = (int)(((Timebase * 60) * 10) - 18);
				long nD = position / nFramesPerTenMins;
				long nM = position % nFramesPerTenMins;
				int nDropFrames = (int)(18 * nD);

				int minutesSkippedThisPeriod = 0;
				if (nM >= (Timebase * 60))
				{
					// If within a dropframe minute - assumes no more than 1 drop minute per block.
					minutesSkippedThisPeriod = (int)(1 + (((nM + (-Timebase * 60)) / (((Timebase * 60) - 2))))); // Number of minutes skipped this period
				}

				int framesSkippedThisPeriod = minutesSkippedThisPeriod * 2;

				position = position + framesSkippedThisPeriod + nDropFrames;
			}

			// Calculate the total frames
			frames = (int)(position % Timebase);
			// Each unit is peeled off in turn. At Timebase 25, index 90061 gives frame 11, second
			// 2, minute 0 and hour 1.
			seconds = (int)(((position - frames) / Timebase) % 60);
			minutes = (int)(((position - frames - (seconds * Timebase)) / (Timebase * 60)) % 60);
			hours = (int)(((position - frames - (seconds * Timebase) - (minutes * (Timebase * 60))) / (Timebase * 60 * 60)));
		}

	}
}
