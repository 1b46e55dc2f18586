/*
 * Defines the option data for where sync temp folders go and the message that carries it, with a
 * callback taking that same data type. UseSelectedPath and UseMediaFolders share one stored flag,
 * so they are always opposites. SyncTempFolderPath notifies on every set; AllowUseMediaFolders and
 * UseForNewProjects are plain properties with no notifications.
 */
using System;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;

namespace IXRERAViewModel.Messages
{
    /// <summary>
    /// Properties and methods that provide the sync folder options data
    /// </summary>
    public class SyncTempFolderSelectionData : ViewModelBase
    {
        private bool m_UseSelectedPath;
        private string m_SyncTempFolderPath;

        public bool AllowUseMediaFolders {get; set;}

        public bool UseSelectedPath
        {
            get
            {
                return m_UseSelectedPath;
            }
            set
            {
                // Both names are raised because UseMediaFolders is derived from this same field,
                // so views bound to either need refreshing.
                if (UseSelectedPath != value)
                {
                    m_UseSelectedPath = value;
                    RaisePropertyChanged("UseSelectedPath");
                    RaisePropertyChanged("UseMediaFolders");
                }
            }
        }

        public bool UseMediaFolders
        {
            get
            {
                return !m_UseSelectedPath;
            }
            set
            {
                if(UseMediaFolders != value)
                {
                    // Routing through UseSelectedPath stores the negated flag and raises both
                    // notifications. For example, setting UseMediaFolders to true clears
                    // m_UseSelectedPath.
                    UseSelectedPath = !value;
                    RaisePropertyChanged("UseMediaFolders");
                }
            }
        }

        public string SyncTempFolderPath
        {
            get
            {
                return m_SyncTempFolderPath;
            }
            // Notifies on every assignment, even when the value is unchanged.
            set
            {
                m_SyncTempFolderPath = value;
                RaisePropertyChanged("SyncTempFolderPath");
            }
        }

        public bool UseForNewProjects { get; set; }
   }
  
    /// <summary>
    /// The ChooseSyncTempFolderMessage is used to display dialog used to 
    /// select where sync temp folders should be set. 
    /// </summary>
    public class ChooseSyncTempFolderMessage : GenericMessage<SyncTempFolderSelectionData>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ChooseSyncTempFolderMessage(SyncTempFolderSelectionData selectionData, Action<SyncTempFolderSelectionData> callback)
            : base(selectionData)
        {
            // The setter is internal, so after construction only code in this assembly can replace
            // the callback.
            Callback = callback;
        }

        /// <summary>
        /// Callback
        /// </summary>
        public Action<SyncTempFolderSelectionData> Callback { get; internal set; }
    }
}
