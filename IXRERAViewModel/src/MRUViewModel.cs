/*
 * Builds a recent-files menu. MRUViewModel loads a limited list of paths from an MRUProvider and
 * drops paths whose files no longer exist. It then rebuilds Items as one entry per path, followed
 * by a separator when paths remain and a "Clear Menu" entry. Each MRUEntryItemModel keeps a
 * reference to its parent and a RelayCommand, which either clears the parent's list or sends a
 * FileOpenMessage through the default Messenger. AddPath and ClearItems change the path list, save
 * it through the provider, then rebuild Items, disposing old path entries but reusing the
 * separator and clear entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System.Windows.Threading;
using System.IO;
using PrileFen;

namespace IXRERAViewModel
{
    public class MRUEntryItemModel : ViewModelBase, IDisposable
    {
        public MRUEntryItemModel(MRUViewModel parent, string fullPath, bool isSeparator)
        {
            m_parent = parent;
            FullPath = fullPath;
            try
            {
                // If GetFileName throws ArgumentException, the catch below shows the whole path
                // unchanged as the display name.
                DisplayName = System.IO.Path.GetFileName(fullPath);
                // need replace case "_" to "__", to above "_" was replaced as shortcut char;
                DisplayName = DisplayName.Replace("_", "__");
            }
            catch (ArgumentException)
            {
                DisplayName = fullPath;
            }
            // The command parameter is the full path, so Execute and CanExecute decide by it: the
            // clear entry is built with ClearMenuDisplayName as its path, and the separator with
            // an empty one.
            ExecCommand = new GalaSoft.MvvmLight.Command.RelayCommand<string>(new Action<string>(Execute), new Func<string, bool>(CanExecute));
            ExecParameter = fullPath;
            IsSeparator = isSeparator;

        }
        #region operator
        private MRUViewModel m_parent;
        #endregion


        #region method
        private bool disposed = false;
        ~MRUEntryItemModel()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of
            // readability and maintainability.
            Dispose(false);
        }

        public void Dispose()
        {
            // Dispose of unmanaged resources.
            Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Only the parent reference is released; the finalizer path (disposing false) changes
        /// nothing but the flag.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    try
                    {//Dispose managed

                        m_parent = null;
                    }
                    catch (Exception ex)
                    {
                        PLogUtil.PDatedLog(ex.ToString());
                    }
                }
                // Indicate that the instance has been disposed.
                disposed = true;
            }
        }
        #endregion

        #region property
        public string FullPath { get; internal set; }
        public string DisplayName { get; internal set; }
        public GalaSoft.MvvmLight.Command.RelayCommand<string> ExecCommand { get; internal set; }
        public string ExecParameter { get; internal set; }
        public bool IsSeparator
        {
            get;
            internal set;
        }
        #endregion

        #region command method
        private void Execute(string parameter)
        {
            if (string.IsNullOrEmpty(parameter))
                return;

            // The clear entry is recognised only by its parameter equalling ClearMenuDisplayName,
            // not by a separate flag.
            if (parameter == MRUViewModel.ClearMenuDisplayName)
            {
                m_parent.ClearItems();
            }
            else
            {
                IXRERAViewModel.Messages.FileOpenMessage msg = new Messages.FileOpenMessage(parameter);
                GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(msg);
            }

        }
        /// <summary>
        /// Non-empty paths are always executable, the separator's empty path never is, and the
        /// clear entry is enabled only while the parent holds at least one path.
        /// </summary>
        private bool CanExecute(string parameter)
        {
            if (string.IsNullOrEmpty(parameter))
                return false;



            if (parameter != MRUViewModel.ClearMenuDisplayName)
                return true;


            // Reads the parent's internal path list directly, so this needs m_parent not yet
            // disposed.
            if (m_parent.m_filePaths.Count > 0)
                return true;
            else
                return false;
        }
        #endregion
    }

    public class MRUViewModel : ViewModelBase, IDisposable
    {

        public MRUViewModel(int max)
        {
            // The separator and clear entries are created once here and reused by every rebuild in
            // UpdateViewModel.
            m_mruSeparator = new MRUEntryItemModel(this, string.Empty, true);

            m_mruClearMenu = new MRUEntryItemModel(this, ClearMenuDisplayName, false);

            // m_provider is set by its field initializer, which runs before this constructor body,
            // so it can be used here.
            m_filePaths = m_provider.GetRecentFiles(max);
            bool hasFileOffline = false;
            // Enumerates a copy because removing from m_filePaths while iterating it would throw.
            List<String> objs = new List<string>(m_filePaths);
            foreach (string file in objs)
            {
                if (!File.Exists(file))
                {
                    m_filePaths.Remove(file);
                    hasFileOffline = true;
                }
            }

            // The saved list is rewritten only when at least one missing file was removed.
            if (hasFileOffline)
            {
                m_provider.UpdateRecentFiles(m_filePaths);
            }

            // Items must exist before UpdateViewModel, which begins by reading Items.ToList().
            Items = new ObservableCollection<MRUEntryItemModel>();
   

            UpdateViewModel();
        }
        #region operator
        private MRUEntryItemModel m_mruSeparator;
        private MRUEntryItemModel m_mruClearMenu;
        private MRUProvider m_provider = new MRUProvider();



        internal  LimitedList<string> m_filePaths;


        #endregion

        #region method
        public void AddPath(string filePath)
        {
            // Removes every existing copy of the path, so Push adds it to a list that holds no
            // other copy.
            while (m_filePaths.Contains(filePath))
                m_filePaths.Remove(filePath);

            m_filePaths.Push(filePath);

            // Saves the list before rebuilding, so the stored and shown lists match.
            m_provider.UpdateRecentFiles(m_filePaths);

            UpdateViewModel();
        }

        private void UpdateViewModel()
        {
            // Takes a snapshot, then disposes only per-path entries; the separator and clear
            // entries are kept because they are added again below.
            List<MRUEntryItemModel> objs = Items.ToList();
            foreach (MRUEntryItemModel m in objs)
            {
                if (m != m_mruClearMenu && m != m_mruSeparator)
                {
                    m.Dispose();
                }
            }

            Items.Clear();

            for (int i = 0; i < m_filePaths.Count; ++i)
            {
                string fileName = m_filePaths[i];
                MRUEntryItemModel itemViewModel = new MRUEntryItemModel(this, fileName, false);

                Items.Add(itemViewModel);
            }
            
            // For example, two paths give [path1, path2, separator, Clear Menu], while zero paths
            // give just [Clear Menu].
            if (m_filePaths.Count > 0)
            {
                Items.Add(m_mruSeparator);
            }
            Items.Add(m_mruClearMenu);
        }

        public void ClearItems()
        {
            // Clears and saves the empty list, after which CanExecute on the clear entry returns
            // false.
            m_filePaths.Clear();
            m_provider.UpdateRecentFiles(m_filePaths);

            UpdateViewModel();
        }

        #endregion

        #region property
        public ObservableCollection<MRUEntryItemModel> Items { get; internal set; }

        /// <summary>
        /// Shared by both classes to mark the clear entry; it is both its display text and its
        /// command parameter.
        /// </summary>
        internal static string ClearMenuDisplayName = "Clear Menu";
        
        #endregion

        #region dispose
        private bool disposed = false;
        ~MRUViewModel()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of
            // readability and maintainability.
            Dispose(false);
        }

        public void Dispose()
        {
            // Dispose of unmanaged resources.
            Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Unlike UpdateViewModel, this disposes every entry, including the shared separator and
        /// clear entries, then empties Items.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    try
                    {
                        List<MRUEntryItemModel> datas = Items.ToList();
                        foreach (MRUEntryItemModel m in datas)
                        {
                            m.Dispose();
                        }

                        Items.Clear();
                    }
                    catch (Exception ex)
                    {
                        // Exceptions during disposal are logged rather than rethrown, and disposed
                        // is still set afterwards.
                        PLogUtil.PDatedLog(ex.ToString());
                    }
                }
                // Indicate that the instance has been disposed.
                disposed = true;
            }
        }
        #endregion

    }
}
