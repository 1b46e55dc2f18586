/*
 * Exports a project as an Edius XML file and logs the outcome as an export record. exportEdius has
 * PDNFCPOMInterface write the XML, then modifyFCPXML rewrites that file in place. For connector
 * projects, the finished file is also copied beside the import file, and that copy becomes the
 * export path. The record is saved even when the export throws, and callers use the single static
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WELSATROModel.Interfaces;
using System.Reflection;
using PrileFen;
using System.Xml.Linq;
using System.IO;

namespace PE3Export
{
    public class EdiusExporter
    {
        /// <summary>
        /// Loads, edits and saves back to the same path, so the file must be writable; every
        /// clipitem needs an id attribute or the loop throws.
        /// </summary>
        private void modifyFCPXML(string xmlFilePath)
        {
            XDocument doc = XDocument.Load(xmlFilePath);
            // Only bin elements directly under project/children are removed; bins nested elsewhere
            // stay.
            doc.Root.Elements("project").Elements("children").
                    Elements("bin").Remove();
            // Collected into a list before the loop adds children, and Descendants also picks up
            // clipitems nested deeper in the sequence.
            List<XElement> cElements =
            (from p in doc.Root.Elements("project").Elements("children").Elements("sequence").Descendants("clipitem")
            select p).ToList<XElement>();

            foreach(XElement cElement in cElements)
            {
                // Both calls use AddFirst, so the element added second lands in front: a clipitem
                // with id clipitem-3 starts with aldano1 holding clipitem-3, then aldano2 holding
                // 0.
                cElement.AddFirst(new XElement("aldano2", 0));
                string cElementID = cElement.Attribute("id").Value;
                cElement.AddFirst(new XElement("aldano1", cElementID));
            }
            doc.Save(xmlFilePath);
        }

        public void exportEdius(WELSATROModel.Interfaces.IPDNProject project,
            WELSATROModel.Interfaces.IPDNStatusMonitor statusMonitor)
        {
            PLogUtil.PLogMethodInvocation(MethodBase.GetCurrentMethod());

            statusMonitor.ProgressText = "Exporting Edius";
            string xmlTitle = project.Name + "_Edius_PE_synced.xml";
            ExportRecord record =
                ExportLog.GetInstance().recordAdd(ExportRecordType.ExportRecordXMLPremiere);
            record.title = xmlTitle;
            record.eventAdd(ExportEventType.ExportEventStatus, "Edius");
            // There is no catch, so exceptions reach the caller, but the finally block still saves
            // the record with the events it has so far.
            try
            {
                bool bReplaceAudio = project.ExportSettings.XMLPremiere_ReplaceAudio;

                string xmlFilePath =
                    PDNFCPOMInterface.GetInstance().xmlExport(project,
                        "{0}_Edius_PE_synced.xml",
                        bReplaceAudio, false, true,
                        record, true);

                // An empty path means nothing was written, so the XML is left unmodified and the
                // record gets no path.
                if (!String.IsNullOrEmpty(xmlFilePath))
                {
                    modifyFCPXML(xmlFilePath);
                    project.ExportPath = xmlFilePath;
                    record.path = xmlFilePath;
                    record.eventAdd(ExportEventType.ExportEventStatus, "Export completed successfully");

                    if (project.ProjectFromConnector)
                    {
                        // Inserts _synced before the import file's extension, e.g.
                        // C:\proj\show.xml becomes C:\proj\show_synced.xml.
                        string copyPath = string.Format("{0}{1}{2}_synced{3}",
                            Path.GetDirectoryName(project.ImportPath), Path.DirectorySeparatorChar,
                            Path.GetFileNameWithoutExtension(project.ImportPath), Path.GetExtension(project.ImportPath));
                        // A failed delete is only logged; the overwriting copy below still runs
                        // and throws if the target stays locked.
                        if (File.Exists(copyPath))
                        {
                            try
                            {
                                File.Delete(copyPath);
                            }
                            catch (Exception ex)
                            {
                                PLogUtil.PLogException(ex);
                            }
                        }
                        File.Copy(xmlFilePath, copyPath, true);
                        project.ExportPath = copyPath;
                    }
                }
                else
                {
                    if (project.ProjectFromConnector)
                    {
                        project.ExportPath = "";
                    }
                }

                PLogUtil.PDatedLog("Edius export completed");
                statusMonitor.ProgressText = "Edius export completed";
            }
            finally
            {
                record.save();
            }
        }

        static EdiusExporter instance = new EdiusExporter();
        private EdiusExporter()
        {
        }
        static public EdiusExporter GetInstance()
        {
            return instance;
        }
    }
}
