/*
 * Runs the XML export for one project with fixed options: no merged clips, empty-tag correction
 * and file details on, and audio replacement only when the settings and the project allow it.
 * Status goes to an export record that is saved in a finally block whatever happens. For projects
 * from a connector, a successful result is also copied next to the import file under a _synced
 * name, and the project's export path points to that copy.
 */
using System;
using System.IO;
using System.Windows.Controls;
using PE3Export;
using PrileFen;
using PE3Hydra;
using System.Reflection;
using WELSATROModel;
using WELSATROModel.Interfaces;

namespace PE3Export
{
    public class PremiereExporter
    {
        PremiereExporter() {}

        // convenience getter
        public static PremiereExporter GetInstance(){ return instance; }

        public void exportPremiere(IPDNProject project, IPDNStatusMonitor statusMonitor)
        {
            PLogUtil.PLogMethodInvocation(MethodBase.GetCurrentMethod());

            statusMonitor.ProgressText = "Exporting FCP XML for Premiere Pro";

            string name = project.Name + "_FCP_Premiere.xml";
            ExportRecord er = ExportLog.GetInstance().recordAdd(ExportRecordType.ExportRecordXMLPremiere);
            er.title = name;
            er.eventAdd(ExportEventType.ExportEventStatus, "Final Cut Pro XML for Premiere Pro");
            try
            {
                bool replaceAudio = (project.ExportSettings.XMLPremiere_ReplaceAudio) && WELSATROExport.CanExportAudioFiles(project);
                // An empty path means xmlExport has already recorded the error event.
                string path = PDNFCPOMInterface.GetInstance().xmlExport(project, "{0}_FCP_Premiere.xml", replaceAudio, false, true, er, true);
                if (!string.IsNullOrEmpty(path))
                {
                    project.ExportPath = path;
                    er.path = path;
                    er.eventAdd(ExportEventType.ExportEventStatus, "Export completed successfully");

                    if (project.ProjectFromConnector)
                    {
                        // For example, an import path of D:\p\show.xml gives D:\p\show_synced.xml.
                        string filepath = string.Format("{0}{1}{2}_synced{3}", Path.GetDirectoryName(project.ImportPath),
                            Path.DirectorySeparatorChar, Path.GetFileNameWithoutExtension(project.ImportPath), Path.GetExtension(project.ImportPath));
                        // An existing copy is deleted first and any failure is only logged; Copy
                        // then overwrites with its overwrite flag set.
                        if (System.IO.File.Exists(filepath))
                        {
                            try
                            {
                                System.IO.File.Delete(filepath);
                            }
                            catch (System.Exception e)
                            {
                                PLogUtil.PLogException(e);
                            }
                        }
                        System.IO.File.Copy(path, filepath, true);
                        project.ExportPath = filepath;
                    }
                }
                else
                    if (project.ProjectFromConnector)
                        project.ExportPath = "";

                PLogUtil.PDatedLog("Premiere Pro export completed");
                statusMonitor.ProgressText = "Premiere Pro export completed";

            }
            finally
            {
                er.save();
            }
        }

        /// <summary>
        /// Created once when the type initializes; the private constructor keeps this the only
        /// instance.
        /// </summary>
        private static PremiereExporter instance = new PremiereExporter();
    }
}
