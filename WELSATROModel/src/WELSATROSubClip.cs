/*
 * Represents one media file inside a subtrack and prepares it for sync. It validates the file,
 * reads its metadata through MediaProperties, decides whether a WAV proxy must be extracted,
 * transcodes and drift-corrects when needed, and exposes timing derived from the parent subtrack
 * and media. PrepareSubClipStart must run first; it moves NextPrepAction to GetMediaProperties,
 * and PrepareSubClipInBackground then steps that state machine until Completed, or until the Error
 * setter switches Status to Error. Most setters lock on the shared project object reached through
 * SubTrack.Media.MediaBin.Project, which also holds the sync temp folder caches that all subclips
 * use. Static semaphores let only one transcode and one drift correction run at a time across all
 * instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;
using DorteNia;
using System.Threading;
using System.IO;
using System.ComponentModel;
using System.Windows;

using CMTimeManaged;
using PrileFen;
using WELSATROModel.Interfaces;
using PrileFen.DotNetWrappers;

namespace WELSATROModel
{
    /// <summary>
    /// Of the instance fields declared here, only m_Path, m_Duration, m_UseMediaFolderForTempFiles,
    /// m_SubTrack and disposed lack [NonSerialized]. Serialization therefore keeps the file
    /// identity and the parent link, while preparation state, codec IDs, caches and progress come
    /// back at their defaults on deserialization.
    /// </summary>
    [Serializable]
    public class WELSATROSubClip : WELSATROObservableObject, IDeserializationCallback, WELSATROModel.Interfaces.IPDNSubClip, IDisposable
    {
        /// <summary>
        /// Full path of the original media file, set through Path, which refuses null or empty.
        /// Filename, the proxy names and the extension checks are all derived from it.
        /// </summary>
        protected string m_Path;
        /// <summary>
        /// Starts as 1/1 in the constructor, a value that GetRateAndConformDuration treats as
        /// meaning no real duration has been read yet.
        /// </summary>
        protected CMTime m_Duration;

        /// <summary>
        /// Assigning an unchanged value does nothing, and no PropertyChanged is raised even when
        /// the value changes. The setter needs SubTrack to be set already, because it locks on
        /// SubTrack.Media.MediaBin.Project.
        /// </summary>
        public string Path
        {
            get
            {
                return m_Path;
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    throw new Exception("Subclip error: attempt to set a null or empty subclip path");
                }

                lock (SubTrack.Media.MediaBin.Project)
                {
                    if (m_Path != value)
                    {
                        m_Path = value;
                    }
                }
            }
        }

        /// <summary>
        /// Values are checked by WELSATROMedia.ValidateTime. A negative value is flagged as
        /// ClipDurationInvalid instead of throwing, and an accepted change invalidates the cached
        /// SubClipIn and clip-group range.
        /// </summary>
        public CMTime Duration
        {
            get
            {
                return m_Duration;
            }
            internal set
            {
                WELSATROMedia.ValidateTime(value, Filename + " Duration");
                // A negative value leaves m_Duration untouched. The Error setter also switches
                // Status to Error, which stops PrepareSubClipInBackground.
                if (value.value < 0)
                {
                    PLogUtil.PDatedLog("Subclip error for {0}: attempt to set negative duration {1}/{2}", Filename, value.value, value.timescale);
                    Error = SubClipPreparationError.ClipDurationInvalid;
                    return;
                }

                bool hasChanged = false;
                lock (SubTrack.Media.MediaBin.Project)
                {
                    // Clearing both caches makes the next SubClipIn read rerun RefreshCachedTimes
                    // with the new length. A value equal under CompareTo changes nothing and
                    // raises nothing.
                    if (m_Duration == null || m_Duration.CompareTo(value) != 0)
                    {
                        m_Duration = value;
                        hasChanged = true;
                        m_TimeRangeUsingClipGroup = null;
                        m_SubClipIn = null;
                    }
                }
                // The notification is raised after this setter releases its lock, and only when
                // the stored value actually changed.
                if (hasChanged)
                {
                    RaisePropertyChanged("Duration");
                }
            }
        }

        /// <summary>
        /// Offset into this file at which the media's In point falls; it is zero unless the In
        /// point lies inside this subclip. RefreshCachedTimes computes it lazily, and it stays
        /// until a Duration change clears it.
        /// </summary>
        public CMTime SubClipIn
        {
            get
            {
                if (m_SubClipIn == null)
                {
                    RefreshCachedTimes();
                }
                return m_SubClipIn;
            }
        }

        /// <summary>
        /// Filled from Properties.AudioCodecID in CheckProperties and written under the project
        /// lock, like the other preparation fields.
        /// </summary>
        public int AudioCodecID
        {
            get
            {
                return m_AudioCodecID;
            }
            set
            {
                lock (SubTrack.Media.MediaBin.Project)
                {
                    m_AudioCodecID = value;
                }
            }
        }

        public int VideoCodecID
        {
            get
            {
                return m_VideoCodecID;
            }
            set
            {
                lock (SubTrack.Media.MediaBin.Project)
                {
                    m_VideoCodecID = value;
                }
            }
        }

        #region File Paths Support

        /// <summary>
        /// Folder name used beside the media, and also the prefix of dated folders under the
        /// project's sync temp root.
        /// </summary>
        private const string kSyncTempFolderName = "pluraleyes_synctemp";

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public string SyncTempFolder()
        {
            // Resolves, creates and caches the folder that holds this subclip's extracted audio.
            // It tries, in order: this instance's cached result; the project's entry for the media
            // folder in SyncTempFolderDictionary; a kSyncTempFolderName subfolder beside the
            // media, when allowed and no root is set; and finally a dated folder under
            // SyncTempRootFolder. It asks for a root through RequestSyncTempRootFolder when none
            // exists or the chosen one is not writable. Returns null when all of these fail, and
            // PrepareSubClipStart turns that into UnableToCreateSyncTempFolder.
            if (m_SyncTempFolder != null)
            {
                return m_SyncTempFolder;
            }

            IPDNProject project = SubTrack.Media.MediaBin.Project;

            // Path is the media file path, so importRootFolder is its directory; that directory is
            // the key into the project's folder dictionary.
            string importRoot = Path;
            string importRootFolder = System.IO.Path.GetDirectoryName(importRoot);
            // A bare file name or a root path gives an empty or null directory, which is treated
            // as an internal error.
            if (string.IsNullOrEmpty(importRootFolder))
            {
                Error = SubClipPreparationError.InternalError;
                PLogUtil.PDatedLog("Subclip error for {0}: no folder name in path {1}", Filename, importRoot);
                return null;
            }

            // create empty dictionaries as required
            lock (project)
            {
                // Both dictionaries live on the project and are created lazily here.
                // IsSyncTempFolderCreatedAndWriteable and RequestSyncTempRootFolder use them
                // without null checks, so this initialisation must come before those calls.
                if (project.SyncTempFolderDictionary == null)
                {
                    project.SyncTempFolderDictionary = new Dictionary<string, string>();
                }
                if (project.IsFolderWriteable == null)
                {
                    project.IsFolderWriteable = new Dictionary<string, bool>();
                }
            }

            // do we have a cached sync temp folder for this media folder?

            string folderName = null;
            lock (project)
            {
                if (project.SyncTempFolderDictionary != null)
                {
                    project.SyncTempFolderDictionary.TryGetValue(importRootFolder, out folderName);
                    // A cached folder that has since been deleted is dropped. When there was no
                    // entry, folderName stays null, Directory.Exists(null) is false, and removing
                    // an absent key does nothing.
                    if (!Directory.Exists(folderName))
                    {
                        folderName = null;
                        project.SyncTempFolderDictionary.Remove(importRootFolder);
                    }
                }
            }

            // is media folder suitable for a sync temp folder?

            if (folderName == null && UseMediaFolderForTempFiles && (project.SyncTempRootFolder == null))
            {
                // Media in folder F gives F, a separator, then kSyncTempFolderName. On success
                // only the instance cache is set, not the project dictionary.
                folderName = importRootFolder + System.IO.Path.DirectorySeparatorChar + kSyncTempFolderName;
                if (IsSyncTempFolderCreatedAndWriteable(folderName))
                {
                    m_SyncTempFolder = folderName;
                    return m_SyncTempFolder;
                }

                // failure - media folder not writable, presumably
                folderName = null;
            }

            // do we have a sync temp root folder?

            if ((project.SyncTempRootFolder == null))
            {
                if (project.SyncTempFolderSelectionRequested)
                {
                    // worker threads run while main thread is waiting for user to select root folder
                    return null;
                }
                // Reached only when no root exists. After this call
                // SyncTempFolderSelectionRequested is true, so other subclips return null at the
                // check above instead of asking again.
                if (!RequestSyncTempRootFolder())
                {
                    // user declined to set folder
                    return null;
                }
            }

            // create unique sync temp folder name inside root folder

            if (folderName == null)
            {
                // NewDatedSyncTempFolderForMediaFolder also records the new path in
                // SyncTempFolderDictionary, so other subclips from the same media folder reuse it
                // through the dictionary lookup above.
                folderName = NewDatedSyncTempFolderForMediaFolder(importRootFolder);
            }

            if (folderName != null)
            {
                // check for write access and create folder if needed
                if (IsSyncTempFolderCreatedAndWriteable(folderName))
                {
                    m_SyncTempFolder = folderName;
                    return m_SyncTempFolder;
                }

                // if user just selected this folder, then failure => we give up

                if (project.SyncTempFolderSelectionRequested)
                {
                    return null;
                }

                // request a new folder from user, try again

                if (!RequestSyncTempRootFolder())
                {
                    return null;
                }
                // Second and final attempt: a fresh dated name under the newly chosen root. If
                // this one fails too, the method returns null.
                folderName = NewDatedSyncTempFolderForMediaFolder(importRootFolder);
                if (folderName!=null && IsSyncTempFolderCreatedAndWriteable(folderName))
                {
                    m_SyncTempFolder = folderName;
                    return m_SyncTempFolder;
                }
            }

            return null;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        private bool RequestSyncTempRootFolder()
        {
            // Invokes the project's RequestSyncTempRootFolder callback and reports whether a root
            // folder exists afterwards. The result is read right after the callback returns, so
            // only a root set synchronously by the callback counts.
            IPDNProject project = SubTrack.Media.MediaBin.Project;

            if (project.RequestSyncTempRootFolder == null)
            {
                // no point in requesting if there is no callback
                return false;
            }

            // Clearing the dictionary drops every mapping from media folder to sync folder, so
            // later lookups allocate new dated folders under whichever root is chosen now.
            lock (project)
            {
                project.SyncTempFolderDictionary.Clear(); // will erase root folder name
            }

            project.RequestSyncTempRootFolder();

            // The flag is set whether or not a folder was chosen. While it stays set,
            // SyncTempFolder does not call this method again; it returns null instead.
            project.SyncTempFolderSelectionRequested = true;
            if (project.SyncTempRootFolder == null)
            {
                PLogUtil.PDatedLog("Sync temp folder request failed (e.g. user cancelled)");
                return false;
            }

            return true;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="pathRoot"></param>
        /// <returns></returns>
        private string NewDatedSyncTempFolderForMediaFolder(string pathRoot)
        {
            // Builds a folder path under SyncTempRootFolder that does not exist yet. The name is
            // kSyncTempFolderName, an underscore, the local time as yyyy-MM-dd_HH-mm-ss and a
            // letter from a to z. The path is recorded in SyncTempFolderDictionary for pathRoot,
            // but the folder itself is not created here.
            IPDNProject project = SubTrack.Media.MediaBin.Project;

            if (project.SyncTempRootFolder == null)
            {
                return null;
            }

            // Up to 26 attempts with a 50 ms pause between them. A name collision moves to the
            // next letter, and the timestamp may advance during the pause. The method gives up
            // only after 26 generated names all existed.
            for (char retry = 'a'; retry <= 'z'; retry++)
            {
                // eg "pluraleyes_synctemp_2015-12-18_07-39-46a"
                string folderName = string.Format("{0}_{1}{2}", kSyncTempFolderName, DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"), retry);
                string folderPath = project.SyncTempRootFolder + System.IO.Path.DirectorySeparatorChar + folderName;
                if (!Directory.Exists(folderPath))
                {
                    lock (project)
                    {
                        // The mapping is stored before the folder exists;
                        // IsSyncTempFolderCreatedAndWriteable creates the folder later.
                        project.SyncTempFolderDictionary[pathRoot] = folderPath;
                    }
                    return folderPath;
                }
                Thread.Sleep(50);
            }

            PLogUtil.PDatedLog("Subclip error for {0}: unable to find a unique name for sync temp folder in {1}", Filename, project.SyncTempRootFolder);
            return null;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="syncTempFolder"></param>
        /// <returns></returns>
        private bool IsSyncTempFolderCreatedAndWriteable(string syncTempFolder)
        {
            // Creates the folder if needed and probes it with WELSATROUtil.IsFolderWriteable,
            // caching the answer per path in project.IsFolderWriteable; a null path gives false.
            // Both true and false are cached, so a folder that failed once keeps being reported
            // unwritable, without a retry, for as long as its entry stays.
            IPDNProject project = SubTrack.Media.MediaBin.Project;

            if (syncTempFolder == null)
            {
                return false;
            }

            // The whole check runs under the project lock, including directory creation and the
            // write probe. This serialises file-system probing across subclips and keeps the
            // lookup-then-Add sequence from ever adding a duplicate key.
            lock (project)
            {
                bool isFolderWriteable = true;

                bool isCached = project.IsFolderWriteable.TryGetValue(syncTempFolder, out isFolderWriteable);
                if (isCached)
                {
                    return isFolderWriteable;
                }

                // not a cached directory - so we have to create it and test for write capability

                if (!Directory.Exists(syncTempFolder))
                {
                    try
                    {
                        Directory.CreateDirectory(syncTempFolder);
                    }
                    catch (Exception)
                    {
                        // A creation failure is cached as false before returning, so the next
                        // caller for this path gets false straight from the cache.
                        project.IsFolderWriteable.Add(syncTempFolder, false);
                        PLogUtil.PDatedLog("Error: unable to create folder " + syncTempFolder);
                        return false;
                    }
                }

                if (!isCached)
                {
                    // isCached is always false here, because the cached case already returned
                    // above; each path's probe result is therefore added once.
                    isFolderWriteable = WELSATROUtil.IsFolderWriteable(syncTempFolder);
                    project.IsFolderWriteable.Add(syncTempFolder, isFolderWriteable);
                }

                return isFolderWriteable;
            }
        }

        /// <summary>
        /// Per-instance cache of the resolved folder. It is not serialized, so the folder is
        /// resolved again after deserialization.
        /// </summary>
        [NonSerialized]
        private string m_SyncTempFolder;

        #endregion

        #region Proxy Support

        /// <summary>
        /// Nullable so that an unset value can be detected. The constructor and Setup both give it
        /// a value before the getter, which reads .Value, is used.
        /// </summary>
        protected bool? m_UseMediaFolderForTempFiles;

        /// <summary>
        /// Getter/setter
        /// </summary>
        public bool UseMediaFolderForTempFiles
        {
            // Reading .Value on an empty nullable throws InvalidOperationException, so this getter
            // relies on the constructor or Setup having run.
            get
            {
                return m_UseMediaFolderForTempFiles.Value;
            }
            set
            {
                lock (SubTrack.Media.MediaBin.Project)
                {
                    if (m_UseMediaFolderForTempFiles.Value != value)
                    {
                        m_UseMediaFolderForTempFiles = value;
                    }
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public void DeleteSyncTempFiles()
        {
            // Removes the extracted WAV proxy, then its folder if nothing else is left in it.
            // ProxyPath is null unless ProxyStatus is Required, in which case nothing is deleted;
            // reading ProxyPath may also run SyncTempFolder's resolution. Delete failures are
            // logged and do not stop the folder step.
            string filePath = ProxyPath;
            if (filePath == null)
            {
                return;
            }

            // delete wav file
            try
            {
                PLogUtil.PLog("Deleting "+filePath);
                System.IO.File.Delete(filePath);
            }
            catch (Exception ex)
            {
                PLogUtil.PLog ("Unable to delete {0}: {1}", filePath, ex.Message);
                PLogUtil.PLogException(ex);
            }

            // delete containing folder if empty
            string folder = System.IO.Path.GetDirectoryName(filePath);
            // The folder can be shared by other subclips from the same media folder, so it is
            // removed only when empty. Directory.Delete without recursion also fails on a
            // non-empty folder.
            if (WELSATROMedia.IsDirectoryEmpty(folder))
            {
                PLogUtil.PLog("Deleting folder " + folder);
                try
                {
                    System.IO.Directory.Delete(folder);
                }
                catch (Exception ex)
                {
                    PLogUtil.PLog ("Unable to delete {0}: {1}", folder, ex.Message);
                    PLogUtil.PLogException(ex);
                }
            }
        }

        /// <summary>
        /// We can extract audio from media files in preparation for sync finding. We call this proxy media
        /// </summary>
        public ProxyStatus ProxyStatus
        {
            get
            {
                return m_ProxyStatus;
            }
            set
            {
                lock (SubTrack.Media.MediaBin.Project)
                {
                    m_ProxyStatus = value;
                }
            }
        }

        /// <summary>
        /// Path of the extracted audio inside the sync temp folder (only for WAV proxies)
        /// </summary>
        public string ProxyPath
        {
            get
            {
                // Only Required produces a path; UNCProxyForAudio and every other status return
                // null. For example, media a.mov gives a.mov_extracted.wav inside the sync temp
                // folder, keeping the original extension as part of the name.
                if (ProxyStatus == ProxyStatus.Required)
                {
                    string folder = SyncTempFolder();
                    if (folder == null)
                    {
                        return null;
                    }
                    string filename = System.IO.Path.GetFileName(Path) + "_extracted.wav";
                    return folder + System.IO.Path.DirectorySeparatorChar + filename;
                }
                return null;
            }
        }

        public string ProxyPathOrOriginalPath
        {
            get
            {
                // Used as the drift-correction input, so that when a proxy is required it is the
                // proxy that gets corrected rather than the original file.
                string proxyPath = ProxyPath;
                return (proxyPath != null) ? proxyPath : Path;
            }
        }

        public string DriftCorrectedProxyPath
        {
            get
            {
                // Returns null unless the parent media has drift defined. The getter has side
                // effects: it may create a folder beside the media, and if that fails it adds a
                // media warning and falls back to SyncTempFolder.
                if (IsMediaDriftDefined)
                {
                    string folder = System.IO.Path.GetDirectoryName(Path) + System.IO.Path.DirectorySeparatorChar + "pluraleyes_drift_corrected";
                    if (!System.IO.Directory.Exists(folder))
                    {
                        try
                        {
                            System.IO.Directory.CreateDirectory(folder);
                        }
                        catch (Exception)
                        {
                            PLogUtil.PDatedLog("Warning on subclip {0}: unable to create folder for drift correction", Filename);
                            SubTrack.Media.WarningAdd("Unable to create folder for drift corrected media alongside original media; using sync temp folder instead");
                            folder = SyncTempFolder();
                        }
                    }
                    // a.mov with a required proxy becomes a_drift_corrected.wav, and otherwise
                    // a_drift_corrected.mov. Unlike ProxyPath, the extension is dropped before the
                    // suffix is added.
                    string ext = (ProxyStatus.Required == ProxyStatus ? ".wav" : System.IO.Path.GetExtension(Path));
                    string filename = System.IO.Path.GetFileNameWithoutExtension(Path) + "_drift_corrected" + ext;
                    string fullpath = folder + System.IO.Path.DirectorySeparatorChar + filename;
                    return fullpath;
                }
                return null;
            }
        }

        #endregion

        #region Media Preparation Support

        /// <summary>
        /// Moving a subclip detaches it from the old subtrack before attaching it to the new one,
        /// under the project lock. The lock is reached through the current SubTrack, so the setter
        /// needs one to be set already.
        /// </summary>
        public IPDNSubTrack SubTrack
        {
            get
            {
                return m_SubTrack;
            }
            internal set
            {
                if (value == null)
                {
                    throw new Exception("Internal Error: attempt to set a null or empty subtrack for subclip");
                }

                lock (SubTrack.Media.MediaBin.Project)
                {
                    if (SubTrack != null)
                    {
                        m_SubTrack.RemoveSubClip(this);
                    }
                    m_SubTrack = value;
                    if (value != null)
                    {
                        m_SubTrack.AddSubClip(this);
                    }
                }
            }
        }

        /// <summary>
        /// Raises PropertyChanged only on an actual change, outside the lock. The Error setter
        /// moves this to Error for any non-OK error, and PrepareSubClipInBackground stops when it
        /// sees Error.
        /// </summary>
        public WELSATROMediaPreparationStatus Status 
        { 
            get
            {
                return m_Status;
            }
            internal set
            {
                bool hasChanged = false;
                lock (SubTrack.Media.MediaBin.Project)
                {
                    if (m_Status != value)
                    {
                        m_Status = value;
                        hasChanged = true;
                    }
                }
                if (hasChanged)
                {
                    RaisePropertyChanged("Status");
                }
            }
        }

        public MediaProperties Properties
        {
            get
            {
                return m_Properties;
            }
        }

        /// <summary>
        /// State of the preparation machine read by PrepareSubClipInBackground. Unlike Status and
        /// Error, this setter raises PropertyChanged on every assignment, even an unchanged one,
        /// and raises it while still holding the project lock.
        /// </summary>
        public SubClipPreparationAction NextPrepAction
        {
            get
            {
                return m_NextPrepAction;
            }
            internal set
            {
                lock (SubTrack.Media.MediaBin.Project)
                {
                    m_NextPrepAction = value;
                    RaisePropertyChanged("NextPrepAction");
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public SubClipPreparationError Error
        {
            // Setting a non-OK value that differs from the current one logs it and forces Status
            // to Error. Setting OK does not restore Status, so code that recovers, such as
            // OnTranscode, resets Status itself.
            get
            {
                return m_Error;
            }
            internal set
            {
                bool hasChanged = false;
                lock (SubTrack.Media.MediaBin.Project)
                {
                    if (m_Error != value)
                    {
                        m_Error = value;
                        hasChanged = true;
                        if (SubClipPreparationError.OK != value)
                        {
                            PLogUtil.PDatedLog("Subclip error for {0}: {1}", Filename, m_Error);
                            // The nested Status setter takes the same project lock again, which C#
                            // lock allows on the thread that already holds it.
                            this.Status = WELSATROMediaPreparationStatus.Error;
                        }
                    }
                }

                if (hasChanged)
                {
                    RaisePropertyChanged("Error");
                }
            }
        }

        /// <summary>
        /// Preparation state is not serialized; Setup and the preparation steps rebuild it.
        /// </summary>
        [NonSerialized]
        protected WELSATROMediaPreparationStatus m_Status;
        [NonSerialized]
        protected MediaProperties m_Properties;
        [NonSerialized]
        protected SubClipPreparationAction m_NextPrepAction;
        [NonSerialized]
        protected SubClipPreparationError m_Error;

        /// <summary>
        /// Reruns RefreshCachedTimes on every read, so the result reflects current subclip
        /// durations and media In/Out points. As a side effect it also resets SubClipIn.
        /// </summary>
        public CMTimeRange TimeRangeUsingClipGroup
        {
            get
            {
                RefreshCachedTimes();
                return m_TimeRangeUsingClipGroup;
            }
        }

        /// <summary>
        /// Intersects this subclip's span within the media (the sum of earlier subclip durations,
        /// plus its own Duration) with the media's In..Out window, then places the overlap on the
        /// clip-group timeline using Media.StartUsingClipGroup. Example: earlier subclips total 10
        /// s, Duration is 10 s, In is 15 s and Out is 30 s. The span is 10..20 and the overlap
        /// 15..20, so SubClipIn is 5 s and the range starts at StartUsingClipGroup plus 0 and lasts
        /// 5 s.
        /// </summary>
        private void RefreshCachedTimes()
        {
            lock (SubTrack.Media.MediaBin.Project)
            {
                // initialize subclip cache time properties

                m_SubClipIn = CMTime.kCMTimeZero;

                CMTime subClipStart = this.MediaRelativeStart;
                CMTime subClipEnd = CMTime.CMTimeAdd(subClipStart, Duration);

                CMTime subTrackStart = SubTrack.Media.In;
                CMTime subTrackEnd = SubTrack.Media.Out;
                // A media with no Out point is treated as ending where this subclip ends.
                if (subTrackEnd == null)
                {
                    subTrackEnd = subClipEnd;
                }
                // No overlap, including edges that merely touch (the comparison is equal), gives a
                // zero-length range at zero and leaves SubClipIn at zero.
                if (CMTime.CMTimeCompare(subTrackStart, subClipEnd) >= 0 || CMTime.CMTimeCompare(subClipStart, subTrackEnd) >= 0)
                {
                    m_TimeRangeUsingClipGroup = new CMTimeRange(CMTime.kCMTimeZero, CMTime.kCMTimeZero);
                }
                else
                {
                    // handle cases where subtrack in/out points are in the middle of a subclip

                    if (CMTime.CMTimeCompare(subTrackStart, subClipStart) > 0)
                    {
                        // When the In point falls inside this subclip, SubClipIn records how far
                        // into the file the used part begins, and the start is clipped to In.
                        m_SubClipIn = CMTime.CMTimeSubtract(subTrackStart, subClipStart);
                        subClipStart = subTrackStart;
                    }
                    if (CMTime.CMTimeCompare(subClipEnd, subTrackEnd) > 0)
                    {
                        subClipEnd = subTrackEnd;
                    }

                    // Calculate time used, start time is relative to media start.

                    CMTime startUsingClipGroup = CMTime.CMTimeAdd(SubTrack.Media.StartUsingClipGroup, CMTime.CMTimeSubtract(subClipStart, subTrackStart));
                    // Offsets are measured from the media In point, so the earliest subclip in use
                    // starts exactly at StartUsingClipGroup.
                    CMTime durationUsingClipGroup = CMTime.CMTimeSubtract(subClipEnd, subClipStart);
                    m_TimeRangeUsingClipGroup = new CMTimeRange (startUsingClipGroup, durationUsingClipGroup);
                }
            }
        }
        [NonSerialized]
        private CMTime m_SubClipIn;
        [NonSerialized]
        private CMTimeRange m_TimeRangeUsingClipGroup;

        /// <summary>
        /// 
        /// </summary>
        public CMTimeRange ClipGroupRelativeTimeRange
        {
            get
            {
                CMTimeRange rangeUsingClipGroup = TimeRangeUsingClipGroup;
                // Shifts the clip-group-based range so it is relative to the clip group's own
                // start. For example, a range start of 100 s with ClipGroup.Start at 40 s gives 60
                // s, with the same duration.
                CMTime clipGroupStart = SubTrack.Media.ClipGroup.Start;
                CMTimeRange localTimeRange = new CMTimeRange(CMTime.CMTimeSubtract(rangeUsingClipGroup.start, clipGroupStart), rangeUsingClipGroup.duration);
                return localTimeRange;
            }
        }

        /// <summary>
        ///  Returns the start time of a subclip, relative to the media start time
        /// </summary>
        public CMTime MediaRelativeStart
        {
            get
            {
                // Walks SubClips in order, summing durations until it reaches this instance. If
                // this subclip is not in the list, the result is the total of all durations.
                CMTime subClipStart = CMTime.kCMTimeZero;

                foreach (IPDNSubClip subClip in this.SubTrack.SubClips)
                {
                    if (subClip == this)
                    {
                        break;
                    }
                    subClipStart = CMTime.CMTimeAdd(subClipStart, subClip.Duration);
                }

                return subClipStart;
            }
        }

        [NonSerialized]
        private int m_AudioCodecID;

        [NonSerialized]
        private int m_VideoCodecID;

        [NonSerialized]
        private ProxyStatus m_ProxyStatus;
        protected IPDNSubTrack m_SubTrack;

        private bool disposed = false;

        public int Index
        {
            get
            {
                // Position in the parent's SubClips list, or -1 when absent. CheckProperties uses
                // index 0 to pick the subclip that supplies media-level metadata.
                return SubTrack.SubClips.IndexOf(this);
            }
        }

        /// <summary>
        /// Path of the media to use: the drift corrected file if it exists, else the WAV proxy, else the original media.
        /// </summary>
        public string AssetPath
        {
            get
            {
                // The File.Exists check means a drift-corrected file counts only after
                // OnCorrectDrift has actually written it. Reading DriftCorrectedProxyPath may also
                // create its folder.
                string correctedPath = DriftCorrectedProxyPath;
                if (correctedPath != null && System.IO.File.Exists(correctedPath))
                {
                    return correctedPath;
                }

                if (ProxyStatus == ProxyStatus.Required)
                {
                    return ProxyPath;
                }
                return Path;
            }
        }

        #endregion

        #region Computed Properties

        /// <summary>
        /// For convenience we calculated the subclip offset which is the sum of the durations of all the previous subclips in the subtrack
        /// </summary>
        public CMTime SubClipOffset
        {
            get
            {
                // Same sum as MediaRelativeStart, but computed through Index. An Index of -1 runs
                // no iterations and yields zero.
                CMTime offset = CMTime.kCMTimeZero;
                int index = Index;
                for (int i = 0; i < index; i++)
                {
                    offset = CMTime.CMTimeAdd(offset, SubTrack.SubClips[i].Duration);
                }
                return offset;
            }
        }

        /// <summary>
        /// Used by he interface as a convenience function
        /// </summary>
        public double SubClipOffsetSeconds
        {
            get
            {
                return CMTime.CMTimeGetSeconds(SubClipOffset);
            }
        }

        public bool IsH4n
        {
            get
            {
                // Properties is set only by a successful OnLoadMediaProperties, so reading this
                // property earlier dereferences null and throws NullReferenceException.
                return Properties.IsH4n;
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Class constructor
        /// </summary>
        public WELSATROSubClip(IPDNSubTrack parentSubTrack, string path, bool useMediaFolderForTempFiles = true)
        {
            //Computed
            this.m_Error = SubClipPreparationError.OK;

            //Transient
            this.m_ProxyStatus = ProxyStatus.NotYetDetermined;

            // m_SubTrack is assigned before Path because the Path setter locks on
            // SubTrack.Media.MediaBin.Project.
            this.m_SubTrack = parentSubTrack;
            // 1/1 is the placeholder that GetRateAndConformDuration recognises as unread. It
            // becomes ClipDurationUnknown when the metadata gives no duration.
            this.m_Duration = new CMTime(1, 1);
            this.Path = WELSATROMedia.CheckMediaPath(path);
            // The subtrack's list order decides this subclip's Index, MediaRelativeStart and
            // SubClipOffset, since all three are derived from SubClips.
            this.m_SubTrack.AddSubClip(this);

            this.m_UseMediaFolderForTempFiles = useMediaFolderForTempFiles;
            this.Setup();
         }

        public void Setup()
        {
            // Puts the subclip into its pre-preparation state: NextPrepAction is Start, Error is
            // OK and Status is NotReady, and the parent subtrack's OnSubClipPropertyChanged is
            // subscribed. The subscription is made before the Status assignment, so a change to
            // NotReady reaches the subtrack.
            m_NextPrepAction = SubClipPreparationAction.Start;
            this.m_Error = SubClipPreparationError.OK;

            this.PropertyChanged += new PropertyChangedEventHandler(SubTrack.OnSubClipPropertyChanged);
            this.Status = WELSATROMediaPreparationStatus.NotReady;

            // Supplies the default of true when the nullable field has no value, which keeps the
            // UseMediaFolderForTempFiles getter from throwing.
            if (!m_UseMediaFolderForTempFiles.HasValue)
            {
                m_UseMediaFolderForTempFiles = true;
            }
        }
        #endregion

        #region Serialization/Deserialization

        /// <summary>
        /// Not implemented
        /// </summary>
        /// <param name="sender"></param>
        void IDeserializationCallback.OnDeserialization(Object sender)
        {
        }

        #endregion

        #region IDisposable Members

        ~WELSATROSubClip()
        {
            // The finalizer passes false, so it does not touch the subtrack or the project lock.
            Dispose(false);
        }

        public void Dispose()
        {
            // dispose of all child members
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose pattern
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag makes a second call do nothing. It also turns
            // OnLoadMediaProperties and OnTranscode into no-ops.
            if (!disposed)
            {
                if (disposing)
                {
                    lock (SubTrack.Media.MediaBin.Project)
                    {
                        // Unsubscribing with a new delegate instance works because delegates with
                        // the same target and method compare equal. Any exception while detaching
                        // is logged and swallowed, so disposed is still set.
                        try
                        {
                            // disconnect from parent subtrack

                            this.PropertyChanged -= new PropertyChangedEventHandler(SubTrack.OnSubClipPropertyChanged);
                            this.SubTrack.RemoveSubClip(this);
                        }
                        catch (Exception ex)
                        {
                            PLogUtil.PDatedLog(ex.ToString());
                        }
                    }
                }
                disposed = true;
            }
        }
        #endregion

        #region Deserialization callbacks

        [OnDeserializing()]
        internal void OnDeserializingMethod(StreamingContext context)
        {
        }

        [OnDeserialized()]
        internal void OnDeserializedMethod(StreamingContext context)
        {
        }

        #endregion

        #region Media Preparation Members

        public void PrepareSubClipStart(bool reset)
        {
            // Validates the file and readies the state machine. Without reset it acts only from
            // NotReady, so calling it on a subclip that is preparing, ready or failed does
            // nothing. Each failed check sets an Error, which also sets Status to Error, and
            // returns. Success leaves NextPrepAction at GetMediaProperties for
            // PrepareSubClipInBackground.
            if (!reset && this.Status != WELSATROMediaPreparationStatus.NotReady)
            {
                // call does nothing (but isn't necessarily an error)
                return;
            }

            this.Status = WELSATROMediaPreparationStatus.Preparing;
            this.Error = SubClipPreparationError.OK;

            PLogUtil.PDatedLog("Subtrack {0}, subclip {1}, file {2}: start prep", this.SubTrack.Index, this.Index, this.Path);

            WELSATROMediaType bankType = SubTrack.SubTrackType == WELSATROSubTrackType.AudioOnly ? WELSATROMediaType.Audio : WELSATROMediaType.Video;
            string ext = System.IO.Path.GetExtension(Path).ToLower();
            // The lowercased extension must appear either in the static list for the subtrack's
            // audio or video type, or in the bin's own list.
            if (!WELSATROMediaBin.SupportedFileExtensions(bankType).Contains(ext) && !SubTrack.Media.MediaBin.SupportedFileExtensions().Contains(ext))
            {
                // .mxf is let through whenever the bin's media type is not Video, even when
                // neither list contains it.
                if (SubTrack.Media.MediaBin.MediaType != WELSATROMediaType.Video && ext == ".mxf")
                {
                    // hack: .mxf is accepted here even though the bin does not list it
                }
                else
                {
                    Error = SubClipPreparationError.UnsupportedFormat; // not a supported file type
                    return;
                }
            }

            // 255 characters is the limit applied here. AssetPath is checked against the same
            // limit later, once the proxy naming is known.
            if (this.Path.Length > 255)
            {
                PLogUtil.PDatedLog("Subclip error for {0}: media path too long:\n  {1}", Filename, this.Path);
                Error = SubClipPreparationError.PathTooLong;
                return;
            }

            // If file does not exist log error
            if (!System.IO.File.Exists(Path))
            {
                Error = SubClipPreparationError.FileNotFound;
                return;
            }

            // only create sync temp folder for media that needs it

            if (SyncTempFolder()==null)
            {
                // SyncTempFolder may prompt for a root folder here, so this is the step where the
                // user can be asked.
                Error = SubClipPreparationError.UnableToCreateSyncTempFolder;
                return;
            }

            NextPrepAction = SubClipPreparationAction.GetMediaProperties;
        }

        public void RestartMediaPrepWithSubClipAction(SubClipPreparationAction action)
        {
            // Rewinds the machine to the given step. Status becomes NotReady even if it was Error,
            // so PrepareSubClipInBackground runs again from action; m_Error itself is left as it
            // is.
            NextPrepAction = action;
            Status = WELSATROMediaPreparationStatus.NotReady;
        }

        private bool IsMediaDriftDefined
        {
            get
            {
                return SubTrack.Media.IsMediaDriftDefined;
            }
        }

        public bool IsDriftCorrected
        {
            get
            {
                string correctedPath = DriftCorrectedProxyPath;
                return correctedPath != null && System.IO.File.Exists(correctedPath);
            }
        }

        public void PrepareSubClipInBackground()
        {
            // Runs the steps synchronously on the calling thread: GetMediaProperties,
            // ProcessMediaProperties, then Transcode when a proxy is required, CorrectDrift when
            // drift is defined, and Finalize. The loop ends when NextPrepAction reaches Completed
            // or when a step sets an Error, since that forces Status to Error.
            while (this.Status != WELSATROMediaPreparationStatus.Error && NextPrepAction != SubClipPreparationAction.Completed)
            {
                PLogUtil.PDatedLog("Subclip {0}: next prep action = {1}", Filename, NextPrepAction);
                switch (NextPrepAction)
                {
                    // Start means PrepareSubClipStart never advanced the machine. This is reported
                    // as InternalError, which ends the loop.
                    case SubClipPreparationAction.Start:
                        Error = SubClipPreparationError.InternalError;
                        break;
                    case SubClipPreparationAction.GetMediaProperties:
                        // A metadata failure sets MetadataReadFailed. The next action is still
                        // assigned, but the loop condition then exits on the Error status.
                        this.OnLoadMediaProperties(this.Path);
                        NextPrepAction = SubClipPreparationAction.ProcessMediaProperties;
                        break;
                    case SubClipPreparationAction.ProcessMediaProperties:
                        // first determine if we need to re-encode this file
                        string ext = System.IO.Path.GetExtension(this.Path).ToLower();
                        // For .mxf the proxy decision depends on the subtrack type. Audio-only
                        // subtracks always extract, video-only ones use UNCProxyForAudio, and any
                        // other type extracts only when WELSATROMedia.Is_MXF_playable is false.
                        if (ext == ".mxf")
                        {
                            switch (SubTrack.SubTrackType)
                            {
                                case WELSATROSubTrackType.AudioOnly:
                                    this.ProxyStatus = ProxyStatus.Required;
                                    break;

                                case WELSATROSubTrackType.VideoOnly:
                                    this.ProxyStatus = ProxyStatus.UNCProxyForAudio;
                                    break;

                                default:
                                    if (!WELSATROMedia.Is_MXF_playable)
                                    {
                                        this.ProxyStatus = ProxyStatus.Required;
                                    }
                                    break;
                            }
                        }
                        else if (ext == ".r3d")
                        {
                            this.ProxyStatus = ProxyStatus.Required;
                        }
                        else if (IsMediaDriftDefined && new string[] {".mp3", ".m4a", ".wma"}.Contains(ext))
                        {
                            // .mp3, .m4a and .wma audio is extracted to WAV only when drift
                            // correction will run.
                            this.ProxyStatus = ProxyStatus.Required;
                        }

                        // Checked after ProxyStatus is chosen, because AssetPath switches to the
                        // longer proxy path when a proxy is required. The return leaves the whole
                        // method, not just the switch.
                        if (AssetPath.Length > 255)
                        {
                            PLogUtil.PDatedLog("Subclip error for {0}: asset path too long:\n  {1}", Filename, this.AssetPath);
                            Error = SubClipPreparationError.PathTooLong;
                            return;
                        }

                        // GetRateAndConformDuration calls CheckProperties, which can itself set
                        // ProxyStatus to Required for deep audio or unplayable video codecs. The
                        // Transcode decision just below therefore reads the updated value.
                        GetRateAndConformDuration();

                        // prime the pump for drift correction if required

                        if (ProxyStatus == ProxyStatus.Required)
                        {
                            NextPrepAction = SubClipPreparationAction.Transcode;
                        }
                        else
                        {
                            NextPrepAction = IsMediaDriftDefined ? SubClipPreparationAction.CorrectDrift : SubClipPreparationAction.Finalize;
                        }
                        break;
                    case SubClipPreparationAction.Transcode:
                        OnTranscode(ProxyPath);
                        // The transcode result is not inspected here. A failure inside OnTranscode
                        // sets Error, and the loop exits before CorrectDrift or Finalize run.
                        NextPrepAction = IsMediaDriftDefined ? SubClipPreparationAction.CorrectDrift : SubClipPreparationAction.Finalize;
                        break;
                    case SubClipPreparationAction.CorrectDrift:
                        // OnCorrectDrift reports failures of the correction itself as media
                        // warnings rather than Error, so preparation can still reach Finalize
                        // after a failed correction.
                        OnCorrectDrift();
                        NextPrepAction = SubClipPreparationAction.Finalize;
                        break;
                    case SubClipPreparationAction.Finalize:
                        // Ready is set before Completed; Completed is the value that ends the
                        // loop.
                        Status = WELSATROMediaPreparationStatus.Ready;
                        NextPrepAction = SubClipPreparationAction.Completed;
                        break;
                    default:
                        PLogUtil.PDatedLog("Subclip warning for {0}: PerformNextPreparationAction in unknown state {1}", Filename, NextPrepAction);
                        break;
                }
            }
        }

        private int OnProgress(float progress)
        {
            // Matches ProgressDelegate for the native resampler. It rounds to two decimals (0.456
            // becomes 0.46) and returns 0 to the caller.
            TranscodeProgress = System.Math.Round(progress, 2);

            return 0;
        }

        private void GetRateAndConformDuration()
        {
            // Reads the duration value and timebase from Properties. Only when both are available
            // does it run CheckProperties and store the duration conformed to the bin's frame
            // period, logging it as timecode. Otherwise, if Duration is still the 1/1 placeholder
            // from the constructor, the clip gets ClipDurationUnknown; a duration set earlier is
            // kept.
            long durationValue = 1;
            double durationTimescale = 1;
            if (Properties != null 
                && Properties.Duration(ref durationValue) 
                && Properties.Timebase(ref durationTimescale))
            {
                this.CheckProperties(true);

                // conform time to project frame period

                CMTime framePeriod = SubTrack.Media.MediaBin.FramePeriod;
                // ConformTimeValue receives the raw value and timebase together with the frame
                // period. The Duration setter then clears the cached times and raises
                // PropertyChanged if the result differs.
                CMTime conformedDuration = WELSATROMedia.ConformTimeValue(durationValue, durationTimescale, framePeriod);
                this.Duration = conformedDuration;

                // debug format (eg "00:01:32:02")

                int fps = 0;
                bool is2997 = false;
                try
                {
                    // If isPeriodNTSC throws, the exception is swallowed and fps stays 0 with
                    // is2997 false; this only affects the logged text.
                    is2997 = WELSATROUtil.isPeriodNTSC(framePeriod, ref fps);
                }
                catch {} // eg timebases other than 29.97/30 fps ignored for now

                // Frame count by integer division. A duration of 10/1 with a 1001/30000 frame
                // period gives 10*30000/(1*1001) = 299, truncating 299.7.
                long frameNumber = conformedDuration.value * framePeriod.timescale / (conformedDuration.timescale * framePeriod.value);
                PFramesToTextTransformer smpte = new PFramesToTextTransformer(fps, is2997, false);
                string durationText = smpte.ToString(frameNumber);

                PLogUtil.PDatedLog("Subclip {0}: duration = {1} ({2}/{3})", Filename, durationText, conformedDuration.value, conformedDuration.timescale);
            }
            else if (this.Duration.value == 1 && this.Duration.timescale == 1)
            {
                // special marker for failed audio or video track
                this.Error = SubClipPreparationError.ClipDurationUnknown; // no duration available
            }
        }

        /// <summary>
        /// Check properties against the media bin and log the media info
        /// </summary>
        public void CheckProperties(bool logMediaInfo = true)
        {
            // Compares this file's metadata with values stored on the media bin. The first subclip
            // to report a sample rate, sample depth, field dominance, pixel aspect ratio or image
            // size sets the bin value, and later ones that differ produce a media warning or a log
            // line. It also marks media unplayable or requests proxies for some formats, and
            // builds a one-line media summary. Properties must be non-null.
            IPDNMediaBin bin = SubTrack.Media.MediaBin;
            string mediaInfo = "";

            //  only the first subclip supplies creation date and source timecode

            if (Index == 0)
            {
                // Creation date and source timecode are stored on the media, so only Index 0
                // writes them, and a timecode is stored only when one is present.
                SubTrack.Media.CreationDateTimeFromMetadata = Properties.MediaCreationDate();

                string timecodeStartTime = null;
                if (Properties.TimeCode(ref timecodeStartTime))
                {
                    SubTrack.Media.TimecodeStartTime = timecodeStartTime;
                }
            }

            // audio options

            if (SubTrack.SubTrackType != WELSATROSubTrackType.VideoOnly)
            {
                int rate = 0;
                if (Properties.AudioSampleRate(ref rate))
                {
                    // 48000 gives " 48.00 KHz". The leading space lets the pieces of mediaInfo be
                    // concatenated directly.
                    string s = string.Format(" {0:F2} KHz", rate / 1000.0);
                    mediaInfo += s;
                    if (!bin.AudioSampleRate.HasValue)
                    {
                        bin.AudioSampleRate = rate;
                    }
                    else if (bin.AudioSampleRate.Value != rate)
                    {
                        this.SubTrack.Media.WarningAdd("Inconsistent audio sample rate" + s);
                    }
                }

                int sampleDepth = 0;
                if (Properties.AudioSampleDepth(ref sampleDepth))
                {
                    // disable audio playback for >16bit audio for branch without decoders that output 24/32 bit mode audio

                    string s = string.Format(" {0} bits/sample", sampleDepth);
                    // A depth over 16 bits, when Is_Broadcast_WAV_playable is false, forces a WAV
                    // proxy and disables audio playback for the whole media.
                    if (!WELSATROMedia.Is_Broadcast_WAV_playable && sampleDepth > 16)
                    {
                        this.ProxyStatus = ProxyStatus.Required;

                        this.SubTrack.Media.IsAudioPlayable = false;
                    }
                    // Unlike the sample rate, a depth mismatch is only logged, not added as a
                    // media warning, and the depth is not appended to mediaInfo.
                    if (!bin.AudioBitsPerChannel.HasValue)
                    {
                        bin.AudioBitsPerChannel = (uint)sampleDepth;
                    }
                    else if (bin.AudioBitsPerChannel.Value != sampleDepth)
                    {
                        PLogUtil.PDatedLog("Subclip warning for {0}: Inconsistent audio sample depth{1}", Filename, s);
                    }
                }

                int audioCodecID = 0;
                if (Properties.AudioCodecID(ref audioCodecID))
                {
                    this.AudioCodecID = audioCodecID;
                }
            }

            // video options

            if (SubTrack.SubTrackType != WELSATROSubTrackType.AudioOnly)
            {
                // Frame rate is taken only while the media has none yet. The default constant
                // seeds the ref argument, and a value is stored only when Properties.FrameRate
                // succeeds.
                if (!SubTrack.Media.FrameRate.HasValue)
                {
                    // default to 29.97 fps
                    double frameRateDefaultValue = WELSATROProjectConst.kWELSATRODefaultFrameRate;
                    if (Properties.FrameRate(ref frameRateDefaultValue))
                    {
                        SubTrack.Media.FrameRate = frameRateDefaultValue;
                        string s = string.Format(" {0:F2} fps", frameRateDefaultValue);
                        mediaInfo += s;
                    }
                }

                int videofd = 0;
                if (Properties.FieldDominance(ref videofd))
                {
                    // The integer from Properties is cast to FieldDominanceType and compared with
                    // the bin's stored value. The enum name is what appears in the summary and in
                    // the warning.
                    var fd = (FieldDominanceType)videofd;
                    string s = string.Format("{0}", fd);
                    mediaInfo += " FD=" + s;
                    if (!bin.FieldDominance.HasValue)
                    {
                        bin.FieldDominance = fd;
                    }
                    else if (bin.FieldDominance != fd)
                    {
                        SubTrack.Media.WarningAdd(string.Format("Inconsistent field dominance ({0})", s));
                    }
                }

                double pixelAspectRatio = 1;
                // Pixel aspect ratios are compared with a tolerance of 0.001, so 1.0 and 1.0005
                // count as consistent.
                if (Properties.PixelAspectRatio(ref pixelAspectRatio))
                {
                    string s = string.Format("{0:F2}", pixelAspectRatio);
                    mediaInfo += " PAR=" + s;
                    if (!bin.PixelAspectRatio.HasValue)
                    {
                        bin.PixelAspectRatio = pixelAspectRatio;
                    }
                    else if (Math.Abs(bin.PixelAspectRatio.Value - pixelAspectRatio) > 0.001)
                    {
                        SubTrack.Media.WarningAdd(string.Format("Inconsistent pixel aspect ratio ({0})", s));
                    }
                }

                long rasterWidth = 0;
                long rasterHeight = 0;
                // Both dimensions must be readable, and an image size mismatch is only logged.
                // rasterHeight stays 0 when the query fails, which keeps the CodecID_DVVIDEO
                // height test below false.
                if (Properties.Width(ref rasterWidth) && Properties.Height(ref rasterHeight))
                {
                    mediaInfo += string.Format(" {0}x{1}", rasterWidth, rasterHeight);
                    if (!bin.ImageSize.HasValue)
                    {
                        bin.ImageSize = new Size(rasterWidth, rasterHeight);
                    }
                    else if ((bin.ImageSize.Value.Width != (double)rasterWidth) || (bin.ImageSize.Value.Height != (double)rasterHeight))
                    {
                        PLogUtil.PDatedLog("Subclip warning for {0}: inconsistent image size ({1}x{2})", Filename, rasterWidth, rasterHeight);
                    }
                }

                string format = null;
                if (Properties.Format(ref format))
                {
                    mediaInfo += " format=" + format;
                    // For the mpegts format, video playability follows
                    // WELSATROMedia.Is_MTS_playable. Other formats leave IsVideoPlayable unchanged
                    // here.
                    if (format == "mpegts")
                    {
                        this.SubTrack.Media.IsVideoPlayable = WELSATROMedia.Is_MTS_playable;
                    }
                }

                int profile = 0;
                if (Properties.Profile(ref profile))
                {
                    // The profile is logged as four hex digits (100 becomes 0x0064). When
                    // Properties.IsAVC_Intra is true, video is marked unplayable.
                    mediaInfo += string.Format(" profile=0x{0:X4}", profile);
                    if (Properties.IsAVC_Intra)
                    {
                        this.SubTrack.Media.IsVideoPlayable = false;
                    }
                }

                int videoCodecID = 0;
                if (Properties.VideoCodecID(ref videoCodecID))
                {
                    this.VideoCodecID = videoCodecID;
                    // A codec ID of 0, or MediaPropertiesFFMPeg.CodecID_DVVIDEO with a height
                    // above 576, requests a proxy: UNCProxyForAudio on video-only subtracks, and
                    // Required otherwise.
                    if (videoCodecID == 0 || (videoCodecID == MediaPropertiesFFMPeg.CodecID_DVVIDEO && rasterHeight > 576))
                    {
                        // old ffmpeg decoders can't cope with more than 720x576
                        this.SubTrack.Media.IsVideoPlayable = false;
                        this.ProxyStatus = (WELSATROSubTrackType.VideoOnly == this.SubTrack.SubTrackType) ? ProxyStatus.UNCProxyForAudio : ProxyStatus.Required;
                    }
                }
            }

            // When nothing was readable, the log shows "undefined" instead of an empty summary.
            if (mediaInfo.Length == 0)
            {
                mediaInfo = " undefined";
            }
            if (logMediaInfo)
            {
                PLogUtil.PDatedLog("Subclip {0}: media info{1}", Filename, mediaInfo);
            }
        }

        public string Filename
        {
            get
            {
                // Name with extension, used as the subclip's identifier in log messages.
                return System.IO.Path.GetFileName(Path);
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private void OnLoadMediaProperties(string path)
        {
            // Opens path with a new MediaProperties object and replaces m_Properties only if
            // openFile does not throw. On an exception the previous properties stay and
            // MetadataReadFailed is set. Does nothing after disposal.
            if (disposed)
            {
                return;
            }

            try
            {
                MediaProperties properties = new MediaProperties();
                bool isBroadcastWavAudioFile = false;
                // The .wav flag comes from Filename, that is, the original media's extension, even
                // when path is a proxy or drift-corrected file.
                if (System.IO.Path.GetExtension(Filename).ToLower().CompareTo(".wav") == 0)
                {
                    isBroadcastWavAudioFile = true;
                }
                bool isAAFAudiofile = false;
                // The AAF flag comes from the project's ImportPath, not from this file, so every
                // subclip of a project imported from an .aaf opens with it set.
                if (!string.IsNullOrEmpty(SubTrack.Media.MediaBin.Project.ImportPath) &&
                    System.IO.Path.GetExtension(SubTrack.Media.MediaBin.Project.ImportPath).ToLower().CompareTo(".aaf") == 0)
                {
                    isAAFAudiofile = true;
                }

                properties.openFile(path, isBroadcastWavAudioFile, isAAFAudiofile);
                m_Properties = properties;
            }
            catch (Exception ex)
            {
                PLogUtil.PDatedLog("Subclip error for {0}: exception in metadata reading: {1}", Filename, ex.Message);
                this.Error = SubClipPreparationError.MetadataReadFailed;
            }
        }

        #endregion

        #region Transcode Members

        /// <summary>
        /// 
        /// </summary>
        public double TranscodeProgress
        {
            get
            {
                return m_TranscodeProgress;
            }
            set
            {
                // Each update asks the media to recompute its overall transcode progress, under
                // the project lock.
                lock (SubTrack.Media.MediaBin.Project)
                {
                    m_TranscodeProgress = value;
                    SubTrack.Media.RefreshTranscodeProgress();
                }
            }
        }
        [NonSerialized]
        private double m_TranscodeProgress = 0;

        /// <summary>
        /// 
        /// </summary>
        public double DriftCorrectionProgress
        {
            get
            {
                return m_DriftCorrectionProgress;
            }
            set
            {
                lock (SubTrack.Media.MediaBin.Project)
                {
                    m_DriftCorrectionProgress = value;
                    SubTrack.Media.RefreshDriftCorrectionProgress();
                }
            }
        }
        [NonSerialized]
        private double m_DriftCorrectionProgress = 0;

        /// <summary>
        /// 
        /// </summary>
        /// <param name="progress"></param>
        private void OnTranscodeProgress(float progress)
        {
            // Rounds the fraction to two decimals before storing it. It is used by the FFmpeg
            // path, and OnMXFTranscodeProgress forwards the MXF extractor's callback here.
            TranscodeProgress = Math.Round(progress, 2);
        }

        private void OnMXFTranscodeProgress(float progress, IntPtr context)
        {
            OnTranscodeProgress(progress);
        }

        /// <summary>
        /// Callback signature for the native resampler; OnProgress supplies its int return value.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int ProgressDelegate(float p);

        /// <summary>
        /// Native export that takes the source path as an ANSI string and the destination as a wide
        /// string. OnTranscode treats 0 as success and -2 as unreadable input.
        /// </summary>
        [DllImport("R3DLibrary.dll", EntryPoint = "resampleR3DAudio", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public extern static int ResampleR3DAudio(

            [MarshalAs(UnmanagedType.LPStr)] string srcPath,
            [MarshalAs(UnmanagedType.LPWStr)] string dstPath,
            ProgressDelegate progressCallback);

        /// <summary>
        /// Static lock so that only one MXFExtractWrapper.main_process call runs at a time across
        /// all subclips, in addition to the transcode semaphore.
        /// </summary>
        private static object m_MXFTranscodeLockObject = new object();

        private void OnTranscode(string destinationPath)
        {
            // Writes the audio proxy to destinationPath by extracting into a temporary file; the
            // destination is replaced only after the extraction reports success. The static
            // transcode semaphore is held for the whole operation. Errors are reported through
            // Error, which stops preparation.
            if (disposed)
            {
                return;
            }

            string temporaryCopyPath = null;
            try
            {
                m_transcodeSemaphore.WaitOne();

                // skip (re)transcoding if target file already exists and has later timestamp than media

                if (File.Exists(destinationPath) && DateTime.Compare(File.GetLastWriteTimeUtc(destinationPath), File.GetLastWriteTimeUtc(Path))>=0)
                {
                    // An existing proxy at least as new as the source, by UTC write time, is
                    // reused. This early return skips the completion log but still runs the
                    // finally block.
                    PLogUtil.PDatedLog("Subclip transcoding already done for {0} to {1}", Filename, destinationPath);
                    return;
                }

                string ext = System.IO.Path.GetExtension(Path).ToLower();

                // get a temporary file name since media file access may be locked for ffmpeg
                temporaryCopyPath = System.IO.Path.GetTempFileName();

                // GetTempFileName has already created an empty file, which the finally block
                // removes. Both the temporary location and the destination must have room for the
                // CheckFreeSpace estimate.
                if (!CheckFreeSpace("Transcode", temporaryCopyPath) || !CheckFreeSpace("Transcode", destinationPath))
                {
                    Error = SubClipPreparationError.InsufficientFreeSpace;
                    return;
                }

                if (ext.CompareTo(".mxf") == 0)
                {
                    // MXFExtract is used instead of ffmpeg since ffmpeg crashes with some input
                    int result;
                    // The same temporary path is passed as both the audio and the video output.
                    lock (m_MXFTranscodeLockObject)
                    {
                        result = PE3MXFExtractWrapper.MXFExtractWrapper.main_process(
                            WELSATROUtil.UTF8BytesFromString(Path),              // input file
                            WELSATROUtil.UTF8BytesFromString(temporaryCopyPath), // audio output file
                            WELSATROUtil.UTF8BytesFromString(temporaryCopyPath), // video output file
                            WELSATROUtil.UTF8BytesFromString(PE3MXFExtractWrapper.MXFExtractWrapper.getDictionaryPath()),
                            OnMXFTranscodeProgress,
                            IntPtr.Zero);
                    }
                    if (result != 0)
                    {
                        PLogUtil.PDatedLog("Subclip error for {0}: transcoding via MXFExtractWrapper returned error {1}", Filename, result);
                        Error = SubClipPreparationError.TranscodingFailed;
                        return;
                    }
                }
                else //  these non-mxf cases are always converted to uncompressed audio
                {
                    // result starts at -1, so extensions other than .r3d go straight to FFmpeg. An
                    // .r3d resample that returns non-zero also falls back to FFmpeg.
                    int result = -1;
                    string[] audioFileExtensionsToConvert = {
                                                                ".r3d", // handle via R3DLibrary.resampleR3DAudio()
                                                            };
                    if (audioFileExtensionsToConvert.Contains(ext))
                    {
                        result = ResampleR3DAudio(Path, temporaryCopyPath, OnProgress);
                        // -2 sets Unreadable, which also sets Status to Error. If FFmpeg then
                        // succeeds, the lines after it reset Error to OK and Status to Preparing.
                        if (-2 == result)
                        {
                            Error = SubClipPreparationError.Unreadable;
                        }
                    }
                    // handle via FFmpeg
                    if (result != 0)
                    {
                        List<string> _inFilePaths = new List<string>() { Path };
                        CMTime _maximumDuration = Duration;
                        // Output is limited to two channels, so a 6-channel source becomes stereo.
                        // The rate is the bin's AudioSampleRate, which must already have a value.
                        uint _numChannels = Math.Min(SubTrack.NumberOfAudioChannels, 2u);
                        uint _frequency = (uint)SubTrack.Media.MediaBin.AudioSampleRate.Value;
                        result = WELSATROMedia.ExtractAndConcatenateViaFFmpeg(_inFilePaths, _maximumDuration, _numChannels, _frequency, null, temporaryCopyPath, OnTranscodeProgress);
                        if (result != 0)
                        {
                            PLogUtil.PDatedLog("Subclip error for {0}: transcoding via ffmpeg failed", Filename);
                            Error = SubClipPreparationError.TranscodingFailed;
                            return;
                        }
                        this.Error = SubClipPreparationError.OK;
                        if (this.Status == WELSATROMediaPreparationStatus.Error)
                            this.Status = WELSATROMediaPreparationStatus.Preparing;
                    }
                }
                // success - we write the file to its final destination here, replacing an older one

                System.IO.File.Delete(destinationPath);
                // Any older destination file is deleted first, because File.Move does not
                // overwrite an existing file.
                System.IO.File.Move(temporaryCopyPath, destinationPath);
            }
            catch (Exception ex)
            {
                PLogUtil.PDatedLog("Subclip error for {0}: exception in transcoding for {1}", Filename, ex.Message);
                // An error already set inside the try, such as Unreadable, is kept rather than
                // replaced with TranscodingFailed.
                if (Error == SubClipPreparationError.OK)
                {
                    Error = SubClipPreparationError.TranscodingFailed;
                }
            }
            finally
            {
                m_transcodeSemaphore.Release();

                // cleanup
                if (temporaryCopyPath != null)
                {
                    // After a successful move the temporary file no longer exists, and File.Delete
                    // does not throw for a missing file.
                    File.Delete(temporaryCopyPath);
                }

                // Progress is set to complete on every exit path, including failures and the
                // up-to-date early return.
                this.TranscodeProgress = 1.0;
            }

            PLogUtil.PDatedLog("Subclip transcoding completed from {0} to {1}", Filename, destinationPath);
        }

        private void OnDriftCorrectionProgress(float progress, IntPtr context)
        {
            DriftCorrectionProgress = Math.Round(progress, 2);
        }

        // estimate the output file size and check that we have space for it
        private bool CheckFreeSpace(string operation, string path)
        {
            // Estimates the size of 16-bit PCM output as seconds times channels times sample rate
            // times 2 bytes, defaulting to 2 channels and 48000 Hz when those are unknown. For
            // example, 60 s of stereo at 48000 Hz needs 60*2*48000*2 = 11,520,000 bytes.
            uint numChannels = SubTrack.NumberOfAudioChannels;
            if (numChannels == 0)
            {
                numChannels = 2;
            }
            double audioSampleRate = SubTrack.Media.MediaBin.AudioSampleRate.HasValue ? SubTrack.Media.MediaBin.AudioSampleRate.Value : 48000;
            long estimatedBytes = (long)Math.Ceiling(CMTime.CMTimeGetSeconds(Duration) * numChannels * audioSampleRate * 2);
            if (!WELSATROUtil.HasFreeSpaceForPath(path, estimatedBytes))
            {
                PLogUtil.PDatedLog("{0}: insufficient free space for {1} (need {2} bytes)", operation, path, estimatedBytes);
                return false;
            }
            return true;
        }

        private void OnCorrectDrift()
        {
            // Runs HydraNativeMethods.CorrectDrift on the proxy or original file into a temporary
            // file, and moves the output into place only when the call returns 0 with non-empty
            // output. Failures become media warnings rather than Error. Whenever a corrected path
            // exists, properties and duration are then reloaded from AssetPath.
            string filePath = DriftCorrectedProxyPath;
            if (DriftCorrectedProxyPath == null)
            {
                return;
            }

            try
            {
                // The static semaphore allows one drift correction at a time across all subclips.
                // It is released in the outer finally on every path, including the up-to-date
                // early return.
                m_driftCorrectionSemaphore.WaitOne();

                // skip (re)correction for this media if target file already exists and has later timestamp than media

                if (File.Exists(filePath) && DateTime.Compare(File.GetLastWriteTimeUtc(filePath), File.GetLastWriteTimeUtc(Path))>=0)
                {
                    PLogUtil.PDatedLog("Subclip drift correction already done for {0} to {1}", Filename, filePath);
                    return;
                }

                // get a temporary file name since media file access may be locked for ffmpeg
                string temporaryCopyPath = System.IO.Path.GetTempFileName();

                try
                {
                    // A stale corrected file is removed before the native call. If correction then
                    // fails or is not needed, AssetPath falls back to the proxy or the original.
                    if (System.IO.File.Exists(filePath))
                    {
                        System.IO.File.Delete(filePath);
                    }

                    // Lack of space is thrown as an exception, so it lands in the catch below and
                    // becomes a warning like the other correction failures.
                    if (!CheckFreeSpace("Correct Drift", temporaryCopyPath) || !CheckFreeSpace("Correct Drift", filePath))
                    {
                        throw new Exception("insufficient free space");
                    }

                    byte[] logContext = new byte[1024];
                    CMTime framePeriod = SubTrack.Media.MediaBin.Project.FramePeriod;

                    // The limit is half a frame period: at 1/25 s per frame that is 40 ms / 2 = 20
                    // ms. The log for result 1 reports this threshold.
                    double maxShiftInMs = CMTime.CMTimeGetSeconds(framePeriod) * 1000 / 2;

                    // The slope comes from the media bin's DriftSlope, which must have a value.
                    // The 1024-byte logContext buffer is passed to the native call and not read
                    // afterwards.
                    int result = HydraNativeMethods.CorrectDrift(ProxyPathOrOriginalPath, temporaryCopyPath, SubTrack.Media.MediaBin.DriftSlope.Value, maxShiftInMs, logContext, OnDriftCorrectionProgress, IntPtr.Zero);

                    System.IO.FileInfo fileInfo = new System.IO.FileInfo(temporaryCopyPath);

                    // Only result 0 with non-empty output moves the file into place. Result 1 and
                    // empty output only log, and any other value also adds a media warning.
                    if (result != 0 && result != 1)
                    {
                        PLogUtil.PDatedLog("Subclip warning for {0}: drift correction returned error {1}", Filename, result);
                        SubTrack.Media.WarningAdd("Unable to apply drift correction");
                    }
                    else if  (result == 1)
                    {
                        PLogUtil.PDatedLog("Subclip info for {0}: drift correction not required (< {1:0.0}ms)", Filename, maxShiftInMs);
                    }
                    else if  (fileInfo.Length == 0)
                    {
                        PLogUtil.PDatedLog("Subclip warning for {0}: drift corrected file is empty", Filename);
                    }
                    else
                    {                   
                        System.IO.File.Move(temporaryCopyPath, filePath);
                    }
                }
                catch (Exception ex)
                {
                    PLogUtil.PDatedLog("Subclip error for {0}: drift correction raised exception {1}", Filename, ex.Message);
                    SubTrack.Media.WarningAdd(string.Format("Unable to apply drift correction ({0})", ex.Message));
                }
                finally
                {
                    // The temporary file is deleted in every case; after a successful move there
                    // is nothing left to remove.
                    System.IO.File.Delete(temporaryCopyPath);
                }
            }
            finally
            {
                m_driftCorrectionSemaphore.Release();

                // update properties and duration too
                OnLoadMediaProperties(AssetPath);

                // Properties were just reloaded from AssetPath, which is the corrected file when
                // one exists, so Duration is re-conformed from it and CheckProperties runs again.
                GetRateAndConformDuration();
                this.DriftCorrectionProgress = 1.0;
            }

            PLogUtil.PDatedLog("Subclip drift correction completed from {0} to {1}", Filename, filePath);
        }

        #endregion

        //
        // multi-instance support
        //

        private static Semaphore m_transcodeSemaphore = new Semaphore(m_maxSimultaneousTranscodeThreads, m_maxSimultaneousTranscodeThreads);
        /// <summary>
        /// Each semaphore has one slot, free at start, so transcoding and drift correction each run
        /// one at a time across all instances, independently of each other.
        /// </summary>
        private static Semaphore m_driftCorrectionSemaphore = new Semaphore(m_maxSimultaneousDriftCorrectionThreads, m_maxSimultaneousDriftCorrectionThreads);
        private const int m_maxSimultaneousTranscodeThreads = 1;
        private const int m_maxSimultaneousDriftCorrectionThreads = 1;
    }
}
