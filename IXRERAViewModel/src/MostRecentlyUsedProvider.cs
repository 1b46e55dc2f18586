using System;
using System.Collections.ObjectModel;
using System.Linq;
using PrileFen;

namespace IXRERAViewModel
{
    [Serializable]
    public class LimitedList<T> : ObservableCollection<T>
    {
        private int limit = -1;
        public int Limit
        {
            get
            {
                return this.limit;
            }
            set
            {
                this.limit = value;
            }
        }

        public LimitedList(int limit) 
        {
            Limit = limit;
        }

        public void Push(T item)
        {
            while (this.Count >= Limit)
            {
                RemoveAt(this.Count - 1);
            }
            this.Insert(0, item);
        }
    }

    public class MRUProvider
    {
        public static string MRUSectionName { get { return "MRUSettings"; } }
        public static string MRUElemNameList { get { return "MRUList"; } }
        public static string MRUElemNameListSize { get { return "MRUListSize"; } }

        #region Properties and methods for recent projects list

        /// <summary>
        /// LimitedList
        /// </summary>
        LimitedList<string> RecentFileList
        {
            get
            {
                LimitedList<string> _mostRecentUsedList = null;

                try
                {
                    string strMru = UserSettingsUtil.GetUserSetting(MRUProvider.MRUSectionName, MRUProvider.MRUElemNameList);
                    string strCount = UserSettingsUtil.GetUserSetting(MRUProvider.MRUSectionName, MRUProvider.MRUElemNameListSize);

                    int valCount = -1;

                    if (!string.IsNullOrEmpty(strMru) && !string.IsNullOrEmpty(strCount) && Int32.TryParse(strCount, out valCount))
                    {
                        string[] strProjectArray = UserSettingsUtil.DeserializeFromXmlString<string[]>(strMru);
                        _mostRecentUsedList = new LimitedList<string>(valCount);
                        foreach (string strProject in strProjectArray)
                        {
                            _mostRecentUsedList.Add(strProject);
                        }
                    }
                }
                catch (Exception)
                {
                }

                return _mostRecentUsedList;
            }
            set
            {
                try
                {
                    string strMru = UserSettingsUtil.SerializeToXmlString(value.ToArray());
                    UserSettingsUtil.SetUserSetting(MRUProvider.MRUSectionName, MRUProvider.MRUElemNameList, strMru);
                    UserSettingsUtil.SetUserSetting(MRUProvider.MRUSectionName, MRUProvider.MRUElemNameListSize, value.Limit);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Get a collection of the most recently used projects.
        /// 
        /// When max is not null, the MRU list pruned so that the total number of entries does not exceed max.
        /// MRUElemNameListSize is updated to reflect this value.
        /// </summary>
        /// <param name="max">maximum number of entries in the MRU list</param>
        public LimitedList<string> GetRecentFiles(int max)
        {
            LimitedList<string> mru = RecentFileList;
            if (mru == null)
            {
                RecentFileList = new LimitedList<String>(max);
                mru = RecentFileList;
            }
            if (mru.Limit != max)
            {
                // If the cached MRU list needs to be pruned, simply remove the extra items from the end of the finite list.
                while (mru.Count > max)
                {
                    mru.RemoveAt(mru.Count - 1);
                }
                mru.Limit = max;
                // Update the MRU list with the pruned data.
                RecentFileList = mru;
            }
            return mru;
        }

        /// <summary>
        /// Updates the list of recently used projects
        /// </summary>
        /// <param name="mru">collection of recently used projects</param>
        public void UpdateRecentFiles(LimitedList<string> mru)
        {
            RecentFileList = mru;
        }
        #endregion
    }
}
