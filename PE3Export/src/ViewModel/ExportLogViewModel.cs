/*
 * Backs the export log view, listing the log's records newest first and letting the user open,
 * copy, remove or report them through relay commands. Init must run before the remove commands,
 * because they change the ExportLog's own record collection, save it, and then mirror the change
 * in the bound ExportRecords collection. Dialogs are not shown here; they are requested through
 * the MVVM Light messenger with a token the view listens for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using System.Collections.ObjectModel;
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Windows.Forms;

namespace PE3Export.ViewModel
{
    public class ExportLogViewModel : ViewModelBase
    {
        private ExportLog exportLog;
        public ExportLogViewModel()
        {
            ShowInWindowExplorerCommand = new RelayCommand(ShowInWindowExplorer);
            CopyAsPathCommand = new RelayCommand(CopyAsPath);
            RemoveFromListCommand = new RelayCommand(RemoveFromList);
            RemoveAllCommand = new RelayCommand(RemoveAll);
            ProblemReportCommand = new RelayCommand(ProblemReport);
        }

        public void Init(ExportLog exportLog)
        {
            ExportRecords = new ObservableCollection<ExportRecord>();
            ExportLog = exportLog;
            List<ExportRecord> exportRecordList = exportLog.exportRecords.ToList<ExportRecord>();
            // Sorts descending by date: when x is later than y the comparer returns -1, so the
            // newest record comes first.
            exportRecordList.Sort((x, y) => x.date > y.date ? -1 : x.date < y.date ? 1 : 0);
            foreach (ExportRecord item in exportRecordList)
            {
                ExportRecords.Add(item);
            }
        }

        public RelayCommand ShowInWindowExplorerCommand { get; internal set; }
        public RelayCommand CopyAsPathCommand { get; internal set; }
        public RelayCommand ProblemReportCommand { get; internal set; }
        public RelayCommand RemoveFromListCommand { get; internal set; }
        public RelayCommand RemoveAllCommand { get; internal set; }

        /// <summary>
        /// Sent with the mbInfo token; the view registered for that token shows the dialog.
        /// </summary>
        void InfoNoExportFilePath(string caption)
        {
            Messenger.Default.Send<DialogMessage>(
                new DialogMessage("Export file path does not exist.", null)
                {
                    Caption = caption
                }, "mbInfo");
        }

        public void ShowInWindowExplorer()
        {
            if (CurrentExportRecord == null)
            {
                return;
            }
            ExportRecord record = CurrentExportRecord;
            string path = record.path;
            // A record may point at a file or a folder, so either one existing is enough.
            if (!File.Exists(path) && !Directory.Exists(path))
            {
                InfoNoExportFilePath("Show in Window Explorer");
                return;
            }
            string param;
            if (File.Exists(path))
            {
                // For a file, /Select opens its folder with the file highlighted; a folder is
                // opened directly.
                param = String.Format("/Select, \"{0}\"", path);
            }
            else
            {
                param = String.Format("\"{0}\"", path);
            }
            ProcessStartInfo psInfo = new ProcessStartInfo("Explorer.exe", param);
            Process.Start(psInfo);
        }

        public void CopyAsPath()
        {
            if (CurrentExportRecord == null)
            {
                return;
            }
            ExportRecord record = CurrentExportRecord;
            string path = record.path;
            if (!File.Exists(path) && !Directory.Exists(path))
            {
                InfoNoExportFilePath("Copy as Path");
                return;
            }

            try
            {
                // Passing true keeps the text on the clipboard after the program exits; the call
                // retries up to 15 times, 100 ms apart, while the clipboard is busy, and a final
                // failure is only logged.
                System.Windows.Forms.Clipboard.SetDataObject(path, true, 15, 100);
            }
            catch (Exception exception)
            {
                PrileFen.PLogUtil.PLog(exception.Message);
            }
        }

        public void RemoveFromList()
        {
            if (CurrentExportRecord == null)
            {
                return;
            }
            ExportRecord record = CurrentExportRecord;
            // The selection is cleared even if the record turns out not to be in the log.
            CurrentExportRecord = null;
            // The log is saved and the bound list updated only when the record was actually in the
            // log's collection.
            if (exportLog.exportRecords.Remove(record) == true)
            {
                exportLog.Save();
                ExportRecords.Remove(record);
            }
        }

        public void ProblemReport()
        {
            PrileFen.Messages.ProblemReportMessage.ProblemReport("Export error");
        }

        public void RemoveAll()
        {
            // Nothing to do when Init has not run or the list is already empty.
            if (ExportRecords == null ||
                ExportRecords.Count <= 0)
            {
                return;
            }
            // Asks for confirmation through the mbConfirmRemoveAll token; nothing is cleared
            // unless the callback receives Yes.
            Messenger.Default.Send<DialogMessage>(
                new DialogMessage("",
                    res =>
                    {
                        if (res == MessageBoxResult.Yes)
                        {
                            exportLog.exportRecords.Clear();
                            exportLog.Save();
                            ExportRecords.Clear();
                        }
                    }), "mbConfirmRemoveAll");
        }

        public ExportLog ExportLog
        {
            get { return exportLog; }
            set
            {
                exportLog = value;
                RaisePropertyChanged("ExportLog");
            }
        }

        ExportRecord currentExportRecord;
        public ObservableCollection<ExportRecord> ExportRecords { get; set; }
        /// <summary>
        /// Raises change notification so the view's selection binding updates, e.g. after
        /// RemoveFromList sets it to null.
        /// </summary>
        public ExportRecord CurrentExportRecord
        {
            get
            {
                return currentExportRecord;
            }
            set
            {
                currentExportRecord = value;
                RaisePropertyChanged("CurrentExportRecord");
            }
        }
    }
}
