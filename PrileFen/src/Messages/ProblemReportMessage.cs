/*
 * Message types broadcast over MVVM Light's default messenger; ProblemReport wraps a text and
 * sends it to whatever recipients have registered for this type.
 */
using GalaSoft.MvvmLight.Messaging;
using System.Security.Permissions;

namespace PrileFen.Messages
{
    public class ProblemReportMessage : GenericMessage<string>
    {
        public ProblemReportMessage(string msg) : base(msg)
        {
            // Message repeats the text already stored in the base Content.
            this.Message = msg;
        }
        public string Message { get; set; }

        public static void ProblemReport(string sMsg)
        {
            Messenger.Default.Send(new ProblemReportMessage(sMsg));
        }
    }

    #region Message Types
    public class MediaPrepStartedMessage : GenericMessage<bool>
    {
        public bool PrepStarted;
        public MediaPrepStartedMessage(bool completionStatus)
            : base(completionStatus)
        {
            // PrepStarted mirrors the base Content value.
            PrepStarted = completionStatus;
        }
    }
    #endregion
}
