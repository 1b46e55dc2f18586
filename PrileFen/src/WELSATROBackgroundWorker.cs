/*
 * A BackgroundWorker that logs the error's message and stack trace through PLogUtil.PDatedLog when
 * work completes, plus those of one inner exception. Nothing is logged when work ends without an
 * error.
 */
using PrileFen;
using System.ComponentModel;

namespace PrileFen
{
	public class WELSATROBackgroundWorker : BackgroundWorker
	{
		public WELSATROBackgroundWorker( ) : base()
		{
			this.RunWorkerCompleted += new RunWorkerCompletedEventHandler(OnWorkerCompleted);
		}

		private void OnWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if (e.Error != null)
			{
				PLogUtil.PDatedLog("Thread ended with error: " + e.Error.Message);
				PLogUtil.PDatedLog(e.Error.StackTrace);
				if (e.Error.InnerException != null)
				{
					PLogUtil.PDatedLog("Thread's inner exception message: " + e.Error.InnerException.Message);
					PLogUtil.PDatedLog(e.Error.InnerException.StackTrace);
				}
			}
		}

		protected override void Dispose(bool disposing)
		{
			// Removing with a fresh delegate works because delegates with the same target and
			// method compare equal.
			this.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(OnWorkerCompleted);
			base.Dispose(disposing);
		}

	}
}
