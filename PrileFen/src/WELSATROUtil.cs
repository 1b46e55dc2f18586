using CMTimeManaged;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Text;

namespace PrileFen
{
	public static class SyncContextExtensions
	{
		public static void Post(this SynchronizationContext context, TimeSpan delay, Action action)
		{
			if (SynchronizationContext.Current != context)
			{
				context.Post(delegate(object ignore2) { action(); }, null);
				return;
			}
			Timer timer = null;
			timer = new Timer(
				delegate(object ignore)
				{
					context.Post(delegate(object ignore2) { action(); }, null);
					try
					{
						timer.Dispose();
					}
					catch (Exception)
					{
					}
				},
			   null,
			   delay,
			   TimeSpan.FromMilliseconds(-1));
		}
	}

	public class WELSATROUtil
	{
		public static void DelayExecution(TimeSpan delay, SendOrPostCallback action, object actionParam)
		{
			Timer timer = null;
			SynchronizationContext context = SynchronizationContext.Current;
			timer = new Timer(
				 delegate(object ignore)
				 {
					 if (timer != null)
						 timer.Dispose();
					 context.Post(action, actionParam);
				 },
				null,
				delay,
				TimeSpan.FromMilliseconds(-1));
		}

		public static byte[] UTF8BytesFromString(string text)
		{
			int textLength = System.Text.Encoding.UTF8.GetByteCount(text);
			byte[] utfBytes = new Byte[textLength + 1];
			System.Text.Encoding.UTF8.GetBytes(text, 0, text.Length, utfBytes, 0);
			return utfBytes;
		}

		//get rid of trailing zeros
		public static byte[] TrimByteArray(byte[] source)
		{
			int i = source.Length - 1;
			while (i > 0 && source[i] == 0)
				--i;
			byte[] trimmed = new byte[i + 1];
			Array.Copy(source, trimmed, i + 1);

			return trimmed;
		}

		public static bool isStandardFrameRate(double srcFrameRate)
		{
			double TOLERANCE_RATIO = 0.1;
			// calculate the threshold round UP: for 23.976, the threshold_up is 23.999, for 29.97, it is 30
			int roundedUpInt = Convert.ToInt32(Math.Ceiling(srcFrameRate));

			if ((double)roundedUpInt == srcFrameRate)
			{
				return true;
			}

			// allow a preset deviation from x * 1000 / 1001
			if (Math.Abs(roundedUpInt * ((double)(1000) / (double)(1001)) - srcFrameRate) <= TOLERANCE_RATIO)
			{
				return true;
			}

			// this is paired with Engine, which accepts; this is the rule that is most similar to mxfinfos
			// the rule is that if its close to an integer (separated by half a frame), we adjust it to be that integer
			if (Math.Abs(Math.Round(srcFrameRate) - srcFrameRate) < 0.0005)
			{
				return true;
			}

			return false;
		}

		public static bool isNTSC(double srcFrameRate, ref int pDstValue)
		{
			double TOLERANCE_RATIO = 0.1;
			// calculate the threshold round UP: for 23.976, the threshold_up is 23.999, for 29.97, it is 30
			pDstValue = Convert.ToInt32(Math.Ceiling(srcFrameRate));
			if ((double)pDstValue == srcFrameRate)
			{
				return false;
			}

			// allow a preset deviation from x * 1000 / 1001
			if (Math.Abs(pDstValue * ((double)(1000) / (double)(1001)) - srcFrameRate) <= TOLERANCE_RATIO)
			{
				return true;
			}

			// this is paired with Engine, which accepts; this is the rule that is most similar to mxfinfos
			// the rule is that if its close to an integer (separated by half a frame), we adjust it to be that integer
			if (Math.Abs(Math.Round(srcFrameRate) - srcFrameRate) < 0.0005)
			{
				pDstValue = (int)(Math.Round(srcFrameRate));
				return false;
			}

			return true;
		}

		public static bool isPeriodNTSC(CMTime srcFramePeriod, ref int pDstValue)
		{
			if (0 == (srcFramePeriod.timescale % srcFramePeriod.value))
			{
				pDstValue = (int)(srcFramePeriod.timescale / srcFramePeriod.value);
				return false;
			}
			double srcFrameRate = (double)srcFramePeriod.timescale / (double)srcFramePeriod.value;
			return isNTSC(srcFrameRate, ref pDstValue);
		}

		public static int scale(double srcValue, double srcScale, double dstScale)
		{
			return Convert.ToInt32(Math.Round((srcValue * dstScale) / srcScale));
		}

		//NOTE: this is slow and can take a couple of minutes on big files...down in the IO level?
		//		alternative is to only check isConnected, but that doesn't work for all lock types.
		//		I think it is a tradeoff between knowing early on that the file is locked, which might be rarely needed
		//		in the field, and causing a minutes-long delay in conform resource creation for everyone
		public static bool IsFileLocked(FileInfo file)
		{
			FileStream stream = null;
			try
			{
				stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
			}
			catch (IOException)
			{
				//the file is unavailable because it is:
				//still being written to
				//or being processed by another thread
				//or does not exist (has already been processed)
				return true;
			}
			finally
			{
				if (stream != null)
					stream.Close();
			}
			return false;
		}

		public static bool IsFolderWriteable(string folderPath)
		{
			try
			{
				// Creating and deleting a test file raises an exception if the folder is read only or not accessible.
				string filePath = folderPath + Path.DirectorySeparatorChar + "WriteTest.txt";
				FileStream file = File.Create(filePath);
				file.Close();
				File.Delete(filePath);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public static void ShowWebPage(string web_root, string page)
		{
			string pageUrl = web_root + "/" + page;

			try
			{
				Process.Start(pageUrl);
			}
			catch (Exception)
			{
				PLogUtil.PDatedLog("Unable to open: " + pageUrl);
			}
		}

		static public string AppendCSV(string current, string input)
		{
			if (string.IsNullOrEmpty(current))
				return input;
			return string.Format("{0},{1}", current, input);
		}

		static public bool HasFreeSpaceForPath(string path, long expectedFileSize)
		{
			try
			{
				string rootFolder = Path.GetPathRoot(path); //"C:\";

				ulong freeBytesForUser = 0;
				ulong totalBytes = 0;
				ulong freeBytesForSystem = 0;

				if (Kernel32.GetDiskFreeSpaceEx(rootFolder, out freeBytesForUser, out totalBytes, out freeBytesForSystem))
				{
					return expectedFileSize < (long)freeBytesForUser;
				}
				return true;
			}
			catch
			{
				return true;  //lets just assume there is enough free space if this doesn't succeed...
			}
		}

	}
}
