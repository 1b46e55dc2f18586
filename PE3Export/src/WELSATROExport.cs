/*
 * Runs the export steps chosen in a project's export settings in a fixed order: Premiere or Edius
 * XML, copies of media files, Media Composer AAF, then Vegas. Progress is set to 0 at the start,
 * 0.5 after the XML step and 1 at the end. A static running flag is raised on entry and cleared by
 * Stop. The steps after the XML step run only while it is still set, so a Stop called elsewhere
 * skips the remaining ones but does not interrupt one already running.
 */
using System;
using System.Reflection;
using System.IO;
using System.Linq;

using WELSATROModel.Interfaces;
using PrileFen;

using GalaSoft.MvvmLight.Threading;

namespace PE3Export
{
    public class WELSATROExport
    {
        /// <summary>
        /// Static and shared by every caller; read through IsRunning and cleared by Stop.
        /// </summary>
        static bool g_isRunning = false;

        static WELSATROExport instance = new WELSATROExport();
        private WELSATROExport()
        {

        }

        public static WELSATROExport GetInstance()
        {
            return instance;
        }

        public void export(IPDNProject project, Action postExportCallback, IPDNStatusMonitor statusMonitor)
        {
            PLogUtil.PLogMethodInvocation(System.Reflection.MethodBase.GetCurrentMethod());

            WELSATROExport.g_isRunning = true;

            statusMonitor.ProgressValue = 0;

            if (project.ExportSettings.XMLPremiere == true)
            {                
                // The interface is initialized for the XML step and terminated in finally, even
                // when the exporter throws.
                PDNFCPOMInterface.GetInstance().initialize();
                try
                {
                    // Edius imports get an Edius export; every other import type gets the Premiere
                    // one.
                    if (project.ImportType == (int)WELSATROImportType.kWELSATROImportEdius)
                    {
                        EdiusExporter.GetInstance().exportEdius(project, statusMonitor);
                    }
                    else
                    {
                        PremiereExporter.GetInstance().exportPremiere(project, statusMonitor);
                    }
                }
                finally
                {
                    PDNFCPOMInterface.GetInstance().terminate();
                }

                statusMonitor.ProgressValue = 0.5;
            }

            // Media file copies are skipped entirely for AAF imports.
            if (project.ImportType != (int)WELSATROImportType.kWELSATROImportAAF)
            {
                if (project.ExportSettings.MediaFiles_CopyOfVideoFiles ||
                    project.ExportSettings.MediaFiles_CopyOfAudioFiles)
                {
                    if (GetInstance().IsRunning)
                    {
                        MediaExporter mExporter = new MediaExporter(project, statusMonitor);
                        mExporter.ExportMediaFiles();
                    }
                }
            }

            if (project.ExportSettings.AAFMediaComposer == true)
            {
                if (GetInstance().IsRunning)
                {
                    MediaComposerExporter.GetInstance().exportAAF(project, statusMonitor);
                }
            }

            if (project.ExportSettings.Vegas == true)
            {
                if (GetInstance().IsRunning)
                {
                    VegasExporter.GetInstance().exportVegas(project, statusMonitor);
                }
            }

            statusMonitor.ProgressValue = 1;

            // The callback is skipped when Stop was called during the run. CheckBeginInvokeOnUI
            // runs it at once on the UI thread or queues it there, so it may run after export
            // returns.
            if (IsRunning)
            {
                if (null != postExportCallback)
                {
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        postExportCallback();
                    });
                }
            }

            // Clears the flag so IsRunning is false once export returns normally.
            GetInstance().Stop();
        }

        public bool IsRunning
        {
            get { return g_isRunning; }
        }

        public void Stop()
        {
            g_isRunning = false;
        }

        /// <summary>
        /// Requires at least one non-empty video bin, exactly one non-empty audio bin and at least
        /// one synced clip group. It then returns true only if some video media path has an
        /// extension other than .mxf or .r3d. A bin holding only clip.MXF gives false, since the
        /// extension is lowercased first.
        /// </summary>
        public static bool CanExportVideoFiles(IPDNProject project)
        {
            int videoMediaBinsCount = project.MediaBins.Count(b => b.MediaType == WELSATROMediaType.Video && b.MediaSet.Count > 0);
            int audioMediaBinsCount = project.MediaBins.Count(b => b.MediaType == WELSATROMediaType.Audio && b.MediaSet.Count > 0);
            int clipGroupROIsCount = project.ClipGroups.Count(c => c.ClipGroupType == WELSATROClipGroupType.kClipGroupTypeSynced);
            if (videoMediaBinsCount < 1 || audioMediaBinsCount != 1 || clipGroupROIsCount < 1)
            {
                return false;
            }

            foreach (IPDNMediaBin b in project.MediaBins)
            {
                if (b.MediaType == WELSATROMediaType.Video)
                {
                    foreach (IPDNMedia media in b.MediaSet)
                    {
                        string ext = Path.GetExtension(media.Exp_Path).ToLower();
                        if (ext != ".mxf" && ext != ".r3d")
                            return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// True when there is at least one non-empty audio bin and at least one synced clip group;
        /// unlike the video check, more than one audio bin is allowed.
        /// </summary>
        public static bool CanExportAudioFiles(IPDNProject project)
        {
            int audioMediaBinsCount = project.MediaBins.Count(b => b.MediaType == WELSATROMediaType.Audio && b.MediaSet.Count > 0);
            int clipGroupROIsCount = project.ClipGroups.Count(c => c.ClipGroupType == WELSATROClipGroupType.kClipGroupTypeSynced);
            if (audioMediaBinsCount == 0 || clipGroupROIsCount < 1)
            {
                return false;
            }

            return true;
        }

    }
}
