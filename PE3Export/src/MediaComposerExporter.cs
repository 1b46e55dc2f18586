/*
 * Builds a Media Composer AAF file from a project. exportAAF gets the to-hydra and from-hydra text
 * results and rewrites each track block of the to-hydra text through modifyTrackIndex. It then
 * writes both texts to temp files and passes them, with the imported AAF path, to the native
 * converter, which writes <ExportFolderPath><separator><Name>_synced.aaf. The run is tracked in an
 * ExportRecord from ExportLog, so ExportLog.Init must have been called, and the log is saved
 * whether the export succeeds or throws. A single shared instance is reached through GetInstance.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Runtime.InteropServices;

using WELSATROModel.Interfaces;
using PE3Hydra;
using PrileFen;

using System.Windows;

namespace PE3Export
{
    public class MediaComposerExporter
    {
        static MediaComposerExporter instance = new MediaComposerExporter();
        public static MediaComposerExporter GetInstance()
        {
            return MediaComposerExporter.instance;
        }

        private MediaComposerExporter()
        {
        }

        #region Modify Track Index To Hydra

        /// <summary>
        /// Copies one 14-line track block from tss to modToHydraSB, replacing its 12th line with
        /// the track index taken from the header. It then copies three lines per clip, as counted
        /// by the 14th line. A null or empty line sets endStringReached and returns, leaving the
        /// partial block already appended; this is how the caller finds the end of the text.
        /// </summary>
        private void modifyTrackIndex(StringReader tss, StringBuilder modToHydraSB, out bool endStringReached)
        {
            PLogUtil.PLogMethodInvocation(MethodBase.GetCurrentMethod());

            String aString;

            String trackString = tss.ReadLine();
            if (String.IsNullOrEmpty(trackString))
            {
                endStringReached = true;
                return;
            }
            else
            {
                modToHydraSB.AppendLine(trackString);
            }

            // The header must contain '{', otherwise Substring gets -1 and throws; the trimmed
            // text before it is the index, so "3 {" gives "3".
            int openingBracketIndex = trackString.IndexOf('{');
            string trackIndexString = trackString.Substring(0, openingBracketIndex);
            trackIndexString = trackIndexString.Trim();

            aString = tss.ReadLine();
            if (String.IsNullOrEmpty(aString))
            {
                endStringReached = true;
                return;
            }
            else
            {
                modToHydraSB.AppendLine(aString);
            }

            aString = tss.ReadLine();
            if (String.IsNullOrEmpty(aString))
            {
                endStringReached = true;
                return;
            }
            else
            {
                modToHydraSB.AppendLine(aString);
            }
            // Appended without the end check, so an empty 4th line does not stop the block, and a
            // missing one adds an empty line.
            modToHydraSB.AppendLine(tss.ReadLine());   // the NTSC flag (line 4 of the engine input's 14 lines a media)

            aString = tss.ReadLine();
            if (String.IsNullOrEmpty(aString))
            {
                endStringReached = true;
                return;
            }
            else
            {
                modToHydraSB.AppendLine(aString);
            }

            aString = tss.ReadLine();
            if (String.IsNullOrEmpty(aString))
            {
                endStringReached = true;
                return;
            }
            else
            {
                modToHydraSB.AppendLine(aString);
            }

            aString = tss.ReadLine();
            if (String.IsNullOrEmpty(aString))
            {
                endStringReached = true;
                return;
            }
            else
            {
                modToHydraSB.AppendLine(aString);
            }

            aString = tss.ReadLine();
            if (String.IsNullOrEmpty(aString))
            {
                endStringReached = true;
                return;
            }
            else
            {
                modToHydraSB.AppendLine(aString);
            }

            aString = tss.ReadLine();
            if (String.IsNullOrEmpty(aString))
            {
                endStringReached = true;
                return;
            }
            else
            {
                modToHydraSB.AppendLine(aString);
            }

            aString = tss.ReadLine();
            if (String.IsNullOrEmpty(aString))
            {
                endStringReached = true;
                return;
            }
            else
            {
                modToHydraSB.AppendLine(aString);
            }

            aString = tss.ReadLine();
            if (String.IsNullOrEmpty(aString))
            {
                endStringReached = true;
                return;
            }
            else
            {
                modToHydraSB.AppendLine(aString);
            }

            // The 12th line's content is read only to test for the end; the index from the header
            // is written in its place.
            aString = tss.ReadLine();
            if (String.IsNullOrEmpty(aString))
            {
                endStringReached = true;
                return;
            }
            else
            {
                modToHydraSB.AppendLine(trackIndexString);
            }

            aString = tss.ReadLine();
            if (String.IsNullOrEmpty(aString))
            {
                endStringReached = true;
                return;
            }
            else
            {
                modToHydraSB.AppendLine(aString);
            }

            aString = tss.ReadLine();
            if (String.IsNullOrEmpty(aString))
            {
                endStringReached = true;
                return;
            }
            else
            {
                modToHydraSB.AppendLine(aString);
            }


            // The 14th line is the clip count and must parse as an integer, or FormatException
            // escapes. A count of 0 or less means no clip lines follow, while a count of 2 copies
            // six more lines.
            int clipItemCount = Convert.ToInt32(aString);
            for (int i = 0; i < clipItemCount; i++)
            {
                aString = tss.ReadLine();
                if (String.IsNullOrEmpty(aString))
                {
                    endStringReached = true;
                    return;
                }
                else
                {
                    modToHydraSB.AppendLine(aString);
                }

                aString = tss.ReadLine();
                if (String.IsNullOrEmpty(aString))
                {
                    endStringReached = true;
                    return;
                }
                else
                {
                    modToHydraSB.AppendLine(aString);
                }

                aString = tss.ReadLine();
                if (String.IsNullOrEmpty(aString))
                {
                    endStringReached = true;
                    return;
                }
                else
                {
                    modToHydraSB.AppendLine(aString);
                }
            }

            // Reached only after a whole block, so the caller goes on to read another.
            endStringReached = false;
        }


        #endregion Modify Track Index To Hydra

        public void exportAAF(IPDNProject project, IPDNStatusMonitor statusMonitor)
        {
            PLogUtil.PLogMethodInvocation(MethodBase.GetCurrentMethod());
                        
            statusMonitor.ProgressText = "Exporting AAF for Media Composer";

            // Generate to-hydra & from-hydra results
            //
            string modHydraResult_TO_Hydra;
            {
                // Both results are produced before the export record exists, so a failure here
                // propagates without being logged in ExportLog.
                modHydraResult_TO_Hydra = WELSATROHydraInterface.GetInstance().generateResults_01_to_hydra(project);
                PLogUtil.PDatedLog("To-Hydra result generated by PE3Hydra.WELSATROHydraInterface.GetInstance().generateResults_01_to_hydra");
                PLogUtil.PLog("\n{0}\n", modHydraResult_TO_Hydra);
            }

            string modHydraResult_FROM_Hydra;
            {
                modHydraResult_FROM_Hydra = WELSATROHydraInterface.generateResults_02_from_hydra(project, false);
                PLogUtil.PDatedLog("From-Hydra result generated by PE3Hydra.WELSATROHydraInterface.generateResults_02_from_hydra");
                PLogUtil.PLog("\n{0}\n", modHydraResult_FROM_Hydra);
            }

            // Convert AAFSplice to Media Composer compatible AAF file
            //
            string sourceAAFPath = project.ImportPath;
            // With folder C:\out and name Proj on Windows this gives C:\out\Proj_synced.aaf, the
            // file the converter is asked to write.
            string syncedAAFPath =
                    String.Format("{0}{1}{2}_synced.aaf",
                    project.ExportFolderPath,
                    Path.DirectorySeparatorChar,
                    project.Name);

            // Created before the try so that every later failure is recorded against it;
            // GetInstance returns null unless ExportLog.Init ran, and this line would then throw.
            ExportRecord record = ExportLog.GetInstance().recordAdd(ExportRecordType.ExportRecordXMLAAFMC);
            try
            {
                record.title = Path.GetFileName(syncedAAFPath);
                record.eventAdd(ExportEventType.ExportEventStatus, "AAF For Media Composer");

                // Modify To-Hydra result
                //
                StringBuilder modToHydraSB = new StringBuilder();
                {
                    string aString;

                    // The first five lines are copied unchanged; if the text has fewer, ReadLine
                    // returns null and an empty line is appended instead. Track blocks follow
                    // until modifyTrackIndex meets a null or empty line.
                    StringReader tss = new StringReader(modHydraResult_TO_Hydra);
                    aString = tss.ReadLine();
                    modToHydraSB.AppendLine(aString);

                    aString = tss.ReadLine();
                    modToHydraSB.AppendLine(aString);

                    aString = tss.ReadLine();
                    modToHydraSB.AppendLine(aString);

                    aString = tss.ReadLine();
                    modToHydraSB.AppendLine(aString);

                    aString = tss.ReadLine();
                    modToHydraSB.AppendLine(aString);

                    bool endStringReached;
                    do
                    {
                        modifyTrackIndex(tss, modToHydraSB, out endStringReached);
                    } while (!endStringReached);

                    PLogUtil.PDatedLog("To-Hydra result modified for AAF to WELSATRO conversion");
                    PLogUtil.PLog("\n{0}\n", modToHydraSB.ToString());
                }

                // Save To & From result to temp file

                // To-Hydra
                String tmpModToHydraFilePath = Path.GetTempFileName();
                {
                    StreamWriter sw;
                    try
                    {
                        // GetTempFileName already created an empty file there; the StreamWriter
                        // overwrites it.
                        using (sw = new StreamWriter(tmpModToHydraFilePath))
                        {
                            sw.Write(modToHydraSB.ToString());
                        }
                        PLogUtil.PDatedLog("Modified to-hydra result is written to '{0}'.", tmpModToHydraFilePath);
                    }
                    catch (Exception fsexc)
                    {
                        string e = string.Format("Unable to write modified to-hydra result to file (error={0}): {1}",
                           fsexc.GetType().Name, tmpModToHydraFilePath);
                        PLogUtil.PDatedLog(e);
                        // The new message keeps only the exception type name and the path; the
                        // outer catch records it as an error event and rethrows.
                        throw new Exception("Export AAF - " + e);
                    }
                }

                // From-Hydra
                String tmpFromHydraFilePath;
                tmpFromHydraFilePath = Path.GetTempFileName();
                {
                    StreamWriter sw;
                    try
                    {
                        using (sw = new StreamWriter(tmpFromHydraFilePath))
                        {
                            sw.Write(modHydraResult_FROM_Hydra);
                        }
                        PLogUtil.PDatedLog("From-hydra result is written to '{0}'.", tmpFromHydraFilePath);
                    }
                    catch (Exception fsexc)
                    {
                        string e = string.Format("Unable to write from-hydra result to file (error={0}): {1}",
                           fsexc.GetType().Name, tmpFromHydraFilePath);
                        PLogUtil.PDatedLog(e);
                        throw new Exception("Export AAF - " + e);
                    }
                }

                // Convert using both To & From results
                //
                PLogUtil.PDatedLog("Starting ...  ConvertWELSATRO2AAF(modToHydraPath \"{0}\", fromHydraPath \"{1}\", sourceAAFPath \"{2}\", syncedAAFPath \"{3}\").",
                             tmpModToHydraFilePath, tmpFromHydraFilePath, sourceAAFPath, syncedAAFPath);

                // Takes the two temp file paths plus the source and target AAF paths; success is
                // judged afterwards by GetLastErrorCode, not by the returned pointer.
                IntPtr pString = PDNAAFConverter.PDNAAFWrapper.ConvertWELSATRO2AAF(
                                            tmpModToHydraFilePath, tmpFromHydraFilePath, sourceAAFPath, syncedAAFPath);

                string nativeString = Marshal.PtrToStringAuto(pString);

                // Any non-zero code counts as failure: the message and both codes are logged and
                // an exception carrying the message is thrown, which leaves the temp files in
                // place.
                int resultCode = PDNAAFConverter.PDNAAFWrapper.GetLastErrorCode();
                if (resultCode != 0)
                {
                    IntPtr pEMsg = PDNAAFConverter.PDNAAFWrapper.GetLastErrorMessage();
                    string errorMessage = Marshal.PtrToStringAuto(pEMsg).Trim();

                    int aafResultCode = PDNAAFConverter.PDNAAFWrapper.GetLastErrorCodeAAF();

                    // An empty native message becomes the generic text "Failed to export AAF
                    // file." because the argument formatted into it is itself empty.
                    if (String.IsNullOrEmpty(errorMessage))
                    {
                        errorMessage = string.Format("Failed to export AAF file.  {0}", errorMessage);
                    }

                    PLogUtil.PDatedLog("Failed to export AAF file \"{0}\".", syncedAAFPath);
                    PLogUtil.PLog("\tError: {0}", errorMessage);
                    PLogUtil.PLog("\tError Code: {0}", resultCode);
                    PLogUtil.PLog("\tError Code (AAF): {0}", aafResultCode);

                    throw new Exception("Export AAF - " + errorMessage);
                }

                PLogUtil.PDatedLog("Completed - ConvertWELSATRO2AAF");

                // Temporary files are deleted only if the conversion succeeded.
                File.Delete(tmpModToHydraFilePath);
                File.Delete(tmpFromHydraFilePath);

                // Finally ..
                record.path = syncedAAFPath;
                // The output path is set on the record and the project only after conversion and
                // temp file cleanup have succeeded.
                record.eventAdd(ExportEventType.ExportEventStatus, "Export completed successfully");
                project.ExportPath = syncedAAFPath;
                PLogUtil.PDatedLog("Media Composer export completed");
                statusMonitor.ProgressText = "Media Composer export completed";
            }
            catch (Exception exc)
            {
                // Any failure in the try, including the wrapped file-write and converter errors,
                // is logged as an error event so that InError becomes true, then rethrown to the
                // caller.
                record.eventAdd(ExportEventType.ExportEventError, exc.Message);
                throw exc;
            }
            finally
            {
                // Saves the whole log after either outcome, so the record with its status or error
                // events is written to disk.
                record.save();
            }
        }
    }
}
