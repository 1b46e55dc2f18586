/*
 * Carries a problem report together with an action, Create or Send. It also holds a callback that
 * takes a report and an object, plus a context object. The report is stored both as base content
 * and in ProblemReport.
 */
using System;
using GalaSoft.MvvmLight.Messaging;
using PrileFen;

namespace IXRERAViewModel.Messages
{
    public class ProblemReportMessage : GenericMessage<ProblemReportItemModel>
    {
        public enum ReportActionType
        {
            /// <summary>
            /// Create is 0, making it the enum's default value; Send is 1.
            /// </summary>
            Create = 0,
            Send,
        }

        public ProblemReportMessage(ProblemReportItemModel problemReport, ReportActionType reportAction, Action<ProblemReportItemModel, object> callback, object context)
            : base(problemReport)
        {
            this.ProblemReport = problemReport;
            this.ReportAction = reportAction;
            this.Callback = callback;
            this.Context = context;
        }

        public ReportActionType ReportAction { get; set; }

        public ProblemReportItemModel ProblemReport { get; set; }

        public Action<ProblemReportItemModel, object> Callback { get; set; }
        public object Context { get; set; }
    }
}
