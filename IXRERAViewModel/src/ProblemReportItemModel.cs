using GalaSoft.MvvmLight;
using System.Collections.ObjectModel;

namespace IXRERAViewModel
{
    /// <summary>
    /// This class encapsulates all the information supplied
    /// for a problem report.
    /// </summary>
    public class ProblemReportItemModel : ViewModelBase
    {
        private string m_Description;
        /// <summary>
        /// Description of the problem being reported.
        /// </summary>
        public string Description
        {
            get
            {
                return m_Description;
            }
            set
            {
                m_Description = value;
                base.RaisePropertyChanged("Description");
            }
        }
        /// <summary>
        /// The list of files to be included in the problem report.
        /// </summary>
        public ObservableCollection<string> FilesIncluded { get; set; }

        /// <summary>
        /// The path of the zip file created to contain all files
        /// in the problem report, including the description.
        /// </summary>
        public string FilesIncludedZipFilePath { get; set; }
        /// <summary>
        /// True if the user wants to proceed with creating the
        /// problem report.
        /// </summary>
        public bool ProceedToCreateReport { get; set; }
        /// <summary>
        /// True if the user wants to proceed with sending the
        /// created report.
        /// </summary>
        public bool ProceedToSendReport { get; set; }
    }
}
